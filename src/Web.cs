namespace GarroRex;

/// <summary>Reads a web address the user typed.</summary>
public static class WebLink
{
    /// <summary>Only http and https addresses count; anything else is null.</summary>
    public static Uri? Parse(string text)
        => Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri : null;
}

/// <summary>What an address holds, as Inspect found it.</summary>
public sealed record WebInfo(Uri Link, string Site, bool HasVideo, bool Direct);

/// <summary>Downloads a page's video, audio or photo, or a file as it is.</summary>
public static class WebDownload
{
    public static Task<WebInfo> Inspect(Uri link, Action<string> log) => throw new NotImplementedException();
    public static Task<List<string>> Download(WebInfo info, DownloadMode mode, int? maxHeight, Action<double, string> progress) => throw new NotImplementedException();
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
