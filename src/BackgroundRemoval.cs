using ImageMagick;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace GarroRex;

// Cut a subject out of its background using U²-Net. The model's one output is
// a soft segmentation, resized back up to the size of the image.
public static class BackgroundRemoval
{
    /// <summary>
    /// The model's fixed input size; the image is squashed to Side×Side and the mask stretched
    /// back, so aspect ratio is not kept.
    /// </summary>
    const int Side = 320;

    // ImageNet normalization — what the model was trained with.
    static readonly float[] Mean = [0.485f, 0.456f, 0.406f];
    static readonly float[] Std  = [0.229f, 0.224f, 0.225f];

    // Prefer the full model; the little one is a fallback.
    static string ModelPath() => Models.Find(Models.U2Net) ?? Models.Find(Models.U2NetP) ?? Models.Ensure(Models.U2Net);

    // The subject mask as a grayscale image the size of the input — white
    // where the subject is, black where the background is.
    public static MagickImage Mask(MagickImage image)
    {
        var net = Models.Session(ModelPath());

        using var picture = (MagickImage)image.Clone();
        // The model wants opaque RGB.
        picture.Alpha(AlphaAction.Remove);
        picture.Resize(new MagickGeometry(Side, Side) { IgnoreAspectRatio = true });
        var pixels = ImageTools.Pixels(picture);
        // Scales by the brightest value actually present, not a fixed 255; at least 1 so an
        // all-black picture doesn't divide by zero.
        var most = Math.Max(1, (int)pixels.Max());

        // NCHW tensor, normalized.
        var input = new DenseTensor<float>([1, 3, Side, Side]);
        for (var y = 0; y < Side; y++)
            for (var x = 0; x < Side; x++)
                for (var channel = 0; channel < 3; channel++)
                    input[0, channel, y, x] = (pixels[(y * Side + x) * 3 + channel] / (float)most - Mean[channel]) / Std[channel];

        var inputName = net.InputMetadata.Keys.First();
        using var results = net.Run([NamedOnnxValue.CreateFromTensor(inputName, input)]);
        var prediction = results.First().AsTensor<float>().ToArray();

        // Normalize the prediction to 0–255 over its own range.
        var low = prediction.Min();
        var high = prediction.Max();
        // Floor stops a flat prediction dividing by zero; it then maps to all black and fails the
        // subject check below.
        var span = Math.Max(1e-6f, high - low);
        var gray = new byte[Side * Side];
        for (var i = 0; i < gray.Length; i++)
            gray[i] = (byte)Math.Clamp((prediction[i] - low) / span * 255f, 0f, 255f);

        // If almost nothing cleared threshold, there's no subject to cut out.
        if (gray.Count(v => v > 128) < gray.Length / 400) throw new OrbitException("No subject found");

        var mask = ImageTools.FromGray(gray, Side, Side);
        mask.FilterType = FilterType.Lanczos;
        mask.Resize(new MagickGeometry(image.Width, image.Height) { IgnoreAspectRatio = true });
        return mask;
    }
}
