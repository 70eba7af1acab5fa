/*
 * Model files are looked for first in a models folder beside the program and then in the per-user
 * models directory, and are downloaded into the latter only when missing and downloads are
 * allowed. Ensure yields a path, which Session turns into an ONNX Runtime session cached under
 * that path string. Downloads run one at a time and go to a ".part" file that is renamed only
 * after a size check, so Find never returns a partly written model.
 */
using Microsoft.ML.OnnxRuntime;

namespace GarroRex;

// The AI models: looked up next to the program or in the user's data folder,
// downloaded there on first use, and loaded once per path.
public static class Models
{
    /// <summary>
    /// ApproximateBytes is only a sanity bound: a download under half of it counts as incomplete.
    /// </summary>
    public sealed record Model(string FileName, string Url, long ApproximateBytes);

    public static readonly Model U2Net = new("u2net.onnx", "https://github.com/danielgatis/rembg/releases/download/v0.0.0/u2net.onnx", 176_000_000);
    public static readonly Model U2NetP = new("u2netp.onnx", "https://github.com/danielgatis/rembg/releases/download/v0.0.0/u2netp.onnx", 4_600_000);
    public static readonly Model Faces = new("version-RFB-320.onnx", "https://raw.githubusercontent.com/Linzaer/Ultra-Light-Fast-Generic-Face-Detector-1MB/master/models/onnx/version-RFB-320.onnx", 1_300_000);

    /// <summary>
    /// Downloads are on unless GARROREX_NO_DOWNLOAD is exactly "1".
    /// </summary>
    public static bool AllowDownload { get; set; } = Environment.GetEnvironmentVariable("GARROREX_NO_DOWNLOAD") != "1";

    /// <summary>
    /// A single slot, so at most one download runs at a time across all models.
    /// </summary>
    static readonly SemaphoreSlim DownloadGate = new(1, 1);
    static readonly Dictionary<string, InferenceSession> Sessions = new();

    // Where downloaded models live.
    public static string Directory
    {
        get
        {
            var overridden = Environment.GetEnvironmentVariable("GARROREX_MODELS");
            // An empty GARROREX_MODELS is treated as unset.
            if (!string.IsNullOrEmpty(overridden)) return overridden;

            string data;
            if (OperatingSystem.IsWindows())
                data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            else
            {
                var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                // An empty XDG_DATA_HOME is treated as unset, so on Linux with none set this
                // becomes ~/.local/share, giving ~/.local/share/garrorex/models below.
                data = xdg is { Length: > 0 } ? xdg : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            }
            return Path.Combine(data, OperatingSystem.IsWindows() ? "GarroRex" : "garrorex", "models");
        }
    }

    // The model's file if it is already present, else null.
    public static string? Find(Model model) =>
        new[]
        {
            Path.Combine(AppContext.BaseDirectory, "models", model.FileName),
            Path.Combine(Directory, model.FileName),
        }.FirstOrDefault(File.Exists);

    // The model's file, downloading it first if needed.
    public static string Ensure(Model model)
    {
        var found = Find(model);
        if (found != null) return found;
        // With downloads off, a missing model is an error rather than a fetch.
        if (!AllowDownload) throw new OrbitException("Missing model " + model.FileName);

        DownloadGate.Wait();
        try
        {
            // Another caller may have fetched it while we waited.
            var fetched = Find(model);
            // Checking again under the gate stops two waiting callers from fetching the same file
            // twice.
            if (fetched != null) return fetched;

            System.IO.Directory.CreateDirectory(Directory);
            var target = Path.Combine(Directory, model.FileName);
            // Find checks only the exact file name, so the unfinished download stays invisible
            // under this name until the move below.
            var part = target + ".part";

            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(20) })
            using (var response = client.GetAsync(model.Url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
            {
                if (!response.IsSuccessStatusCode)
                    throw new OrbitException($"Couldn't download {model.FileName} ({(int)response.StatusCode})");
                using var source = response.Content.ReadAsStream();
                using var file = File.Create(part);
                source.CopyTo(file);
            }

            // For U2Net, 176,000,000 / 2 means anything under 88,000,000 bytes is discarded.
            if (new FileInfo(part).Length < model.ApproximateBytes / 2)
            {
                File.Delete(part);
                throw new OrbitException("The download of " + model.FileName + " was incomplete");
            }
            // Overwriting lets a stale target be replaced.
            File.Move(part, target, true);
            return target;
        }
        catch (HttpRequestException)
        {
            // Only HTTP transport failures are reworded here; the OrbitExceptions thrown above
            // pass through unchanged.
            throw new OrbitException("Couldn't download the AI model — check your internet connection");
        }
        finally
        {
            DownloadGate.Release();
        }
    }

    // One inference session per model file, kept for reuse.
    public static InferenceSession Session(string path)
    {
        lock (Sessions)
        {
            // Building the session while holding the lock means concurrent callers wait for it
            // instead of loading the same file twice.
            if (!Sessions.TryGetValue(path, out var session))
                Sessions[path] = session = new InferenceSession(path, new SessionOptions { LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR });
            return session;
        }
    }
}
