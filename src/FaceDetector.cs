using ImageMagick;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace GarroRex;

// Finds faces with the Ultra-Light RFB-320 model: boxes in fractions of the picture.
public static class FaceDetector
{
    const int Width = 320, Height = 240;
    // A box counts as a face over this score; of two that overlap more than this, the weaker goes.
    const float Threshold = 0.7f, Overlap = 0.3f;

    /// <summary>The model is on disk, or may be downloaded.</summary>
    public static bool IsAvailable => Models.Find(Models.Faces) != null || Models.AllowDownload;

    /// <summary>The faces as (X, Y, Width, Height) in fractions of the picture; none without the model.</summary>
    public static List<(double X, double Y, double Width, double Height)> Detect(MagickImage image)
    {
        if (!IsAvailable) return [];
        var net = Models.Session(Models.Ensure(Models.Faces));

        using var picture = (MagickImage)image.Clone();
        picture.Alpha(AlphaAction.Remove);
        picture.Resize(new MagickGeometry(Width, Height) { IgnoreAspectRatio = true });
        var pixels = ImageTools.Pixels(picture);
        // NCHW, RGB, each value as (v − 127) / 128, as the model was trained.
        var input = new DenseTensor<float>([1, 3, Height, Width]);
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                for (var channel = 0; channel < 3; channel++)
                    input[0, channel, y, x] = (pixels[(y * Width + x) * 3 + channel] - 127f) / 128f;

        using var results = net.Run([NamedOnnxValue.CreateFromTensor(net.InputMetadata.Keys.First(), input)]);
        var scores = results.First(r => r.Name == "scores").AsTensor<float>();
        var boxes = results.First(r => r.Name == "boxes").AsTensor<float>();

        // The second score is the face's; the strongest boxes are kept first.
        var candidates = Enumerable.Range(0, scores.Dimensions[1])
            .Where(i => scores[0, i, 1] > Threshold)
            .OrderByDescending(i => scores[0, i, 1])
            .Select(i => (X1: Math.Clamp(boxes[0, i, 0], 0, 1), Y1: Math.Clamp(boxes[0, i, 1], 0, 1),
                          X2: Math.Clamp(boxes[0, i, 2], 0, 1), Y2: Math.Clamp(boxes[0, i, 3], 0, 1)));
        var kept = new List<(float X1, float Y1, float X2, float Y2)>();
        foreach (var box in candidates)
            if (kept.All(k => IntersectionOverUnion(k, box) <= Overlap)) kept.Add(box);
        return kept.Select(b => ((double)b.X1, (double)b.Y1, (double)(b.X2 - b.X1), (double)(b.Y2 - b.Y1))).ToList();
    }

    static float IntersectionOverUnion((float X1, float Y1, float X2, float Y2) a, (float X1, float Y1, float X2, float Y2) b)
    {
        var width = Math.Max(0, Math.Min(a.X2, b.X2) - Math.Max(a.X1, b.X1));
        var height = Math.Max(0, Math.Min(a.Y2, b.Y2) - Math.Max(a.Y1, b.Y1));
        var both = width * height;
        var union = (a.X2 - a.X1) * (a.Y2 - a.Y1) + (b.X2 - b.X1) * (b.Y2 - b.Y1) - both;
        return union <= 0 ? 0 : both / union;
    }
}
