/*
 * Checks text recognition, redaction, face detection and background removal on pictures drawn with
 * ffmpeg's color source, drawbox and drawtext, by sampling output pixels with ImageMagick. Card
 * draws a 900x600 white picture with an optional red square at the top left and two black lines of
 * text at y 330 and 430. Tests read that picture, redact it or turn it into a PDF. SensitiveText
 * and FaceDetector are also called directly to test which text counts as personal and how
 * overlapping face boxes are pruned.
 */
using ImageMagick;

namespace GarroRex.Tests;

/// <summary>Text recognition, redaction, faces and backgrounds, with the stand-in models in stubs/models.</summary>
public class RecognitionTests
{
    /// <summary>
    /// drawtext draws every line with this font file, so the file must exist where the tests run.
    /// </summary>
    const string Font = "fontfile=/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

    /// <summary>A white picture with a red "face" block and two printed lines.</summary>
    static string Card(string dir, string name = "card.png", string first = "Mail ann.lee@example.com", string second = "Call 555 123 4567", bool face = true)
        => Helpers.Media(dir, name, "-f", "lavfi", "-i", "color=c=white:s=900x600", "-vf",
            (face ? "drawbox=x=80:y=60:w=160:h=160:color=red:t=fill," : "") +
            $"drawtext={Font}:text='{first}':x=60:y=330:fontsize=40:fontcolor=black,drawtext={Font}:text='{second}':x=60:y=430:fontsize=40:fontcolor=black",
            "-frames:v", "1");

    /// <summary>
    /// Reads one pixel as an 8-bit colour, with its channels and alpha.
    /// </summary>
    static IMagickColor<byte> Color(MagickImage image, int x, int y) => image.GetPixels().GetPixel(x, y).ToColor()!;

    [Fact]
    public void RemovesTheBackgroundAndReplacesIt()
    {
        var dir = Helpers.Folder();
        // A white 200x150 block centred on a black 400x300 frame.
        var subject = Helpers.Media(dir, "subject.png", "-f", "lavfi", "-i", "color=c=black:s=400x300", "-vf", "drawbox=x=100:y=75:w=200:h=150:color=white:t=fill", "-frames:v", "1");
        using (var cutout = new MagickImage(Helpers.RunOne("Tools", "Remove background", subject)))
        {
            Assert.Equal(MagickFormat.Png, cutout.Format);
            // The black corner becomes fully clear (alpha 0), and the white centre stays opaque
            // (alpha 255).
            Assert.Equal((0, 255), (Color(cutout, 10, 10).A, Color(cutout, 200, 150).A));
        }
        using (var colored = new MagickImage(Assert.Single(Helpers.Engine("bgcolor", subject))))
        {
            var corner = Color(colored, 10, 10);
            // With no colour given, the corner takes the default fill: red near 0x33, green near
            // 0x80, blue above 240. The centre stays white.
            Assert.True(Math.Abs(corner.R - 0x33) < 8 && Math.Abs(corner.G - 0x80) < 8 && corner.B > 240);
            Assert.True(Color(colored, 200, 150).R > 240);
        }
        using (var blurred = new MagickImage(Assert.Single(Helpers.Engine("bgblur", subject))))
            Assert.True(Color(blurred, 200, 150).R > 240 && Color(blurred, 10, 10).R < 60);
        var dark = Helpers.Media(dir, "dark.png", "-f", "lavfi", "-i", "color=c=black:s=200x200", "-frames:v", "1");
        // A plain black picture has no subject, so removal is refused.
        Assert.Contains("No subject found", Helpers.Cli("--run", "Tools", "Remove background", dark).Output);
    }

    [Fact]
    public void ExtractsTextFromAPicture()
    {
        var dir = Helpers.Folder();
        var (_, output) = Helpers.Cli("--run", "Tools", "Extract text", Card(dir));
        Assert.Contains("CLIPBOARD: Mail ann.lee@example.com", output);
        Assert.Contains("OK: Text copied and saved", output);
        // Besides the clipboard, the full text is saved beside the picture as card.txt, with the
        // second line too.
        Assert.Contains("Call 555 123 4567", File.ReadAllText(Path.Combine(dir, "card.txt")));
        Assert.Contains("No text found", Helpers.Cli("--run", "Tools", "Extract text", Helpers.Media(dir, "blank.png", "-f", "lavfi", "-i", "color=c=white:s=300x200", "-frames:v", "1")).Output);
    }

    [Fact]
    public void AutoRedactCoversTheFaceAndThePersonalInfo()
    {
        var dir = Helpers.Folder();
        var (_, output) = Helpers.Cli("--run", "Tools", "Auto-redact faces & info", Card(dir));
        Assert.Contains("OK: Redacted 1 face, 4 items", output);
        using var redacted = new MagickImage(Path.Combine(dir, "card-redacted.png"));
        // The address starts after "Mail " and the number after "Call ".
        Assert.True(Color(redacted, 300, 350).R < 30);
        Assert.True(Color(redacted, 250, 450).R < 30);
        var plain = Card(dir, "plain.png", "Nothing to hide", "Just words", face: false);
        // No red block and no personal text, so nothing is redacted.
        Assert.Contains("No faces or personal info found", Helpers.Cli("--run", "Tools", "Auto-redact faces & info", plain).Output);
    }

    [Fact]
    public void PdfRedactionLeavesBarsWhereTheInfoWas()
    {
        var dir = Helpers.Folder();
        // The address and the card number are sensitive; "expires soon" on the same line is not.
        var pdf = Helpers.TextPdf(dir, "letter.pdf", "Contact: ann.lee@example.com\nCard 4111 1111 1111 1111 expires soon\nNothing else here");
        var redacted = Helpers.RunOne("Tools", "Redact sensitive info", pdf);
        // Joins the text of every page so one check covers the whole file.
        var text = string.Concat(PdfTools.PlainText(redacted));
        Assert.Contains("expires soon", text);
        Assert.DoesNotContain("example.com", text);
        Assert.DoesNotContain("4111", text);
        // At 72 dpi one pixel is one PDF point. The sampled pixel falls on a black bar.
        using var page = PdfTools.RenderPage(redacted, 0, 72);
        Assert.True(Color(page, 250, 75).R < 30);
        var clean = Helpers.TextPdf(dir, "clean.pdf", "Nothing sensitive at all");
        Assert.Contains("Nothing sensitive found", Helpers.Cli("--run", "Tools", "Redact sensitive info", clean).Output);
    }

    [Fact]
    public void ScannedPdfIsReadThroughOcr()
    {
        var dir = Helpers.Folder();
        // ffmpeg's PNG carries a density with no unit; the page is laid out at 72 dpi.
        var pdf = Helpers.RunOne("Convert", "Convert to PDF", Card(dir, face: false));
        // 900x600 pixels at 72 dpi give a 900x600-point page.
        Assert.Equal((900, 600), PdfTools.PageSize(pdf, 0));
        // The page is only a picture, so both text tools must read it through recognition.
        Assert.Contains("Call 555 123 4567", File.ReadAllText(Helpers.RunOne("Tools", "Extract text", pdf)));
        Assert.Contains("Mail ann.lee@example.com", File.ReadAllText(Helpers.RunOne("Convert", "Plain text", pdf)));
    }

    [Fact]
    public void CheckNamesTesseractAndTheModels()
    {
        var check = Helpers.Cli("--check").Output;
        // The tesseract line shows an absolute path after its label.
        Assert.Contains("tesseract:   /", check);
        Assert.Contains(Path.Combine("stubs", "models", "u2netp.onnx"), check);
        Assert.Contains(Path.Combine("stubs", "models", "version-RFB-320.onnx"), check);
    }

    [Fact]
    public void SensitiveTextFindsEachKindAndNotItsNearMisses()
    {
        // Turns each found range back into the text it covers.
        string[] Found(string text) => SensitiveText.Ranges(text).Select(r => text.Substring(r.Start, r.Length)).ToArray();
        // All four kinds are found, in the order they appear.
        Assert.Equal(["ann.lee@example.com", "4111 1111 1111 1111", "+44 20 7946 0958", "DE89 3704 0044 0532 0130 00"],
            Found("Mail ann.lee@example.com, card 4111 1111 1111 1111, call +44 20 7946 0958, IBAN DE89 3704 0044 0532 0130 00."));
        // A card number failing the Luhn check, a word with @ and no domain, an IBAN with a wrong
        // check, a date and a short number.
        Assert.Empty(Found("card 4111 1111 1111 1112, user@localhost, DE89 3704 0044 0532 0130 01, on 2024-01-15, room 1234"));
        // Ten digits in a row count as a phone number, while "room 1234" is too short.
        Assert.Equal(["5551234567"], Found("Call 5551234567 now"));
    }

    [Fact]
    public void FaceDetectorKeepsStrongBoxesAndDropsOverlaps()
    {
        var dir = Helpers.Folder();
        // Draws the given drawbox filters on a white 640x480 frame.
        static MagickImage Blocks(string dir, string name, string boxes)
            => new(Helpers.Media(dir, name, "-f", "lavfi", "-i", "color=c=white:s=640x480", "-vf", boxes, "-frames:v", "1"));
        // Two of the model's fixed boxes fit in the block, one above the other; they overlap, so
        // the weaker goes.
        using var one = Blocks(dir, "one.png", "drawbox=x=160:y=120:w=100:h=120:color=red:t=fill");
        var face = Assert.Single(FaceDetector.Detect(one));
        // X and Y are fractions of the frame: the block starts at 160/640 = 0.25 and 120/480 =
        // 0.25.
        Assert.InRange(face.X, 0.2, 0.4);
        Assert.InRange(face.Y, 0.2, 0.45);
        using var two = Blocks(dir, "two.png", "drawbox=x=40:y=40:w=100:h=120:color=red:t=fill,drawbox=x=440:y=280:w=100:h=120:color=red:t=fill");
        // Two blocks far apart don't overlap, so both boxes are kept.
        Assert.Equal(2, FaceDetector.Detect(two).Count);
        // A pale block scores under the threshold.
        using var pale = Blocks(dir, "pale.png", "drawbox=x=160:y=120:w=100:h=120:color=0xF08080:t=fill");
        Assert.Empty(FaceDetector.Detect(pale));
    }
}
