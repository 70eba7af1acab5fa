/*
 * Checks the rules under the jobs as direct calls, without running the program. It covers output
 * naming and staged saving, file kinds and natural sort, and compress targets. It also covers
 * delimited text, the fallback to a format that can be written, window layout geometry, the
 * history file, and per-format quality and bit rate preferences. Most checks are worked examples
 * whose expected values can be traced from their inputs.
 */
namespace GarroRex.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void OutputNamesNeverOverwrite()
    {
        var dir = Helpers.Folder();
        var source = Path.Combine(dir, "photo.jpg");
        File.WriteAllText(source, "");
        // The suffix joins the source stem with a hyphen, and the name is free, so it is used as
        // is.
        Assert.Equal(Path.Combine(dir, "photo-small.png"), Output.For(source, "png", "small"));
        File.WriteAllText(Path.Combine(dir, "photo.png"), "");
        // A folder called "photo 2.png" also takes the name, so numbering moves on to 3.
        Directory.CreateDirectory(Path.Combine(dir, "photo 2.png"));
        Assert.Equal(Path.Combine(dir, "photo 3.png"), Output.For(source, "png"));

        // A name claimed between staging and commit is picked again, keeping .tar.gz whole.
        File.WriteAllText(Path.Combine(dir, "a.tar.gz"), "old");
        // Save gives the writer a staged path and commits it afterwards. a.tar.gz already exists,
        // so the number goes before the whole .tar.gz.
        var made = Output.Save(Path.Combine(dir, "a.tar.gz"), staged => File.WriteAllText(staged, "new"));
        Assert.Equal(Path.Combine(dir, "a 2.tar.gz"), made);
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "a.tar.gz")));

        // A failed writer leaves nothing behind.
        Assert.Throws<OrbitException>(() => Output.Save(Path.Combine(dir, "b.txt"), _ => { }));
        // A writer's own exception passes through unchanged, even after it wrote part of the file.
        Assert.Throws<InvalidOperationException>(() => Output.Save(Path.Combine(dir, "c.txt"), staged =>
        { File.WriteAllText(staged, "half"); throw new InvalidOperationException(); }));
        // Neither failure leaves a staged .garrorex- file or the target behind.
        Assert.Empty(Directory.GetFiles(dir, ".garrorex-*"));
        Assert.False(File.Exists(Path.Combine(dir, "c.txt")));
    }

    [Fact]
    public void FileKindsAndNaturalSort()
    {
        // Extensions match in any case, and .tgz counts as an archive.
        Assert.Equal(FileKind.Image, FileKinds.Of("/x/A.JPEG"));
        Assert.Equal(FileKind.Epub, FileKinds.Of("/x/book.epub"));
        Assert.Equal(FileKind.Archive, FileKinds.Of("/x/a.tgz"));
        Assert.Equal(FileKind.Other, FileKinds.Of("/x/README"));
        // A folder, like a file with no extension, is Other.
        Assert.Equal(FileKind.Other, FileKinds.Of(Helpers.Folder()));
        // A group of files has a kind only when every file shares it; video with audio is Other.
        Assert.Equal(FileKind.Video, FileKinds.Of(["/a.mp4", "/b.mkv"]));
        Assert.Equal(FileKind.Other, FileKinds.Of(["/a.mp4", "/b.mp3"]));
        // Digit runs compare as numbers and letters ignore case, so 2 comes before 10, then 11.
        Assert.Equal(["/f/frame2.png", "/f/Frame10.png", "/f/frame11.png"],
            FileKinds.NaturalSort(["/f/frame11.png", "/f/Frame10.png", "/f/frame2.png"]));
    }

    [Fact]
    public void CompressTargetsAndSizes()
    {
        // Percent keeps that fraction of the source: 0.25 of 4000 bytes is 1000, which the label
        // calls 75% smaller. Bytes ignores the source size.
        Assert.Equal(1000, new CompressTarget.Percent(0.25).BytesFrom(4000));
        Assert.Equal(500, new CompressTarget.Bytes(500).BytesFrom(4000));
        Assert.Equal("75% smaller", new CompressTarget.Percent(0.25).Label);
        // Sizes use decimal units: 1,500,000 bytes is 1.5 MB, and 999 stays in bytes.
        Assert.Equal("under 1.5 MB", new CompressTarget.Bytes(1_500_000).Label);
        Assert.Equal("999 bytes", 999L.FileSize());
    }

    [Fact]
    public void DelimitedReadsAndWritesQuotes()
    {
        // The leading byte-order mark is dropped and CRLF ends rows. Doubled quotes become one
        // quote, a quoted newline stays in its field, and a trailing comma gives an empty last
        // field.
        var table = Delimited.Parse("\uFEFFname,note\r\n\"Lee, Ann\",\"said \"\"hi\"\"\"\r\nBo,\"two\nlines\"\r\nCy,", ',');
        Assert.Equal([["name", "note"], ["Lee, Ann", "said \"hi\""], ["Bo", "two\nlines"], ["Cy", ""]], table);
        // Writing ends every row with \n and quotes only the fields holding the delimiter, a quote
        // or a newline.
        Assert.Equal("name,note\n\"Lee, Ann\",\"said \"\"hi\"\"\"\nBo,\"two\nlines\"\nCy,\n", Delimited.Write(table, ','));
        // With a tab as delimiter, the comma is plain text.
        Assert.Equal([["a", "b,c"]], Delimited.Parse("a\tb,c\n", '\t'));
    }

    [Fact]
    public void SameFormatFallsBackToPng()
    {
        Assert.Equal(ImageFormats.Jpg, ImageFormats.Same("/x/a.JPEG"));
        Assert.Equal(ImageFormats.Tiff, ImageFormats.Same("/x/a.tif"));
        // Formats that can't be written back, such as pdf and psd, fall back to PNG.
        Assert.Equal(ImageFormats.Png, ImageFormats.Same("/x/a.pdf"));
        Assert.Equal(ImageFormats.Png, ImageFormats.Same("/x/a.psd"));
        // HEIC stays HEIC only where this ImageMagick writes it.
        Assert.Equal(ImageFormats.All.Contains(ImageFormats.Heic) ? ImageFormats.Heic : ImageFormats.Png, ImageFormats.Same("/x/a.heic"));
    }

    [Fact]
    public void WindowLayoutGeometry()
    {
        var screen = new ScreenRect(0, 0, 1920, 1080);
        // One gap from each screen edge, and one between the two halves.
        Assert.Equal(new ScreenRect(20, 20, 930, 1040), WindowLayout.LeftHalf.Rect(screen, 20));
        Assert.Equal(new ScreenRect(970, 20, 930, 1040), WindowLayout.RightHalf.Rect(screen, 20));
        // Thirds run along the long side, so a portrait screen stacks them.
        Assert.Equal(new ScreenRect(0, 640, 1080, 1280), WindowLayout.LastTwoThirds.Rect(new ScreenRect(0, 0, 1080, 1920)));
        Assert.Equal(new ScreenRect(0, 0, 1920, 1080), WindowLayout.Maximize.Rect(screen));
        // Center has no rectangle of its own.
        Assert.Null(WindowLayout.Center.Rect(screen));

        // Near a corner a point gives the corner layout, and along the left edge the left half. On
        // the top edge it gives Maximize, and in the middle of the screen nothing.
        Assert.Equal(WindowLayout.TopLeft, WindowLayouts.EdgeLayout(screen, 2, 10, null));
        Assert.Equal(WindowLayout.LeftHalf, WindowLayouts.EdgeLayout(screen, 2, 500, null));
        Assert.Equal(WindowLayout.Maximize, WindowLayouts.EdgeLayout(screen, 900, 1, null));
        // On the bottom edge while at LastThird, the next layout is LastTwoThirds.
        Assert.Equal(WindowLayout.LastTwoThirds, WindowLayouts.EdgeLayout(screen, 960, 1079, WindowLayout.LastThird));
        Assert.Null(WindowLayouts.EdgeLayout(screen, 900, 500, null));

        // (3,3) is too small a move with 10 as the last argument. (100,0) and (100,17) both fall
        // in slice 0, and (0,-100) falls in slice 2.
        Assert.Null(WindowLayouts.WheelSlice(3, 3, 10));
        Assert.Equal(0, WindowLayouts.WheelSlice(100, 0, 10));
        Assert.Equal(2, WindowLayouts.WheelSlice(0, -100, 10));
        Assert.Equal(0, WindowLayouts.WheelSlice(100, 17, 10));

        // Cycle lists the layouts stepped through from LeftHalf; Maximize has only itself.
        Assert.Equal([WindowLayout.LeftHalf, WindowLayout.FirstTwoThirds, WindowLayout.FirstThird], WindowLayout.LeftHalf.Cycle());
        Assert.Equal([WindowLayout.Maximize], WindowLayout.Maximize.Cycle());
        // Names match in any case and accept _ for -, while CliName writes lowercase with hyphens.
        Assert.Equal(WindowLayout.FirstTwoThirds, WindowLayouts.FromCliName("first-two_Thirds"));
        Assert.Equal("first-two-thirds", WindowLayout.FirstTwoThirds.CliName());
        Assert.Null(WindowLayouts.FromCliName("sideways"));
    }

    [Fact]
    public void HistorySearchesAndTrims()
    {
        var file = Path.Combine(Helpers.Folder(), "library.json");
        var history = new History(file);
        history.Record("Convert to PNG", ["/in/holiday.jpg"], ActionResult.Saved(["/out/holiday.png"]));
        history.Record("Mute", ["/in/talk.mp4"], ActionResult.Saved(["/out/talk-muted.mp4"]));
        history.Record("Copy", ["/in/x"], new ActionResult("Copied x"));
        history.Record("Relative", ["/in/x"], ActionResult.Saved(["x.png"]));
        // Only jobs that saved absolute output paths are kept, so the Copy with no outputs and the
        // relative x.png are left out.
        Assert.Equal(2, history.Entries.Count);
        // An empty search matches everything, newest first.
        Assert.Equal("Mute", history.Search("").First().Action);
        // Every term must match, in any case, across the action and the paths.
        Assert.Equal("Convert to PNG", Assert.Single(history.Search("HOLIDAY png")).Action);
        Assert.Empty(history.Search("holiday mp4"));

        // Recording Limit more entries pushes the older ones out and drops the holiday job.
        for (var i = 0; i < History.Limit; i++) history.Record("Flip", ["/in/a.jpg"], ActionResult.Saved([$"/out/{i}.jpg"]));
        Assert.Equal(History.Limit, history.Entries.Count);
        Assert.Empty(history.Search("holiday"));
        // A new History on the same file reads back the last recorded output first. That output is
        // /out/999.jpg, so Limit is 1000.
        Assert.Equal("/out/999.jpg", new History(file).Entries[0].Outputs[0]);
    }

    [Fact]
    public void PrefsQualityAndBitRate()
    {
        var prefs = new Prefs();
        // Defaults are 0.90 for jpeg and png and 0.85 for avif.
        Assert.Equal(0.90, prefs.QualityFor("jpeg"));
        Assert.Equal(0.85, prefs.QualityFor("avif"));
        Assert.Equal(0.90, prefs.QualityFor("png"));
        prefs.ImageQuality["heic"] = 0.5;
        prefs.ImageQuality["webp"] = 0;
        // A heic setting also covers heif, and a zero setting falls back to the default.
        Assert.Equal(0.5, prefs.QualityFor("heif"));
        Assert.Equal(0.90, prefs.QualityFor("webp"));

        // MP3 has no default bit rate.
        Assert.Null(prefs.BitRateFor("mp3"));
        prefs.AudioBitRate["ogg"] = 96;
        prefs.AudioBitRate["mp3"] = -1;
        // The ogg setting covers oga, and kilobits times 1000 gives 96,000. A negative setting
        // gives no bit rate.
        Assert.Equal(96_000, prefs.BitRateFor("oga"));
        Assert.Null(prefs.BitRateFor("mp3"));
    }
}
