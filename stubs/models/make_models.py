#!/usr/bin/env python3
"""Stand-ins for the two AI models GarroRex downloads on first use, which no machine here can reach.

Each has the real model's file name, inputs and outputs, and computes its answer from the picture:
  u2netp.onnx           1x3x320x320 in, a 1x1x320x320 mask out: the brightness, so a bright subject
                        on a dark ground is kept.
  version-RFB-320.onnx  1x3x240x320 in, `scores` (1xNx2) and `boxes` (1xNx4, corners as fractions)
                        out: fixed boxes over the picture at two sizes, each scored by how red it is.
Run with Debian's python3-onnx: /usr/bin/python3 make_models.py
"""
import numpy as np
import onnx
from onnx import TensorProto, helper, numpy_helper


def save(graph, name):
    model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], producer_name="garrorex stand-in")
    model.ir_version = 7
    onnx.checker.check_model(model)
    onnx.save(model, name)


def u2netp():
    x = helper.make_tensor_value_info("input.1", TensorProto.FLOAT, [1, 3, 320, 320])
    y = helper.make_tensor_value_info("d0", TensorProto.FLOAT, [1, 1, 320, 320])
    mean = helper.make_node("ReduceMean", ["input.1"], ["d0"], axes=[1], keepdims=1)
    save(helper.make_graph([mean], "u2netp", [x], [y]), "u2netp.onnx")


def faces():
    height, width = 240, 320
    x = helper.make_tensor_value_info("input", TensorProto.FLOAT, [1, 3, height, width])
    scores = helper.make_tensor_value_info("scores", TensorProto.FLOAT, [1, None, 2])
    boxes = helper.make_tensor_value_info("boxes", TensorProto.FLOAT, [1, None, 4])
    nodes, inits, priors, pooled = [], [], [], []

    # Redness: red less the mean of green and blue, in the model's (v - 127) / 128 units.
    # (ReduceMean over three channels, so the weights are three times the share.)
    inits.append(numpy_helper.from_array(np.array([3, -1.5, -1.5], np.float32).reshape(1, 3, 1, 1), "weights"))
    nodes.append(helper.make_node("Mul", ["input", "weights"], ["weighted"]))
    nodes.append(helper.make_node("ReduceMean", ["weighted"], ["red"], axes=[1], keepdims=1))

    for size, stride in [(40, 20), (80, 40)]:
        rows, cols = (height - size) // stride + 1, (width - size) // stride + 1
        name = f"pool{size}"
        nodes.append(helper.make_node("AveragePool", ["red"], [name], kernel_shape=[size, size], strides=[stride, stride]))
        nodes.append(helper.make_node("Reshape", [name, "flat"], [name + "f"]))
        pooled.append(name + "f")
        for r in range(rows):
            for c in range(cols):
                priors.append([c * stride / width, r * stride / height, (c * stride + size) / width, (r * stride + size) / height])
    inits.append(numpy_helper.from_array(np.array([1, -1, 1], np.int64), "flat"))
    nodes.append(helper.make_node("Concat", pooled, ["redness"], axis=1))

    # A box that is red all over (redness about 2) scores near 1; one a tenth of it not red, under 0.7.
    inits.append(numpy_helper.from_array(np.array(16, np.float32), "gain"))
    inits.append(numpy_helper.from_array(np.array(1.75, np.float32), "shift"))
    nodes.append(helper.make_node("Sub", ["redness", "shift"], ["centred"]))
    nodes.append(helper.make_node("Mul", ["centred", "gain"], ["logit"]))
    nodes.append(helper.make_node("Sigmoid", ["logit"], ["face"]))
    inits.append(numpy_helper.from_array(np.array(1, np.float32), "one"))
    nodes.append(helper.make_node("Sub", ["one", "face"], ["background"]))
    nodes.append(helper.make_node("Concat", ["background", "face"], ["scores"], axis=2))

    # The boxes are fixed; only their scores depend on the picture.
    nodes.append(helper.make_node("Constant", [], ["boxes"], value=numpy_helper.from_array(np.array([priors], np.float32))))
    save(helper.make_graph(nodes, "faces", [x], [scores, boxes], inits), "version-RFB-320.onnx")


u2netp()
faces()
