/*
 * Compress sends each file, by its detected kind, to one of four shrinkers and runs it on a
 * thread-pool task. Every shrinker first turns the target into a byte budget from the source size,
 * then tries cheaper and cheaper encodings until one fits. Images get a quality search and are
 * resized when even the lowest quality is too big. Video is re-encoded up to three times at
 * bitrates derived from its length, audio gets a standard MP3 rate, and PDFs are optimized and
 * then rasterized. Summary reports the result against the original.
 */
using ImageMagick;

namespace GarroRex;

/// <summary>Compress files toward a target size.</summary>
public static class Compressor
{
    /// <summary>Compress a file to a target size.</summary>
    public static Task<string> Compress(string path, CompressTarget target) => FileKinds.Of(path) switch
    {
        FileKind.Image => Task.Run(() => Image(path, target)),
        FileKind.Video => Task.Run(() => Video(path, target)),
        FileKind.Audio => Task.Run(() => Audio(path, target)),
        FileKind.Pdf => Task.Run(() => Pdf(path, target)),
        _ => throw new OrbitException("This file type can't be compressed")
    };

    /// <summary>For example "Saved photo.jpg (412 KB, −73%)".</summary>
    public static string Summary(string output, string original)
    {
        var before = Output.Size(original);
        var after = Output.Size(output);
        // An original of zero or unknown size would divide by zero, so only the name is reported.
        if (before <= 0) return $"Saved {Path.GetFileName(output)}";
        // Example: 1000 bytes down to 270 gives (1 − 0.27) × 100 = 73; a file that grew would go
        // negative, so the next line clamps it to 0.
        var percent = (int)((1d - (double)after / before) * 100d);
        return $"Saved {Path.GetFileName(output)} ({after.FileSize()}, −{Math.Max(percent, 0)}%)";
    }

    /// <summary>Shrink an image by lowering the quality or resizing.</summary>
    public static string Image(string path, CompressTarget target)
    {
        var budget = target.BytesFrom(Output.Size(path));
        using var image = ImageTools.Load(path);
        var format = ImageFormats.Same(path);
        // Formats marked lossless have no quality knob, so they become WebP when there is
        // transparency to keep and JPEG otherwise.
        if (format.Lossless)
            format = image.HasAlpha ? ImageFormats.Webp : ImageFormats.Jpg;

        byte[]? result = null;
        // Each round checks whether quality 0.08 fits; if not, the image is resized and the round
        // repeats, up to 8 times.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var floor = ImageTools.Encode(image, format, 0.08);
            if (floor.Length <= budget)
            {
                // search the quality that lands under the budget with the least visible loss
                var low = 0.08;
                var high = 0.95;
                var best = floor;
                // Seven halvings narrow 0.08–0.95 to a window of about 0.007; low is always a
                // quality known to fit, and best holds its bytes.
                for (var tries = 0; tries < 7; tries++)
                {
                    var mid = (low + high) / 2;
                    var data = ImageTools.Encode(image, format, mid);
                    if (data.Length <= budget)
                    {
                        best = data;
                        low = mid;
                    }
                    else
                    {
                        high = mid;
                    }
                }
                result = best;
                break;
            }

            // Encoded size tracks pixel area, so the side factor is the square root of the ratio:
            // a 200 KB budget against an 800 KB floor gives √0.25 × 0.95 = 0.475. The 0.9 cap
            // makes every round shrink by at least 10%.
            var shrink = Math.Min(0.9, Math.Sqrt((double)budget / floor.Length) * 0.95);
            // Below this width it stops resizing, leaving result null so the throw below fires.
            if (image.Width <= 32) break;
            image.Resize(new Percentage(shrink * 100));
        }

        if (result is null) throw new OrbitException("Can't get this image " + target.Label);

        return Output.Save(Output.For(path, format.Ext, "compressed"), staged => File.WriteAllBytes(staged, result));
    }

    /// <summary>Shrink a video by lowering the bitrate and resolution.</summary>
    public static string Video(string path, CompressTarget target)
    {
        var budget = target.BytesFrom(Output.Size(path));
        var duration = FFmpeg.Duration(path) ?? 0;
        if (duration <= 0) throw new OrbitException("Couldn't read the video length");

        // Keep the container so a recording stays what it is
        var extension = MediaTools.KeptExtension(path);
        var destination = Output.For(path, extension, "compressed");
        var scale = 0.92;
        string? output = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Kilobits per second the budget allows. Example: 10,000,000 bytes over 60 s is 1333
            // kbps, × 0.92 ≈ 1227; audio takes min(128, max(24, 147)) = 128, leaving about 1099
            // for video, which picks 720.
            var bps = budget * 8d / duration / 1000 * scale;
            var audio = Math.Min(128, Math.Max(24, bps * 0.12));
            var video = bps - audio;
            if (video <= 25) throw new OrbitException("Too small for a video this long");

            // The scale filter never upscales (min with the input height), and -2 keeps the width
            // even while holding the aspect ratio.
            var height = video < 250 ? 360 : video < 500 ? 480 : video < 1400 ? 720 : 1080;
            // The earlier, oversized attempt is deleted before encoding again to the same
            // destination.
            if (output is not null) Output.Discard(output);
            output = FFmpeg.Run(path, destination,
            [
                .. VideoEncoder.H264Bitrate((int)video),
                "-vf", $"scale=-2:'min({height},ih)'",
                "-c:a", "aac", "-b:a", $"{(int)audio}k",
                .. MediaTools.ContainerArgs(extension, false)
            ]);

            var size = Output.Size(output);
            if (size <= budget) break;
            // Shrinks the rate by the overshoot plus a 5% margin; after the third attempt the last
            // output is returned whether or not it fits.
            scale *= (double)budget / size * 0.95;
        }

        return output!;
    }

    /// <summary>Shrink audio by lowering the bitrate, the time stays the same.</summary>
    public static string Audio(string path, CompressTarget target)
    {
        var budget = target.BytesFrom(Output.Size(path));
        var duration = FFmpeg.Duration(path) ?? 0;
        if (duration <= 0) throw new OrbitException("Couldn't read the audio length");

        // Example: 3,000,000 bytes over 180 s is 133,333 bps, × 0.95 ≈ 126,666, so the next lines
        // pick 96,000.
        var bits = (int)(budget * 8d / duration * 0.95);
        if (bits < 24_000) throw new OrbitException("Too small for audio this long");
        // Rates is ascending, so the last one at or below bits is the highest that fits.
        var rate = Rates.LastOrDefault(r => r <= bits, 24_000);
        return AudioTools.Convert(path, "mp3", rate, "compressed");
    }

    /// <summary>Shrink a PDF, optimized first and with pages turned into pictures after.</summary>
    public static string Pdf(string path, CompressTarget target)
    {
        var budget = target.BytesFrom(Output.Size(path));
        var destination = Output.For(path, "pdf", "compressed");
        var temp = Output.TemporaryDirectory();
        try
        {
            // This may return null, in which case only rasterizing is tried.
            var smaller = PdfTools.Optimize(path, temp);
            if (smaller is not null && Output.Size(smaller) <= budget)
                return Output.Save(destination, f => File.Copy(smaller, f));

            // All three qualities are tried at 150 dpi before dropping resolution; the first
            // result under budget is saved.
            foreach (var dpi in new[] { 150, 110, 85, 60 })
                foreach (var q in new[] { .7, .5, .32 })
                {
                    var flat = Path.Combine(temp, $"flat-{dpi}-{q}.pdf");
                    PdfTools.Rasterize(path, flat, dpi, q);
                    if (Output.Size(flat) <= budget) return Output.Save(destination, f => File.Copy(flat, f));
                }
        }
        finally
        {
            // Runs on every exit, including the early returns and the final throw.
            Output.Discard(temp);
        }

        throw new OrbitException("Can't get this PDF " + target.Label);
    }

    /// <summary>
    /// Kept in ascending order for the LastOrDefault lookup in Audio.
    /// </summary>
    private static readonly int[] Rates =
        [24_000, 32_000, 48_000, 64_000, 96_000, 128_000, 160_000, 192_000, 256_000, 320_000];
}
