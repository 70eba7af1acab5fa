/*
 * Static Magick.NET image operations, most of which run the same path: Load decodes a file into a
 * MagickImage (SVG rasterized, first frame only, auto-oriented, optionally downscaled), the
 * operation changes that image in memory, and Write encodes a clone through Encode and hands the
 * bytes to Output.Save at a path built by Output.For with a suffix. Background removal and
 * replacement share Subject, which turns an ML mask into the alpha channel. Manual annotations and
 * AutoRedact both go through Redact. Methods that take a MagickImage change it in place, and those
 * that return one hand it to the caller to dispose.
 */
using ImageMagick;
using ImageMagick.Drawing;
using ZXing;
using ZXing.Common;

namespace GarroRex;

public static class ImageTools
{
    // ---- Adjustments ----

    public static void Apply(PhotoAdjustments a, MagickImage image)
    {
        // Exposure is in stops, so each unit doubles RGB: 1 multiplies by 2 and -1 by 0.5.
        if (a.Exposure != 0)
            image.Evaluate(Channels.RGB, EvaluateOperator.Multiply, Math.Pow(2.0, a.Exposure));

        // Brightness is a fraction turned into a percentage, and contrast is a factor around 1, so
        // Contrast 1.2 becomes +20%.
        if (a.Brightness != 0 || a.Contrast != 1)
            image.BrightnessContrast(new Percentage(a.Brightness * 100), new Percentage((a.Contrast - 1) * 100));

        // Vibrance adds 30 saturation points per unit on top of Saturation: Saturation 1.1 with
        // Vibrance 0.5 gives 110 + 15 = 125%. The Max keeps the percentage from going negative.
        if (a.Saturation != 1 || a.Vibrance != 0)
            image.Modulate(new Percentage(100), new Percentage(Math.Max(0, a.Saturation * 100 + a.Vibrance * 30)),
                           new Percentage(100));

        if (a.Warmth != 0)
        {
            // Warmth shifts red and blue in opposite directions by 12% per unit and leaves green
            // alone: Warmth 1 gives red ×1.12 and blue ×0.88.
            image.Evaluate(Channels.Red, EvaluateOperator.Multiply, 1 + 0.12 * a.Warmth);
            image.Evaluate(Channels.Blue, EvaluateOperator.Multiply, 1 - 0.12 * a.Warmth);
        }

        // A radius of 0 lets ImageMagick pick the radius from the sigma of 1 + Sharpness; the
        // amount is Sharpness, with a 0.02 threshold.
        if (a.Sharpness > 0)
            image.UnsharpMask(0, 1 + a.Sharpness, a.Sharpness, 0.02);

        if (a.Vignette > 0)
        {
            var w = (int)image.Width;
            var h = (int)image.Height;
            // The mask starts white with a black background, so the vignette fades its edges
            // toward black; its blur sigma is 18% of the longer side.
            using var mask = Canvas(w, h, MagickColors.White);
            mask.BackgroundColor = MagickColors.Black;
            mask.Vignette(0, Math.Max(w, h) * 0.18, -(int)(w * 0.06), -(int)(h * 0.06));
            // Strength is capped at 0.8: Vignette 1 gives 0.4, and 2 or more gives 0.8.
            var strength = Math.Min(0.8, 0.4 * a.Vignette);
            // These two steps remap the mask from 0..1 to (1 - strength)..1. With strength 0.4,
            // black corners become 0.6 and white stays 1.0, so the multiply darkens edges by at
            // most 40% and leaves the center unchanged.
            mask.Evaluate(Channels.RGB, EvaluateOperator.Multiply, strength);
            mask.Evaluate(Channels.RGB, EvaluateOperator.Add, new Percentage((1 - strength) * 100));
            // Multiply is limited to RGB, so any alpha in the photo is untouched.
            image.Composite(mask, CompositeOperator.Multiply, Channels.RGB);
        }
    }

    /// <summary>
    /// Keeps the source format and writes at 0.92 quality with the "edited" suffix.
    /// </summary>
    public static string Adjust(string path, PhotoAdjustments adjustments)
    {
        using var image = Load(path);
        Apply(adjustments, image);
        var fmt = ImageFormats.Same(path);
        return Write(image, Output.For(path, fmt.Ext, "edited"), fmt, 0.92);
    }

    // ---- Background replacement: the knockout + fill (composited on the alpha) ----

    /// The subject over the chosen fill.
    public static MagickImage Composite(MagickImage subject, MagickImage original, BackgroundFill fill)
    {
        int w = (int)subject.Width, h = (int)subject.Height;
        // Color fills a flat canvas, and Gradient uses ImageMagick's gradient pseudo-format from
        // top color to bottom color. Blur uses a sigma of the longer side / 60, so 3000 px gives
        // 50. Image loads the picture capped at the longer side, then covers the canvas. Any other
        // fill, such as Transparent, yields null.
        MagickImage? background = fill switch
        {
            BackgroundFill.Color c    => Canvas(w, h, Rgb(c.Rgb)),
            BackgroundFill.Gradient g => new MagickImage(
                $"gradient:{Hex(g.Top)}-{Hex(g.Bottom)}",
                new MagickReadSettings { Width = (uint)w, Height = (uint)h }),
            BackgroundFill.Blur          => Blurred(original, Math.Max(w, h) / 60.0),
            BackgroundFill.Image im      => Cover(Load(im.Path, Math.Max(w, h)), w, h),
            _ => null,
        };
        // Cloning gives the caller a separate image it owns; ReplaceBackground disposes both the
        // subject and the returned image.
        if (background is null) return (MagickImage)subject.Clone();
        // The subject's alpha from Subject lets the fill show through wherever the mask knocked
        // the background out.
        background.Composite(subject, CompositeOperator.Over);
        return background;
    }

    /// A still-colored, blur-faded version of the picture, for the blurred-background fill.
    static MagickImage Blurred(MagickImage original, double sigma)
    {
        // A clone, so the caller's original is not blurred; alpha off keeps the blurred fill
        // opaque.
        var image = (MagickImage)original.Clone();
        image.Alpha(AlphaAction.Off);
        image.GaussianBlur(0, sigma);
        return image;
    }

    /// Resize-and-crop a picture to exactly cover w x h.
    static MagickImage Cover(MagickImage photo, int w, int h)
    {
        // FillArea scales so both sides reach at least w and h, and the center crop trims the
        // overflow. For example, 4000x3000 to 1000x1000 resizes to 1333x1000, then crops to
        // 1000x1000.
        photo.Resize(new MagickGeometry((uint)w, (uint)h) { FillArea = true });
        photo.Crop(new MagickGeometry((uint)w, (uint)h), Gravity.Center);
        // Clears the page offset the crop leaves, so the later composite lands at 0,0.
        photo.ResetPage();
        return photo;
    }

    /// <summary>
    /// Unpacks 0xRRGGBB; each byte cast keeps only the low 8 bits, so 0xFF8000 gives (255, 128, 0).
    /// </summary>
    public static MagickColor Rgb(uint rgb)
        => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Masks to 24 bits before formatting, so 0x1FF8000 still yields "#FF8000".
    /// </summary>
    static string Hex(uint rgb) => $"#{rgb & 0xFFFFFF:X6}";

    public static string ReplaceBackground(string path, BackgroundFill fill)
    {
        using var original = Load(path);
        using var withAlpha = Subject(original);
        using var composed = Composite(withAlpha, original, fill);
        // Only a transparent fill keeps alpha worth saving, so it gets PNG; every other fill is
        // opaque and goes to JPEG.
        var fmt = fill is BackgroundFill.Transparent ? ImageFormats.Png : ImageFormats.Jpg;
        return Write(composed, Output.For(path, fmt.Ext, "background"), fmt, 0.92);
    }

    // ---- Collage: square-cropped tiles on white ----

    public static string Collage(IReadOnlyList<string> paths)
    {
        // Near-square grid on a 2400 px wide sheet. For 5 files: cols = ceil(√5) = 3, rows = 2,
        // tile = (2400 - 30·4) / 3 = 760, and the sheet height is 2·760 + 30·3 = 1610.
        var files = FileKinds.NaturalSort(paths);
        int cols = (int)Math.Ceiling(Math.Sqrt(files.Count));
        int rows = (int)Math.Ceiling((double)files.Count / cols);
        const int gap = 30, size = 2400;
        int tile = (size - gap * (cols + 1)) / cols;
        int totalH = rows * tile + gap * (rows + 1);
        using var sheet = Canvas(size, totalH, MagickColors.White);

        for (int i = 0; i < files.Count; i++)
        {
            // Decoding at twice the tile size bounds the memory used while leaving resolution for
            // the square crop.
            using var tileImage = Load(files[i], tile * 2);
            // Center-crops to a square of the shorter side, then resizes exactly to the tile.
            uint side = Math.Min(tileImage.Width, tileImage.Height);
            tileImage.Crop(new MagickGeometry(side, side), Gravity.Center);
            tileImage.ResetPage();
            tileImage.Resize(new MagickGeometry((uint)tile, (uint)tile) { IgnoreAspectRatio = true });
            // The tile needs an alpha channel for DstIn to write the transparent corners into.
            tileImage.Alpha(AlphaAction.Set);

            // Rounded corners via mask: white rounded rect, then DstIn.
            using var mask = new MagickImage(MagickColors.Transparent, (uint)tile, (uint)tile);
            // The corner radius reuses the 30 px gap.
            RoundedRect(0, 0, tile, tile, gap).Draw(mask);
            // DstIn keeps tile pixels only where the mask is opaque, so the corners turn
            // transparent and show the white sheet after compositing.
            tileImage.Composite(mask, CompositeOperator.DstIn);

            // Row-major placement: with 3 columns, i = 4 gives col 1 and row 1, drawn at (820,
            // 820).
            int col = i % cols, row = i / cols;
            sheet.Composite(tileImage, gap + col * (tile + gap), gap + row * (tile + gap), CompositeOperator.Over);
        }
        // Saved as a JPEG named Collage, at 0.9 quality, in the directory of the first file after
        // sorting.
        return Write(sheet, Output.In(Output.Directory(files[0]), "Collage", "jpg"), ImageFormats.Jpg, 0.9);
    }

    // ---- QR / barcode reading (ZXing over the decoded pixels) ----

    public static List<string> ReadCodes(string path)
    {
        // PDFs go through PdfTools.RenderPage with page 0 and 200. Other files are loaded with the
        // longer side capped at 3000 px.
        using var image = FileKinds.Of(path) == FileKind.Pdf
            ? PdfTools.RenderPage(path, 0, 200)
            : Load(path, 3000);
        // ZXing options: AutoRotate tries rotated orientations, TryHarder searches more
        // thoroughly, and TryInverted also looks for light-on-dark codes.
        var reader = new BarcodeReaderGeneric { AutoRotate = true,
            Options = new DecodingOptions { TryHarder = true, TryInverted = true } };
        // Pixels returns 3 bytes per pixel without alpha, which matches RGB24.
        var luma = new RGBLuminanceSource(Pixels(image), (int)image.Width, (int)image.Height,
            RGBLuminanceSource.BitmapFormat.RGB24);
        // DecodeMultiple can return null, which becomes an empty list; empty and duplicate texts
        // are dropped.
        var found = (reader.DecodeMultiple(luma) ?? [])
            .Select(r => r.Text).Where(t => !string.IsNullOrEmpty(t)).Distinct().ToList();
        return found.Count > 0 ? found : throw new OrbitException("No QR code or barcode found");
    }

    // ---- Resize presets: aspects cropped at the center, sizes resized exactly ----

    public static string Preset(string path, int aspectW, int aspectH, int width, int height, string suffix)
    {
        using var image = Load(path);
        // Crops to the target aspect before resizing. For 4000x3000 at 1:1, have (1.33) > wanted,
        // so w = 3000. For 3000x3000 at 4:3, h = 3000 / 1.33 = 2250.
        double wanted = (double)aspectW / aspectH, have = (double)image.Width / image.Height;
        uint w = image.Width, h = image.Height;
        if (have > wanted) w = (uint)Math.Round(image.Height * wanted); else h = (uint)Math.Round(image.Width / wanted);
        image.Crop(new MagickGeometry(w, h), Gravity.Center);
        image.ResetPage();
        // The resize ignores aspect ratio, so the output is distorted unless width:height matches
        // aspectW:aspectH.
        image.Resize(new MagickGeometry((uint)width, (uint)height) { IgnoreAspectRatio = true });
        return Write(image, Output.For(path, "jpg", suffix), ImageFormats.Jpg, 0.88);
    }

    public static string WebPreset(string path)
    {
        // Caps the longer side at 1600 px and writes lossy WebP at 0.8.
        using var image = Load(path, 1600);
        return Write(image, Output.For(path, "webp", "web"), ImageFormats.Webp, 0.8);
    }

    // ---- Redaction & annotation: blackout boxes, pixel blocks, a blur, a flatten ----

    public static void Redact(MagickImage image, IEnumerable<RedactRegion> regions)
    {
        int iw = (int)image.Width, ih = (int)image.Height;
        foreach (var region in regions)
        {
            // Region values are fractions of the image size. The origin is floored and the size
            // ceiled, so partly covered pixels are included: X 0.1 and Width 0.2555 on a 1000 px
            // width give x 100 and width 256.
            int x0 = (int)Math.Floor(region.X * iw), y0 = (int)Math.Floor(region.Y * ih);
            var r = Clip(new PixelRect(x0, y0, (int)Math.Ceiling(region.Width * iw),
                                       (int)Math.Ceiling(region.Height * ih)), iw, ih);
            // Regions clipped to nothing, or lying wholly outside the image, are skipped.
            if (r.Width < 1 || r.Height < 1) continue;
            var geometry = new MagickGeometry(r.X, r.Y, (uint)r.Width, (uint)r.Height);
            switch (region.Style)
            {
                case RedactStyle.Blackout:
                    // Rectangle end coordinates are inclusive, hence the -1.
                    new Drawables().FillColor(MagickColors.Black)
                        .Rectangle(r.X, r.Y, r.X + r.Width - 1, r.Y + r.Height - 1).Draw(image);
                    break;
                case RedactStyle.Blur:
                    using (var patch = (MagickImage)image.Clone())
                    {
                        patch.Crop(geometry);
                        patch.ResetPage();
                        // Blur shrinks the patch to 1/8 size (at least 1 px), blurs it with sigma
                        // 2, and scales it back up. The result is a heavy smear at little cost.
                        patch.Resize(new MagickGeometry((uint)Math.Max(1, r.Width / 8), (uint)Math.Max(1, r.Height / 8))
                            { IgnoreAspectRatio = true });
                        patch.GaussianBlur(0, 2);
                        patch.Resize(new MagickGeometry((uint)r.Width, (uint)r.Height) { IgnoreAspectRatio = true });
                        image.Composite(patch, r.X, r.Y, CompositeOperator.Over);
                    }
                    break;
                default: // pixelate
                    using (var patch = (MagickImage)image.Clone())
                    {
                        patch.Crop(geometry);
                        patch.ResetPage();
                        // Blocks are at least 10 px, or a tenth of the longer side: a 400x200
                        // region gets 40 px blocks and shrinks to 10x5.
                        int block = Math.Max(10, Math.Max(r.Width, r.Height) / 10);
                        // The Box filter averages each block on the way down; Point copies pixels
                        // on the way up without smoothing, which gives hard-edged squares.
                        patch.FilterType = FilterType.Box;
                        patch.Resize(new MagickGeometry((uint)Math.Max(1, r.Width / block), (uint)Math.Max(1, r.Height / block))
                            { IgnoreAspectRatio = true });
                        patch.FilterType = FilterType.Point;
                        patch.Resize(new MagickGeometry((uint)r.Width, (uint)r.Height) { IgnoreAspectRatio = true });
                        image.Composite(patch, r.X, r.Y, CompositeOperator.Over);
                    }
                    break;
            }
        }
    }

    public static string ApplyAnnotations(string path, Annotations annotations)
    {
        using var image = Load(path);
        // Redactions are applied before the overlay, so drawn annotations sit on top of them.
        Redact(image, annotations.Regions);
        if (annotations.OverlayPng is { } overlay)
        {
            using var stamp = new MagickImage(overlay);
            // The overlay is stretched to the image size regardless of its own aspect.
            stamp.Resize(new MagickGeometry(image.Width, image.Height) { IgnoreAspectRatio = true });
            image.Composite(stamp, CompositeOperator.Over);
        }
        var fmt = ImageFormats.Same(path);
        var tag = annotations.OverlayPng is null ? "redacted" : "annotated";
        return Write(image, Output.For(path, fmt.Ext, tag), fmt, 0.92);
    }

    /// Faces always; names & personal info only when Tesseract is available.
    public static RedactResult AutoRedact(string path)
    {
        using var image = Load(path);
        double W = image.Width, H = image.Height;
        var items = new List<RedactRegion>();

        // Each face box grows by 15% on every side (×1.3 overall). Its values go straight into
        // RedactRegion, which Redact reads as fractions of the image size.
        foreach (var face in FaceDetector.Detect(image))
            items.Add(new RedactRegion(face.X - face.Width * 0.15, face.Y - face.Height * 0.15,
                face.Width * 1.3, face.Height * 1.3, RedactStyle.Pixelate));
        // The face count is taken before OCR boxes are added, so the result can report the two
        // separately.
        int faces = items.Count;

        if (Ocr.IsAvailable)
            foreach (var word in Ocr.SensitiveBoxes(image))
            {
                // Padding is 18% of the word height: a 50 px word gets pad 9, widened by 5.4 px
                // and raised by 9 px on each side. The box is then divided by W and H into
                // fractions.
                double pad = word.Height * 0.18;
                items.Add(new RedactRegion((word.X - pad * 0.6) / W, (word.Y - pad) / H,
                    (word.Width + pad * 1.2) / W, (word.Height + pad * 2) / H, RedactStyle.Blackout));
            }
        else if (faces == 0 && !FaceDetector.IsAvailable)
            throw new OrbitException("Auto-redact needs Tesseract OCR or the face model");

        if (items.Count == 0) throw new OrbitException("No faces or personal info found");
        Redact(image, items);
        var fmt = ImageFormats.Same(path);
        // Items counts only the OCR boxes, the total minus faces.
        return new RedactResult(Write(image, Output.For(path, fmt.Ext, "redacted"), fmt, 0.92), faces, items.Count - faces);
    }

    public sealed record RedactResult(string Path, int Faces, int Items);

    // ---- I/O helpers ----

    public static MagickImage Load(string path, int? maxPixel = null)
    {
        try
        {
            MagickImage image;
            if (FileKinds.Ext(path) == "svg")
            { // SVG — render at a density that lands the given pixel budget
                var info = new MagickImageInfo(path);
                // The Max guards against a zero intrinsic size in the division below.
                uint intrinsic = Math.Max(1, Math.Max(info.Width, info.Height));
                // Scales the density from 96 dpi to hit the pixel budget: a 512 px SVG with the
                // default 2048 budget renders at 384 dpi, four times its size.
                double density = 96.0 * (maxPixel ?? 2048) / intrinsic;
                image = new MagickImage(path, new MagickReadSettings
                    { Density = new Density(density), BackgroundColor = MagickColors.Transparent });
            }
            else
            {
                // AutoOrient applies the EXIF orientation, so every later step sees upright
                // pixels.
                image = new MagickImage(path,
                    new MagickReadSettings { FrameIndex = 0, FrameCount = 1 }); // animated GIF/WebP → frame one
                image.AutoOrient();
            }
            // The geometry keeps the aspect ratio and fits inside limit×limit. It runs only when
            // the image is larger, so nothing is upscaled.
            if (maxPixel is { } limit && Math.Max(image.Width, image.Height) > limit)
                image.Resize(new MagickGeometry((uint)limit, (uint)limit));
            // Clears any page offset left by the decoder.
            image.ResetPage();
            return image;
        }
        // A file the codecs refuse is a clean error rather than a stack trace.
        catch (MagickException) { throw new OrbitException($"Can't read {Path.GetFileName(path)}"); }
    }

    public static (int Width, int Height) PixelSize(string path)
    {
        try
        {
            // Rendering uses Load's default 2048 budget, so the reported size is that of the
            // render.
            if (FileKinds.Ext(path) == "svg") // vectors have no intrinsic pixel count — render to find out
            {
                using var rendered = Load(path);
                return ((int)rendered.Width, (int)rendered.Height);
            }
            var info = new MagickImageInfo(path);
            // These four orientations involve a 90° turn, so width and height are swapped to match
            // what AutoOrient in Load produces.
            bool rot = info.Orientation is Orientation.LeftTop or Orientation.RightTop
                                        or Orientation.RightBottom or Orientation.LeftBottom;
            // Any failure reports (0, 0) instead of throwing.
            return rot ? ((int)info.Height, (int)info.Width) : ((int)info.Width, (int)info.Height);
        }
        catch { return (0, 0); }
    }

    /// The encode step over an in-memory image.
    public static byte[] Encode(MagickImage image, ImageFormat format, double quality = 0.9)
    {
        // Works on a clone, so flattening and format or quality settings never change the caller's
        // image.
        using var copy = (MagickImage)image.Clone();
        // JPEG and BMP are flattened onto white before encoding.
        if ((format == ImageFormats.Jpg || format == ImageFormats.Bmp) && copy.HasAlpha) Flatten(copy);
        copy.Format = format.Magick;
        // A density with no unit (a PNG's 1×1 aspect, say) would make every pixel an inch of the
        // PDF page; such a picture is laid out at 72 dpi instead.
        if (format == ImageFormats.Pdf && copy.Density.Units == DensityUnit.Undefined) copy.Density = new Density(72, 72, DensityUnit.PixelsPerInch);
        // Maps 0..1 quality to 1..100, so 0.92 becomes 92; lossless formats ignore it.
        if (!format.Lossless)
            copy.Quality = (uint)Math.Clamp(Math.Round(quality * 100), 1, 100);
        // WebP is forced lossy, and PNG gets zlib compression level 9.
        if (format == ImageFormats.Webp) copy.Settings.SetDefine(MagickFormat.WebP, "lossless", "false");
        if (format == ImageFormats.Png) copy.Settings.SetDefine(MagickFormat.Png, "compression-level", "9");
        return copy.ToByteArray();
    }

    public static string Write(MagickImage image, string output, ImageFormat format, double quality = 0.9)
    {
        // The image is encoded before Output.Save is called, so an encode failure never reaches
        // the output path.
        var data = Encode(image, format, quality);
        return Output.Save(output, staged => File.WriteAllBytes(staged, data));
    }

    static void Flatten(MagickImage image)
    {
        // The background color must be set before Remove, which blends transparent pixels onto it.
        image.BackgroundColor = MagickColors.White;
        image.Alpha(AlphaAction.Remove); // alpha channel off, pixels kept: the background goes white
        image.Alpha(AlphaAction.Off);
    }

    // ---- Convert ----

    public static string Convert(string path, ImageFormat format)
    {
        using var image = Load(path);
        // Quality comes from the user's per-extension preference in Prefs.
        return Write(image, Output.For(path, format.Ext), format, Prefs.Current.QualityFor(format.Ext));
    }

    // ---- Compress / resize / metadata ----

    public static string Compress(string path)
    {
        using var image = Load(path);
        var fmt = ImageFormats.Same(path);
        // Lossless formats are re-encoded lossy: WebP when there is alpha, to keep transparency,
        // otherwise JPEG, both at 0.62.
        if (fmt.Lossless) fmt = image.HasAlpha ? ImageFormats.Webp : ImageFormats.Jpg;
        return Write(image, Output.For(path, fmt.Ext, "compressed"), fmt, 0.62);
    }

    public static string Resize(string path, double? scale = null, int? maxPixel = null)
    {
        var (w, h) = PixelSize(path);
        int longest = Math.Max(Math.Max(w, h), 1);
        // For 4000x3000 at scale 0.5, target is 2000, so the output is 2000x1500 with the suffix
        // "2000x1500". A maxPixel of 6000 is cut back to 4000, so nothing is resized.
        int target = maxPixel ?? (int)(longest * (scale ?? 1.0));
        using var image = Load(path, Math.Min(target, longest)); // never upscales
        var fmt = ImageFormats.Same(path);
        return Write(image, Output.For(path, fmt.Ext, $"{image.Width}x{image.Height}"), fmt);
    }

    public static string StripMetadata(string path)
    {
        using var image = Load(path);
        // Strip removes profiles and comments, including EXIF, from the output.
        image.Strip();
        var fmt = ImageFormats.Same(path);
        return Write(image, Output.For(path, fmt.Ext, "clean"), fmt, 0.92);
    }

    // ---- Rotate / flip ----

    public static string RotateClockwise(string path)
        => Transform(path, "rotated", i => i.Rotate(90));

    /// <summary>
    /// Flop mirrors left to right.
    /// </summary>
    public static string FlipHorizontal(string path)
        => Transform(path, "flipped", i => i.Flop());

    /// <summary>
    /// Uses Rec. 709 luminance weights and writes at 0.9 instead of the default 0.92.
    /// </summary>
    public static string Grayscale(string path)
        => Transform(path, "mono", i => i.Grayscale(PixelIntensityMethod.Rec709Luminance), quality: 0.9);

    static string Transform(string path, string suffix, Action<MagickImage> apply, double quality = 0.92)
    {
        using var image = Load(path);
        apply(image);
        image.ResetPage(); // re-origin at 0,0 so the output has no stale page offset
        var fmt = ImageFormats.Same(path);
        return Write(image, Output.For(path, fmt.Ext, suffix), fmt, quality);
    }

    // ---- Crop ----

    public static string Crop(string path, PixelRect rect)
    {
        using var image = Load(path);
        // An empty result after clipping throws, since there would be nothing to write.
        var r = Clip(rect, (int)image.Width, (int)image.Height);
        if (r.Width < 1 || r.Height < 1) throw new OrbitException("Couldn't crop");
        image.Crop(new MagickGeometry(r.X, r.Y, (uint)r.Width, (uint)r.Height));
        image.ResetPage();
        var fmt = ImageFormats.Same(path);
        return Write(image, Output.For(path, fmt.Ext, "cropped"), fmt);
    }

    static PixelRect Clip(PixelRect r, int w, int h)
    {
        // The origin is clamped into the image, and the size is clamped to what remains. (-10, 20,
        // 500, 500) on a 300x400 image gives (0, 20, 300, 380); the width is not shortened by the
        // negative X.
        int x = Math.Clamp(r.X, 0, w), y = Math.Clamp(r.Y, 0, h);
        return new PixelRect(x, y, Math.Clamp(r.Width, 0, w - x), Math.Clamp(r.Height, 0, h - y));
    }

    // ---- Background removal: the ML mask, fed in as an alpha channel ----

    public static string RemoveBackground(string path)
    {
        using var original = Load(path);
        using var result = Subject(original);
        return Write(result, Output.For(path, "png", "cutout"), ImageFormats.Png);
    }

    /// The alpha-channel knockout — shared by Remove Background and Replace Background.
    public static MagickImage Subject(MagickImage image)
    {
        // The mask is disposed when the method returns; the clone leaves the input intact, and the
        // caller owns the result.
        using var mask = BackgroundRemoval.Mask(image);
        var result = (MagickImage)image.Clone();
        result.Alpha(AlphaAction.Set);
        // CopyAlpha writes the mask's values into the alpha channel, so masked-out areas become
        // transparent.
        result.Composite(mask, CompositeOperator.CopyAlpha);
        return result;
    }

    // ---- Extract text: OCR, per image and combined ----

    public sealed record TextResult(string Text, List<string> Outputs);

    public static TextResult ExtractText(IReadOnlyList<string> paths)
    {
        var sections = new List<string>();
        var outputs = new List<string>();
        foreach (var path in paths)
        {
            using var image = Load(path);
            var text = Ocr.Recognize(image).Trim();
            // Images with no text are skipped and get no .txt file. Each image with text gets its
            // own file, and the combined text joins them with a blank line.
            if (text.Length == 0) continue;
            outputs.Add(Output.Save(Output.For(path, "txt"), staged => staged.WriteFile(text + "\n")));
            sections.Add(text);
        }
        var combined = string.Join("\n\n", sections);
        if (combined.Length == 0) throw new OrbitException("No text found");
        return new TextResult(combined, outputs);
    }

    // ---- Combine images → PDF (images decode first, pages write in order) ----

    public static string CombineIntoPdf(IReadOnlyList<string> paths)
    {
        var files = FileKinds.NaturalSort(paths);
        var images = new List<MagickImage>();
        try
        {
            // All images are decoded, capped at 3000 px, before the PDF is written. The finally
            // block disposes whatever was loaded, even if a later load or the write fails.
            images.AddRange(files.Select(p => Load(p, 3000)));
            return Output.Save(Output.In(Output.Directory(files[0]), "Images", "pdf"),
                staged => PdfTools.WriteImagePdf(images, staged));
        }
        finally { foreach (var i in images) i.Dispose(); }
    }

    // ---- Pixel <-> array bridges (raw-power paths) ----

    public static byte[] Pixels(MagickImage image, bool alpha = false)
    {
        using var pixels = image.GetPixels();
        // Gives 3 bytes per pixel for RGB or 4 for RGBA, in row order.
        return pixels.ToByteArray(alpha ? PixelMapping.RGBA : PixelMapping.RGB)!;
    }

    public static MagickImage FromGray(byte[] gray, int width, int height)
    {
        // Expects one byte per pixel (width × height bytes), read into the red channel and then
        // marked as gray.
        var settings = new PixelReadSettings((uint)width, (uint)height, StorageType.Char, "R");
        var image = new MagickImage();
        image.ReadPixels(gray, settings);
        image.ColorSpace = ColorSpace.Gray;
        return image;
    }

    // ---- Shared low-level ----

    public static MagickImage Canvas(int width, int height, IMagickColor<byte> color)
        => new(color, (uint)width, (uint)height);

    /// Rounded-rectangle drawable in Magick.NET 14's item style.
    internal static IDrawables<byte> RoundedRect(double x, double y, double w, double h, double r)
        => new Drawables().FillColor(MagickColors.White).RoundRectangle(x, y, x + w - 1, y + h - 1, r, r);
}
