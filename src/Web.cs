using System.Globalization;
using System.Net;
using System.Text.Json;

namespace GarroRex;

/// <summary>Reads a web address the user typed.</summary>
public static class WebLink
{
    /// <summary>Only http and https addresses count; anything else is null.</summary>
    public static Uri? Parse(string text)
        => Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri : null;
}

/// <summary>What an address holds, as Inspect found it: the site, whether there is video, whether
/// the server sends a plain file, and the names and picture Download needs.</summary>
public sealed record WebInfo(Uri Link, string Site, bool HasVideo, bool Direct, string Title, string? Picture, string? Extension);

/// <summary>Downloads a page's video, audio or photo through yt-dlp, or a file as the server sends it.</summary>
public static class WebDownload
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    static string YtDlp => Shell.Find("yt-dlp", "/usr/bin/yt-dlp", "/usr/local/bin/yt-dlp", "/opt/homebrew/bin/yt-dlp")
        ?? throw new OrbitException("This needs yt-dlp — install it from your package manager (e.g. sudo apt install yt-dlp)");

    /// <summary>The arguments every yt-dlp run shares: one item, the browser's cookies when Prefs names one.</summary>
    static List<string> Common()
    {
        List<string> args = ["--no-playlist", "--no-warnings"];
        if (Prefs.Current.CookieBrowser is { Length: > 0 } browser) args.AddRange(["--cookies-from-browser", browser]);
        return args;
    }

    public static async Task<WebInfo> Inspect(Uri link, Action<string> log)
    {
        log("Looking at " + link.Host + "…");
        using var response = await Send(link);
        var type = response.Content.Headers.ContentType?.MediaType ?? "";
        // A server that answers with anything but a page is sending the file itself.
        if (type is not ("text/html" or "application/xhtml+xml"))
        {
            var name = response.Content.Headers.ContentDisposition?.FileNameStar ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                ?? Uri.UnescapeDataString(Path.GetFileName(link.AbsolutePath));
            var extension = Path.GetExtension(name).TrimStart('.');
            if (extension.Length == 0) extension = type.Split('/').Last() switch { "jpeg" => "jpg", "quicktime" => "mov", var sub => sub };
            log($"A {type} file");
            return new WebInfo(link, link.Host, type.StartsWith("video/"), true, NameOf(Path.GetFileNameWithoutExtension(name), link),
                type.StartsWith("image/") ? link.AbsoluteUri : null, extension);
        }

        log("Asking yt-dlp what the page holds…");
        var ytDlp = YtDlp;
        string json;
        try { json = await Task.Run(() => Shell.Run(ytDlp, [.. Common(), "-J", link.AbsoluteUri], timeout: TimeSpan.FromMinutes(5))); }
        catch (OrbitException)
        {
            // Nothing for yt-dlp on this page: it is still a page, with its title and perhaps a picture,
            // the og:image first and then the first <img>.
            var html = await response.Content.ReadAsStringAsync();
            string? Find(string pattern) => html.FirstMatch("(?i)" + pattern) is { } found ? WebUtility.HtmlDecode(found).Trim() : null;
            var picture = Find(@"<meta[^>]+og:image[^>]*?content=[""']([^""']+)") ?? Find(@"<img[^>]+?src=[""']([^""']+)");
            log("No video on this page");
            return new WebInfo(link, link.Host, false, false, NameOf(Find(@"<title[^>]*>([^<]*)"), link), picture, null);
        }
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        string? Text(JsonElement element, string property) => element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var formats = root.TryGetProperty("formats", out var list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray().ToList() : [root];
        var hasVideo = formats.Any(f => Text(f, "vcodec") is { } codec ? codec != "none" : Text(f, "ext") is "mp4" or "webm" or "mov" or "mkv" or "m4v");
        var site = Text(root, "extractor_key") ?? Text(root, "extractor") ?? link.Host;
        log($"{site}: {Text(root, "title")}");
        return new WebInfo(link, site, hasVideo, false, NameOf(Text(root, "title"), link), Text(root, "thumbnail"), null);
    }

    public static async Task<List<string>> Download(WebInfo info, DownloadMode mode, int? maxHeight, Action<double, string> progress)
    {
        var folder = Prefs.Current.OutputLocation == OutputLocation.Desktop
            ? Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)).FullName
            : Output.Downloads;
        switch (mode)
        {
            case DownloadMode.Original:
                return [await Fetch(info.Link, folder, info.Title, info.Extension ?? "html", progress)];
            case DownloadMode.Photo:
                var picture = info.Picture is { } address ? new Uri(info.Link, address) : throw new OrbitException("No picture found at this address");
                var extension = Path.GetExtension(picture.AbsolutePath).TrimStart('.') is { Length: > 0 } known ? known : "jpg";
                return [await Fetch(picture, folder, info.Title, info.Direct ? info.Extension ?? extension : extension, progress)];
            default:
                return [await Task.Run(() => Fetch(info, mode, maxHeight, folder, progress))];
        }
    }

    /// <summary>Video or audio through yt-dlp, into a work folder first and then to its place.</summary>
    static string Fetch(WebInfo info, DownloadMode mode, int? maxHeight, string folder, Action<double, string> progress)
    {
        // Formats that don't say their height stay in the running; what is still too tall is scaled below.
        var height = maxHeight is { } h ? $"[height<=?{h}]" : "";
        List<string> args = [.. Common(), "--newline", "-o", "%(id)s.%(ext)s"];
        if (FFmpeg.Path is { } ffmpeg) args.AddRange(["--ffmpeg-location", ffmpeg]);
        // The best video with sound no taller than asked, else the best there is (scaled below), as MP4;
        // or the sound alone, as MP3.
        args.AddRange(mode == DownloadMode.Audio
            ? ["-f", "ba/b", "-x", "--audio-format", "mp3"]
            : ["-f", $"bv*{height}+ba/b{height}/bv*{height}/bv*+ba/b", "--merge-output-format", "mp4", "--remux-video", "mp4"]);
        args.Add(info.Link.AbsoluteUri);
        var ext = mode == DownloadMode.Audio ? "mp3" : "mp4";

        var work = Output.TemporaryDirectory();
        try
        {
            Shell.Run(YtDlp, args, work, TimeSpan.FromHours(6), line => progress(Percent(line), line.Trim()));
            var made = Directory.GetFiles(work, "*." + ext).FirstOrDefault()
                ?? throw new OrbitException(mode == DownloadMode.Audio ? "yt-dlp found no sound to save" : "yt-dlp found no video to save");
            if (mode == DownloadMode.Video && maxHeight is { } cap && FFmpeg.VideoSize(made) is { height: var tall } && tall > cap)
            {
                progress(-1, $"Scaling to {cap}p");
                var scaled = Path.Combine(work, "scaled.mp4");
                FFmpeg.RunTo(made, scaled, ["-vf", $"scale=-2:{cap}", .. VideoEncoder.H264(20, made, cap), "-c:a", "copy", "-movflags", "+faststart"]);
                made = scaled;
            }
            return Output.Save(Output.In(folder, info.Title, ext), staged => File.Move(made, staged));
        }
        finally { Output.Discard(work); }
    }

    /// <summary>A file as the server sends it, written through Output's staging.</summary>
    static async Task<string> Fetch(Uri address, string folder, string name, string ext, Action<double, string> progress)
    {
        using var response = await Send(address);
        var total = response.Content.Headers.ContentLength;
        return await Output.SaveAsync(Output.In(folder, name, ext), async staged =>
        {
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var file = File.Create(staged);
            var buffer = new byte[81920];
            long done = 0;
            for (int read; (read = await source.ReadAsync(buffer)) > 0; done += read)
            {
                await file.WriteAsync(buffer.AsMemory(0, read));
                var percent = total > 0 ? (done + read) * 100.0 / total.Value : -1;
                progress(percent, percent >= 0 ? $"{percent:0}% of {total!.Value.FileSize()}" : (done + read).FileSize());
            }
        });
    }

    static async Task<HttpResponseMessage> Send(Uri address)
    {
        HttpResponseMessage response;
        try { response = await Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead); }
        catch (HttpRequestException e) { throw new OrbitException("Couldn't reach " + address.Host + ": " + e.Message); }
        if (response.IsSuccessStatusCode) return response;
        response.Dispose();
        throw new OrbitException($"{address.Host} answered {(int)response.StatusCode} {response.ReasonPhrase}");
    }

    /// <summary>"[download]  42.3% of 10.00MiB …" gives 42.3; other lines, -1.</summary>
    static double Percent(string line)
        => line.FirstMatch(@"\[download\]\s+([\d.]+)%") is { } value ? double.Parse(value, CultureInfo.InvariantCulture) : -1;

    /// <summary>A title fit for a file name; the host when there is none.</summary>
    static string NameOf(string? title, Uri link)
    {
        var name = string.Concat((title ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '_' : c)).Trim().TrimStart('.');
        return name.Length == 0 ? link.Host : name.Length > 120 ? name[..120] : name;
    }
}

/// <summary>Helpers GarroRex keeps in its own data folder.</summary>
public static class WebTools
{
    /// <summary>The ffmpeg kept beside the models folder, in GarroRex's own data folder, when it is there.</summary>
    public static string? DownloadedFFmpeg
    {
        get
        {
            var path = Path.Combine(Path.GetDirectoryName(Models.Directory)!, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg");
            return File.Exists(path) ? path : null;
        }
    }
}
