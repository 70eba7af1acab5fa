/*
 * Checks subtitle conversion and parsing, archive extraction and conversion, and the Actions menu.
 * bsdtar, run through Helpers.Tool, builds and lists archives apart from the program. Host actions
 * show in the CLI output as lines such as "CLIPBOARD: path", which the asserts match.
 */
namespace GarroRex.Tests;

/// <summary>Subtitles, archives and the file actions.</summary>
public class FileTests
{
    /// <summary>
    /// The second cue's &lt;i&gt; tag tests that transcripts drop markup.
    /// </summary>
    const string Srt = "1\n00:00:01,000 --> 00:00:02,500\nHello there\n\n2\n00:00:03,000 --> 00:00:04,000\nSecond <i>line</i>\n";
    /// <summary>
    /// The second cue has minutes-only times and an align setting.
    /// </summary>
    const string Vtt = "WEBVTT\n\n00:00:01.000 --> 00:00:02.500\nHello there\n\n00:03.000 --> 00:04.000 align:start\nSecond line\n";

    static string Write(string dir, string name, string text)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void SubtitlesConvertBothWays()
    {
        var dir = Helpers.Folder();
        var srt = Write(dir, "talk.srt", Srt);
        var vtt = Write(dir, "film.vtt", Vtt);
        // SRT to VTT adds the header, drops the cue numbers, turns the commas into dots and keeps
        // the <i> tag.
        Assert.Equal("WEBVTT\n\n00:00:01.000 --> 00:00:02.500\nHello there\n\n00:00:03.000 --> 00:00:04.000\nSecond <i>line</i>\n",
            File.ReadAllText(Helpers.RunOne("Convert", "Convert to VTT", srt)));
        // VTT to SRT numbers the cues, expands 00:03.000 to 00:00:03,000 and drops the align
        // setting.
        Assert.Equal("1\n00:00:01,000 --> 00:00:02,500\nHello there\n\n2\n00:00:03,000 --> 00:00:04,000\nSecond line\n",
            File.ReadAllText(Helpers.RunOne("Convert", "Convert to SRT", vtt)));
        // Both transcripts read "Second line", so the tag in the SRT is stripped.
        Assert.Equal("Hello there\nSecond line", File.ReadAllText(Helpers.RunOne("Convert", "Transcript (TXT)", srt)).Trim());
        Assert.Equal("Hello there\nSecond line", File.ReadAllText(Helpers.RunOne("Convert", "Transcript (TXT)", vtt)).Trim());
    }

    [Fact]
    public void SubtitleParseNormalisesTimesAndSkipsHeaders()
    {
        var dir = Helpers.Folder();
        // The file has a byte order mark, CRLF line ends, an identifier line, a cue setting and a
        // NOTE block with no timing. Exactly one cue comes out.
        var cues = SubtitleTools.Parse(Write(dir, "a.vtt", "\uFEFFWEBVTT\r\n\r\nintro\r\n00:05.000 --> 00:06.500 line:0\r\nOne\r\ntwo\r\n\r\nNOTE no timing\r\n"));
        var cue = Assert.Single(cues);
        Assert.Equal(("00:00:05.000", "00:00:06.500", "One\ntwo"), (cue.Start, cue.End, cue.Text));
        // A file with no cue at all throws instead of giving an empty list.
        Assert.Throws<OrbitException>(() => SubtitleTools.Parse(Write(dir, "b.srt", "no cues here\n")));
    }

    static string Tree(string dir)
    {
        var root = Path.Combine(dir, "tree");
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        File.WriteAllText(Path.Combine(root, "one.txt"), "one");
        File.WriteAllText(Path.Combine(root, "sub", "two.txt"), "two");
        return root;
    }

    static void HoldsTheTree(string folder)
    {
        // Relative paths are sorted, so the order files are listed in does not matter.
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).Order();
        Assert.Equal(["one.txt", Path.Combine("sub", "two.txt")], files);
        Assert.Equal("two", File.ReadAllText(Path.Combine(folder, "sub", "two.txt")));
    }

    [Fact]
    public void ArchivesOfEachKindAreExtracted()
    {
        var dir = Helpers.Folder();
        var tree = Tree(dir);
        // Both .tar.gz and .tgz are gzip-compressed tars, made with -z.
        var archives = new[] { ("a.zip", "--format=zip"), ("b.tar", "--format=ustar"), ("c.tar.gz", "-z"), ("d.tgz", "-z"), ("e.7z", "--format=7zip") };
        foreach (var (name, option) in archives)
        {
            // -C makes the entries relative to the tree, so the archive holds one.txt and sub/
            // with no "tree" prefix.
            Helpers.Tool("bsdtar", "-c", option, "-f", Path.Combine(dir, name), "-C", tree, "one.txt", "sub");
            HoldsTheTree(Helpers.RunOne("Convert", "Extract", Path.Combine(dir, name)));
        }
        // A lone gzipped file, not a tar: extracting it gives a folder holding that one file.
        var lone = Path.Combine(dir, "notes.txt.gz");
        using (var gz = new System.IO.Compression.GZipStream(File.Create(lone), System.IO.Compression.CompressionLevel.Optimal))
            gz.Write("just one file"u8);
        var extracted = Helpers.RunOne("Convert", "Extract", lone);
        Assert.Equal("just one file", File.ReadAllText(Assert.Single(Directory.GetFiles(extracted))));
    }

    [Fact]
    public void ArchivesConvertBetweenKinds()
    {
        var dir = Helpers.Folder();
        var zip = Path.Combine(dir, "a.zip");
        Helpers.Tool("bsdtar", "-c", "--format=zip", "-f", zip, "-C", Tree(dir), "one.txt", "sub");
        var tar = Helpers.RunOne("Convert", "Convert to TAR", zip);
        var gzip = Helpers.RunOne("Convert", "Convert to GZIP", zip);
        // GZIP output wraps a tar, hence a.tar.gz.
        Assert.EndsWith("a.tar.gz", gzip);
        var back = Helpers.RunOne("Convert", "Convert to ZIP", tar);
        // a.zip already exists, so the new zip is numbered " 2".
        Assert.EndsWith("a 2.zip", back);
        foreach (var archive in new[] { tar, gzip, back })
        {
            var listing = Helpers.Tool("bsdtar", "-tf", archive);
            Assert.Contains("sub/two.txt", listing);
            Assert.Contains("one.txt", listing);
        }
    }

    [Fact]
    public void FileActionsGoThroughTheHost()
    {
        var dir = Helpers.Folder();
        var file = Write(dir, "notes.txt", "hi");
        string Run(string title) => Helpers.Cli("--run", "Actions", title, file).Output;
        Assert.Contains("FLOAT: " + file, Run("Float"));
        Assert.Contains("CLIPBOARD: " + file, Run("Copy"));
        Assert.Contains("OK: Path copied", Run("Copy path"));
        // The terminal opens in the file's folder, not on the file.
        Assert.Contains("TERMINAL: " + dir, Run("Open in Terminal"));
        Assert.Contains("REVEAL: " + file, Run("Show in Files"));
        var zip = Helpers.RunOne("Actions", "Zip", file);
        Assert.Contains("notes.txt", Helpers.Tool("bsdtar", "-tf", zip));
        // A folder named as a shell's completion writes it is zipped beside itself.
        Write(Directory.CreateDirectory(Path.Combine(dir, "fold")).FullName, "a.txt", "hi");
        // A trailing slash, as a shell's completion writes it, still names the folder. The zip's
        // entries keep the "fold/" prefix.
        Assert.StartsWith("OK", Helpers.Cli("--run", "Actions", "Zip", Path.Combine(dir, "fold") + "/").Output);
        Assert.Contains("fold/a.txt", Helpers.Tool("bsdtar", "-tf", Path.Combine(dir, "fold.zip")));
    }

    [Fact]
    public void MoveToTakesThePickedFolder()
    {
        var dir = Helpers.Folder();
        var file = Write(dir, "notes.txt", "hi");
        var target = Directory.CreateDirectory(Path.Combine(dir, "kept")).FullName;
        Write(target, "notes.txt", "older");
        // With GARROREX_PICK_FOLDER unset, the move reports "canceled".
        Assert.Contains("canceled", Helpers.Cli("--run", "Actions", "Move to…", file).Output);
        Environment.SetEnvironmentVariable("GARROREX_PICK_FOLDER", target);
        try { Assert.Contains("OK: Moved to kept", Helpers.Cli("--run", "Actions", "Move to…", file).Output); }
        finally { Environment.SetEnvironmentVariable("GARROREX_PICK_FOLDER", null); }
        Assert.False(File.Exists(file));
        // The older notes.txt in the target is kept, and the moved file takes the free name "notes
        // 2.txt".
        Assert.Equal("hi", File.ReadAllText(Path.Combine(target, "notes 2.txt")));
    }
}
