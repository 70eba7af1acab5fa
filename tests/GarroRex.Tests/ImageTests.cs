/*
 * Checks the image Convert and Tools actions, the metadata command, the QR reader and the editor
 * engines. Magick.NET reads back the size, pixels and format of each result. Helpers.Picture
 * without a size gives a 320x240 image, as the conversion checks show.
 */
using ImageMagick;

namespace GarroRex.Tests;

public class ImageTests
{
    static (uint, uint) Size(string path) { using var image = new MagickImage(path); return (image.Width, image.Height); }

    static IPixel<byte> Pixel(string path, int x, int y)
    {
        var image = new MagickImage(path);
        return image.GetPixels().GetPixel(x, y);
    }

    [Fact]
    public void ConvertsToEachFormatOffered()
    {
        var photo = Helpers.Picture(Helpers.Folder());
        foreach (var format in ImageFormats.All.Where(f => f != ImageFormats.Jpg))
        {
            var made = Helpers.RunOne("Convert", "Convert to " + format.Label, photo);
            Assert.EndsWith("." + format.Ext, made);
            // A PDF is checked by its page count instead of its pixel size.
            if (format == ImageFormats.Pdf) Assert.Equal(1, PdfTools.PageCount(made));
            else Assert.Equal((320u, 240u), Size(made));
        }
    }

    [Fact]
    public void ConversionTakesTheQualityFromPrefs()
    {
        var photo = Helpers.Picture(Helpers.Folder(), "photo.png", "640x480");
        var standard = Helpers.RunOne("Convert", "Convert to WEBP", photo);
        // The finally block clears the whole ImageQuality map, not only the webp entry.
        Prefs.Update(p => p.ImageQuality["webp"] = 0.1);
        try
        {
            var low = Helpers.RunOne("Convert", "Convert to WEBP", photo);
            // Quality 0.1 must give less than 70% of the default-quality file's size.
            Assert.True(Output.Size(low) < Output.Size(standard) * 0.7);
        }
        finally { Prefs.Update(p => p.ImageQuality.Clear()); }
    }

    [Fact]
    public void ResizingToolsGiveTheirSizes()
    {
        var photo = Helpers.Picture(Helpers.Folder(), "wide.jpg", "2000x1000");
        // From 2000x1000: 50% gives 1000x500, and fitting the long edge to 1080 gives 1080x540.
        Assert.Equal((1000u, 500u), Size(Helpers.RunOne("Tools", "Resize 50%", photo)));
        Assert.Equal((1080u, 540u), Size(Helpers.RunOne("Tools", "Fit to 1080 px", photo)));
        // Instagram and Story give fixed 1080x1350 and 1080x1920 frames, whatever the source's
        // aspect.
        Assert.Equal((1080u, 1350u), Size(Helpers.RunOne("Tools", "Instagram post", photo)));
        Assert.Equal((1080u, 1920u), Size(Helpers.RunOne("Tools", "Story 9:16", photo)));
        // Rotating swaps the sides to 1000x2000. Web (WebP) fits the long edge to 1600, so
        // 1600x800.
        Assert.Equal((1000u, 2000u), Size(Helpers.RunOne("Tools", "Rotate right", photo)));
        var web = Helpers.RunOne("Tools", "Web (WebP)", photo);
        Assert.Equal((1600u, 800u), Size(web));
        Assert.Equal(MagickFormat.WebP, new MagickImageInfo(web).Format);
    }

    [Fact]
    public void FlipMirrorsAndBlackAndWhiteDropsColour()
    {
        var photo = Helpers.Picture(Helpers.Folder(), "bars.png");
        var flipped = Helpers.RunOne("Tools", "Flip", photo);
        // The pixel at x 319, the right edge of a 320-wide image, must appear at x 0: a horizontal
        // mirror.
        Assert.Equal(Pixel(photo, 319, 120).ToColor(), Pixel(flipped, 0, 120).ToColor());
        var mono = Pixel(Helpers.RunOne("Tools", "Black & white", photo), 160, 60).ToColor()!;
        // Equal channels mean grey, and a value above 0 means the picture did not turn black.
        Assert.True(mono.R == mono.G && mono.G == mono.B && mono.R > 0);
    }

    [Fact]
    public void CompressionToolsShrinkTheFile()
    {
        var dir = Helpers.Folder();
        // Random per-pixel colour saved at -q:v 1 makes a JPEG over 1 MB.
        var noise = Helpers.Media(dir, "noise.jpg", "-f", "lavfi", "-i", "nullsrc=s=1600x1600,geq=random(1)*255:random(2)*255:random(3)*255", "-frames:v", "1", "-q:v", "1");
        Assert.True(Output.Size(noise) > 1_000_000);
        Assert.True(Output.Size(Helpers.RunOne("Tools", "Compress", noise)) < Output.Size(noise));
        Assert.True(Output.Size(Helpers.RunOne("Tools", "Email (1 MB)", noise)) <= 1_000_000);
        // A fraction of 0.25 must give at most a quarter of the size. The 0.3 MB target must give
        // at most 300,000 bytes, the same decimal megabyte as the Email check.
        Assert.True(Output.Size(Assert.Single(Helpers.Engine("compress%", noise, "0.25"))) <= Output.Size(noise) / 4);
        Assert.True(Output.Size(Assert.Single(Helpers.Engine("compressMB", noise, "0.3"))) <= 300_000);
    }

    [Fact]
    public void MetadataIsWrittenReadAndRemoved()
    {
        var photo = Helpers.Picture(Helpers.Folder());
        var (_, output) = Helpers.Cli("--meta", photo, "title=Harbour at dusk", "author=Ann Lee");
        Assert.Contains("* Title: Harbour at dusk", output);
        Assert.Contains("* Author: Ann Lee", output);
        // The tags go into a copy named with "-metadata" beside the source.
        var tagged = Path.Combine(Path.GetDirectoryName(photo)!, "photo-metadata.jpg");
        Assert.Contains("Harbour at dusk", Helpers.Cli("--meta", tagged).Output);
        var clean = Helpers.RunOne("Tools", "Remove metadata", tagged);
        Assert.DoesNotContain("Harbour", Helpers.Cli("--meta", clean).Output);
        // A copy of an animation keeps every frame.
        var anim = Helpers.Media(Path.GetDirectoryName(photo)!, "anim.gif", "-f", "lavfi", "-i", "testsrc=s=160x120:r=5", "-t", "1");
        Helpers.Cli("--meta", anim, "title=Loop");
        using var frames = new MagickImageCollection(Path.Combine(Path.GetDirectoryName(photo)!, "anim-metadata.gif"));
        Assert.Equal(5, frames.Count);
    }

    [Fact]
    public void ReadsAQrCodeAndCopiesIt()
    {
        var qr = Helpers.QrPicture(Helpers.Folder(), "https://example.org/ticket/42");
        var (_, output) = Helpers.Cli("--run", "Tools", "Read QR code", qr);
        Assert.Contains("CLIPBOARD: https://example.org/ticket/42", output);
        Assert.Contains("OK: Copied: https://example.org/ticket/42", output);
        // A picture with no code gives "No QR code", not an error.
        Assert.Contains("No QR code", Helpers.Cli("--run", "Tools", "Read QR code", Helpers.Picture(Helpers.Folder())).Output);
    }

    [Fact]
    public void SeveralPicturesMakeAPdfAndACollage()
    {
        var dir = Helpers.Folder();
        var a = Helpers.Picture(dir, "a.jpg");
        var b = Helpers.Picture(dir, "b.png", "200x300");
        // The two pictures differ in format and size and still make two pages.
        var pdf = Helpers.RunOne("Tools", "Combine into PDF", a, b);
        Assert.Equal(2, PdfTools.PageCount(pdf));
        var collage = Helpers.RunOne("Tools", "Make a collage", a, b);
        Assert.Equal(MagickFormat.Jpeg, new MagickImageInfo(collage).Format);
    }

    [Fact]
    public void EditorEnginesCropAdjustAndAnnotate()
    {
        var photo = Helpers.Picture(Helpers.Folder(), "photo.png");
        // With no further arguments, the crop engine gives 100x80.
        Assert.Equal((100u, 80u), Size(Assert.Single(Helpers.Engine("crop", photo))));
        var adjusted = Assert.Single(Helpers.Engine("adjust", photo));
        Assert.Equal((320u, 240u), Size(adjusted));
        Assert.NotEqual(Pixel(photo, 40, 200).ToColor(), Pixel(adjusted, 40, 200).ToColor());
        var annotated = Assert.Single(Helpers.Engine("annotate", photo));
        // The first region, a blackout over x 10–40% and y 10–30%.
        var black = Pixel(annotated, 64, 48);
        // Each byte channel must be under 10 of 255 to count as black.
        Assert.True(black[0] < 10 && black[1] < 10 && black[2] < 10);
    }
}
