/*
 * Runs the built program's download command against a local HttpListener that serves files from a
 * temporary folder. The folder holds a clip, a photo, pages that point at them, and an HLS stream.
 * Site is a class fixture, so the media is made with ffmpeg once for all DownloadTests and the
 * listener stops on Dispose. Each Download call gives the program a fresh home and config folder.
 * What it saved and how many history entries it wrote are then read from those folders alone.
 */
using System.Net;

namespace GarroRex.Tests;

/// <summary>A small web server of the tests' own on 127.0.0.1: a clip, a photo and a page whose video points at the clip.</summary>
public sealed class Site : IDisposable
{
    readonly HttpListener listener = new();
    public string Root { get; } = Helpers.Folder();
    public string Address { get; }

    public Site()
    {
        // Two seconds of a 640x480 test pattern with a sine tone, encoded as H.264 and AAC.
        // -shortest ends the file with the shorter input.
        Helpers.Media(Root, "clip.mp4", "-f", "lavfi", "-i", "testsrc=s=640x480:r=25:d=2", "-f", "lavfi", "-i", "sine=d=2",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest");
        Helpers.Picture(Root, "photo.jpg");
        File.WriteAllText(Path.Combine(Root, "page.html"),
            "<!DOCTYPE html><html><head><title>Holiday</title></head><body><video controls src=\"clip.mp4\"></video></body></html>");
        // The og:image names photo.jpg while the img points at gone.jpg, which the server answers
        // with 404. The &amp; in the title must come back as "&" in the saved file's name.
        File.WriteAllText(Path.Combine(Root, "photopage.html"), "<html><head><title>Beach &amp; Sun</title>"
            + "<meta property=\"og:image\" content=\"photo.jpg\"></head><body><img src=\"gone.jpg\"></body></html>");
        File.WriteAllText(Path.Combine(Root, "plain.html"), "<html><head><title>Plain</title></head><body>Text</body></html>");
        // An HLS stream whose one format says it is 640x480.
        Helpers.Media(Root, "stream.m3u8", "-f", "lavfi", "-i", "testsrc=s=640x480:r=25:d=2", "-f", "lavfi", "-i", "sine=d=2",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", "-f", "hls", "-hls_playlist_type", "vod", "-master_pl_name", "master.m3u8");
        File.WriteAllText(Path.Combine(Root, "hls.html"), "<html><body><video src=\"master.m3u8\"></video></body></html>");
        // Next(20000) gives 0 to 19999, so the port lies between 20000 and 39999.
        var port = 20000 + Random.Shared.Next(20000);
        Address = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Address);
        listener.Start();
        // Serve loops in the background, unawaited, until the listener stops.
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose stops the listener, and the catch ends the loop.
            try { context = await listener.GetContextAsync(); } catch { return; }
            // The request path is mapped into Root with its leading slash removed.
            var path = Path.Combine(Root, context.Request.Url!.AbsolutePath.TrimStart('/'));
            if (File.Exists(path))
            {
                // Any other extension is sent as text/html.
                context.Response.ContentType = Path.GetExtension(path) switch { ".mp4" => "video/mp4", ".jpg" => "image/jpeg", _ => "text/html" };
                var bytes = await File.ReadAllBytesAsync(path);
                context.Response.ContentLength64 = bytes.Length;
                // Write errors, such as a client that closes early, are ignored, and the response
                // is still closed.
                try { await context.Response.OutputStream.WriteAsync(bytes); } catch { }
            }
            else context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Stop();
}

public class DownloadTests(Site site) : IClassFixture<Site>
{
    /// <summary>The built program with a config and a home folder of its own; the files it printed.</summary>
    static (int Code, string Output, string[] Files, int History) Download(params string[] args)
    {
        var home = Helpers.Folder();
        var config = Helpers.Folder();
        // HOME points at the fresh folder, so saved files land in its Downloads folder.
        var (code, output) = Helpers.Program(config, new Dictionary<string, string> { ["HOME"] = home }, ["download", .. args]);
        var downloads = Path.Combine(home, "Downloads");
        var library = Path.Combine(config, "library.json");
        // An empty array means nothing was saved. History is the length of library.json's
        // top-level array, or 0 when that file is absent.
        return (code, output, Directory.Exists(downloads) ? Directory.GetFiles(downloads) : [],
            File.Exists(library) ? System.Text.Json.JsonDocument.Parse(File.ReadAllText(library)).RootElement.GetArrayLength() : 0);
    }

    [Fact]
    public void APageGivesItsVideo()
    {
        var (code, output, files, history) = Download(site.Address + "page.html");
        Assert.Equal(0, code);
        var video = Assert.Single(files);
        Assert.Contains(video, output);
        Assert.EndsWith(".mp4", video);
        // Probe prints one codec per line, so the newline becomes a comma.
        Assert.Equal("h264,aac", Helpers.Probe(video, "stream=codec_name").Replace("\n", ","));
        Assert.Equal(1, history);
    }

    [Fact]
    public void APageGivesItsSoundAsMp3()
    {
        var (code, _, files, _) = Download(site.Address + "page.html", "audio");
        Assert.Equal(0, code);
        Assert.Equal("mp3", Helpers.Probe(Assert.Single(files), "stream=codec_name"));
    }

    [Fact]
    public void AMaximumHeightGivesASmallerVideo()
    {
        var (_, _, files, _) = Download(site.Address + "page.html", "video", "240");
        // A 640x480 source capped at 240 lines becomes 320x240, keeping 4:3.
        Assert.Equal("320\n240", Helpers.Probe(Assert.Single(files), "stream=width,height", "v:0"));
        // Every format of the stream is taller than asked: the best is taken and scaled.
        var (code, output, stream, _) = Download(site.Address + "hls.html", "video", "240");
        Assert.True(code == 0, output);
        Assert.Equal("320\n240", Helpers.Probe(Assert.Single(stream), "stream=width,height", "v:0"));
        Assert.Equal("aac", Helpers.Probe(stream[0], "stream=codec_name", "a:0"));
    }

    [Fact]
    public void APageWithoutVideoGivesItsPictureOrItself()
    {
        var (code, _, photo, history) = Download(site.Address + "photopage.html");
        Assert.Equal(0, code);
        // The photo is named from the page's decoded title plus the image's own extension.
        Assert.EndsWith("Beach & Sun.jpg", Assert.Single(photo));
        Assert.Equal(File.ReadAllBytes(Path.Combine(site.Root, "photo.jpg")), File.ReadAllBytes(photo[0]));
        Assert.Equal(1, history);
        // "original" saves the page itself, byte for byte, instead of its picture.
        var (_, _, page, _) = Download(site.Address + "photopage.html", "original");
        Assert.Equal(File.ReadAllBytes(Path.Combine(site.Root, "photopage.html")), File.ReadAllBytes(Assert.Single(page)));
        var (none, message, files, _) = Download(site.Address + "plain.html");
        // A page with neither video nor picture exits with 1 and saves nothing.
        Assert.Equal(1, none);
        Assert.Contains("No picture found at this address", message);
        Assert.Empty(files);
    }

    [Fact]
    public void OriginalAndPhotoKeepTheBytes()
    {
        var (_, _, clip, _) = Download(site.Address + "clip.mp4", "original");
        Assert.Equal(File.ReadAllBytes(Path.Combine(site.Root, "clip.mp4")), File.ReadAllBytes(Assert.Single(clip)));
        var (code, _, photo, history) = Download(site.Address + "photo.jpg");
        Assert.Equal(0, code);
        Assert.EndsWith("photo.jpg", Assert.Single(photo));
        Assert.Equal(File.ReadAllBytes(Path.Combine(site.Root, "photo.jpg")), File.ReadAllBytes(photo[0]));
        Assert.Equal(1, history);
    }

    [Fact]
    public void BadAddressesAndMissingFilesAreRefused()
    {
        var (code, output, _, _) = Download("ftp://example.org/file");
        // A non-http address exits with 64 and prints the usage line.
        Assert.Equal(64, code);
        Assert.Contains("garrorex download URL", output);
        var (missing, message, files, history) = Download(site.Address + "gone.mp4");
        Assert.Equal(1, missing);
        Assert.Contains("answered 404", message);
        Assert.Empty(files);
        // A failed download adds no history entry.
        Assert.Equal(0, history);
        // An address without a scheme, or with the file scheme, gives null. Surrounding spaces are
        // trimmed.
        Assert.Null(WebLink.Parse("example.org/page"));
        Assert.Null(WebLink.Parse("file:///etc/passwd"));
        Assert.Equal("https://example.org/a?b=1", WebLink.Parse("  https://example.org/a?b=1 ")!.AbsoluteUri);
    }

    [Fact]
    public async Task InspectTellsFilesFromPages()
    {
        // The callback is a no-op. A page is not Direct, and its video is found by
        // HTML5MediaEmbed. A direct file reports its host as Site, and a photo reports its
        // extension without a dot.
        var page = await WebDownload.Inspect(new Uri(site.Address + "page.html"), _ => { });
        Assert.Equal((false, true), (page.Direct, page.HasVideo));
        Assert.Equal("HTML5MediaEmbed", page.Site);
        var clip = await WebDownload.Inspect(new Uri(site.Address + "clip.mp4"), _ => { });
        Assert.Equal((true, true, "127.0.0.1"), (clip.Direct, clip.HasVideo, clip.Site));
        var photo = await WebDownload.Inspect(new Uri(site.Address + "photo.jpg"), _ => { });
        Assert.Equal((true, false, "jpg"), (photo.Direct, photo.HasVideo, photo.Extension));
    }
}
