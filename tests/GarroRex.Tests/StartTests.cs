/*
 * Runs the command-line front end through Helpers and checks its exit codes and printed text. It
 * covers the short list against the full --list, a PNG conversion whose output file is reopened
 * with Magick.NET, the help, version and check text, and the refusals. Each test starts from a
 * fresh folder holding a picture made by Helpers.
 */
using ImageMagick;

namespace GarroRex.Tests;

public class StartTests
{
    [Fact]
    public void ListLeavesEditorsToTheFullList()
    {
        var photo = Helpers.Picture(Helpers.Folder());
        var (code, listed) = Helpers.Cli("list", photo);
        Assert.Equal(0, code);
        Assert.Contains("Convert to PNG", listed);
        Assert.Contains("Resize 50%", listed);
        // The short list holds neither the editor entry nor the JPG conversion; only --list below
        // brings the editor back.
        Assert.DoesNotContain("Crop…", listed);
        Assert.DoesNotContain("Convert to JPG", listed);

        var (_, all) = Helpers.Cli("--list", photo);
        Assert.Contains("Crop…", all);
        Assert.Contains("Resize 50%", all);
    }

    [Fact]
    public void ConvertPngKeepsTheSize()
    {
        var photo = Helpers.Picture(Helpers.Folder());
        var (code, output) = Helpers.Cli("convert", "png", photo);
        Assert.Equal(0, code);
        // The command prints the path of the file it made, so the trailing newline is trimmed off
        // before it is used as a path.
        var made = output.Trim();
        Assert.EndsWith("photo.png", made);
        using var image = new MagickImage(made);
        Assert.Equal(MagickFormat.Png, image.Format);
        // The u suffixes match the uint Width and Height that Magick.NET reports. 320×240 is the
        // size the source picture is expected to have, so the conversion must not rescale it.
        Assert.Equal((320u, 240u), (image.Width, image.Height));
    }

    [Fact]
    public void HelpVersionAndCheck()
    {
        Assert.Contains("garrorex list FILE", Helpers.Cli("help").Output);
        Assert.Equal("1.0.0", Helpers.Cli("--version").Output.Trim());
        var check = Helpers.Cli("--check").Output;
        // The slash after the padding shows that ffmpeg is reported with an absolute path.
        Assert.Contains("ffmpeg:      /", check);
        Assert.Contains("image formats: PNG JPG", check);
        // No arguments hands over to the windowed app, which this program prints the usage for.
        Assert.Null(Helpers.Cli().Code);
        // With no environment passed, the program prints the usage and exits 0.
        var (code, usage) = Helpers.Program(Helpers.Folder(), null);
        Assert.Equal(0, code);
        Assert.Contains("garrorex convert FORMAT FILE", usage);
    }

    [Fact]
    public void UnknownConversionAndMissingFileAreRefused()
    {
        var photo = Helpers.Picture(Helpers.Folder());
        // 64 is the sysexits usage-error code, given when the file argument is missing.
        Assert.Equal(64, Helpers.Cli("convert", "png").Code);
        var (code, output) = Helpers.Cli("convert", "xyz", photo);
        Assert.Equal(1, code);
        Assert.Contains("Can't convert to xyz. Options: PNG", output);
        Assert.Contains("No such file", Helpers.Cli("run", "Flip", photo + ".gone").Output);
        // The lower-case "crop…" still matches the editor entry, which is refused because it needs
        // the app.
        Assert.Contains("opens an editor", Helpers.Cli("run", "crop…", photo).Output);
    }
}
