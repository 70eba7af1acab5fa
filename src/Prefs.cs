using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarroRex;

public enum OrbitMode { Actions, Convert, Tools }
public enum ModeKey { Ctrl, Alt, Shift, Super }
public enum OutputLocation { NextToOriginal, Downloads, Desktop }

public enum VideoSize { Original, P1080, P720, P480 }
public enum VideoQuality { High, Balanced, Small }

public enum HotkeyChoice { CtrlAltSpace, CtrlShiftSpace, SuperSpace, Off }

public enum RepeatBehavior { CycleSizes, NextDisplay, Nothing }

/// <summary>Words for showing settings to the person holding the mouse. Stored values never change; only the words printed.</summary>
public static class PrefNames
{
	public static string Title(this OrbitMode mode) => mode.ToString();

	public static string Label(this ModeKey key) => key switch
	{
		ModeKey.Ctrl => "Ctrl",
		ModeKey.Alt => "Alt",
		ModeKey.Shift => "Shift",
		_ => OperatingSystem.IsWindows() ? "Win" : "Super"
	};

	public static string Label(this OutputLocation location) => location switch
	{
		OutputLocation.NextToOriginal => "Next to the original",
		OutputLocation.Downloads => "Downloads",
		_ => "Desktop"
	};

	public static string Label(this HotkeyChoice choice) => choice switch
	{
		HotkeyChoice.CtrlAltSpace => "Ctrl + Alt + Space",
		HotkeyChoice.CtrlShiftSpace => "Ctrl + Shift + Space",
		HotkeyChoice.SuperSpace => $"{(OperatingSystem.IsWindows() ? "Win" : "Super")} + Space",
		_ => "Off"
	};

	public static int? Height(this VideoSize size) => size switch
	{
		VideoSize.P1080 => 1080,
		VideoSize.P720 => 720,
		VideoSize.P480 => 480,
		_ => null
	};

	public static string Label(this VideoSize size) => size.Height() is { } h ? $"{h}p" : "Original size";

	/// <summary>x264 CRF: lower looks better and costs bigger files.</summary>
	public static int Crf(this VideoQuality quality) => quality switch
	{
		VideoQuality.Balanced => 23,
		VideoQuality.Small => 27,
		_ => 20
	};

	public static string Label(this VideoQuality quality) => quality switch
	{
		VideoQuality.Balanced => "Balanced",
		VideoQuality.Small => "Smaller files",
		_ => "High"
	};

	public static string Label(this RepeatBehavior behavior) => behavior switch
	{
		RepeatBehavior.CycleSizes => "Cycles sizes (½ → ⅔ → ⅓)",
		RepeatBehavior.NextDisplay => "Moves to the next display",
		_ => "Does nothing"
	};
}

/// <summary>
/// Everything the menu remembers between launches. One JSON file, read once, written on change.
/// </summary>
public sealed class Prefs
{
	/// <summary>Image formats the converter writes lossily — their value is a 0–1 quality fraction.</summary>
	public static readonly (string Format, double Quality)[] LossyImages = { ("jpg", 0.90), ("heic", 0.90), ("webp", 0.90), ("avif", 0.85) };

	/// <summary>Audio formats written lossily.</summary>
	public static readonly string[] LossyAudio = { "mp3", "m4a", "ogg", "opus", "wma" };

	/// <summary>Browsers whose logged-in cookies the downloader can borrow.</summary>
	public static readonly (string Name, string Label)[] CookieBrowsers =
	{
		("", "Don't use"),
		("chrome", "Chrome"), ("edge", "Edge"), ("firefox", "Firefox"),
		("brave", "Brave"), ("vivaldi", "Vivaldi"), ("opera", "Opera"), ("chromium", "Chromium")
	};

	private static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
		Converters = { new JsonStringEnumConverter() }
	};

	private static readonly object Gate = new();
	private static Prefs? current;

	public ModeKey ToolsKey { get; set; } = ModeKey.Alt;
	public ModeKey ConvertKey { get; set; } = ModeKey.Shift;
	public ModeKey ActionsKey { get; set; } = ModeKey.Ctrl;
	/// <summary>
	/// On by default everywhere except Windows, like WindowSnapping below.
	/// </summary>
	public bool HoldToOpen { get; set; } = !OperatingSystem.IsWindows();
	public bool DragFromAnyApp { get; set; }
	public OutputLocation OutputLocation { get; set; }
	public HotkeyChoice Hotkey { get; set; }
	public bool StartAtLogin { get; set; } = true;
	public bool RevealResults { get; set; }
	/// <summary>
	/// Defaults to a single language code; the text is kept as given.
	/// </summary>
	public string OcrLanguages { get; set; } = "eng";
	public bool SolidInterface { get; set; }
	public bool Enabled { get; set; } = true;
	public bool Sounds { get; set; } = true;
	public bool DebugLog { get; set; }

	// Paste and download shortcuts that work in any app
	public bool PasteShortcut { get; set; } = true;
	public string PasteCombo { get; set; } = "Ctrl+Alt+V";
	public bool DownloadShortcut { get; set; } = true;
	public string DownloadCombo { get; set; } = OperatingSystem.IsLinux() ? "Ctrl+Alt+Shift+D" : "Ctrl+Shift+D";
	/// <summary>
	/// The empty name matches the "Don't use" entry in CookieBrowsers.
	/// </summary>
	public string CookieBrowser { get; set; } = "";

	/// <summary>Quality per lossy image format, as a 0–1 fraction. Keys are file extensions: jpg, heic, webp, avif.</summary>
	public Dictionary<string, double> ImageQuality { get; set; } = new();

	/// <summary>Bitrate in kilobits per second, per audio format with a bitrate to choose. Keys are extensions: mp3, m4a, ogg, wma.</summary>
	public Dictionary<string, int> AudioBitRate { get; set; } = new();

	// Window management.
	public bool WindowShortcuts { get; set; } = true;
	public bool WindowSnapping { get; set; } = !OperatingSystem.IsWindows();
	public bool WindowWheel { get; set; } = true;
	public List<string> IgnoredApps { get; set; } = new();

	/// <summary>Action name → combo text, e.g. left-half: "Ctrl+Alt+Left".</summary>
	public Dictionary<string, string> WindowShortcutOverrides { get; set; } = new();

	public VideoSize VideoSize { get; set; } = VideoSize.Original;
	public VideoQuality VideoQuality { get; set; } = VideoQuality.High;
	public bool WindowManagement { get; set; }
	/// <summary>Gap in pixels between windows and screen edges when tiling and cascading; persisted so it survives restarts.</summary>
	public double WindowGap { get; set; }
	public RepeatBehavior RepeatBehavior { get; set; } = RepeatBehavior.CycleSizes;
	/// <summary>Last version the user has already been told about.</summary>
	public string? NotifiedVersion { get; set; }
	/// <summary>Whether the one-time setup window has been shown.</summary>
	public bool WindowsIntroSeen { get; set; }

	/// <summary>The settings folder: GARROREX_CONFIG_DIR when set, otherwise the user's usual config folder.</summary>
	public static string ConfigDirectory
	{
		get
		{
			var redirected = Environment.GetEnvironmentVariable("GARROREX_CONFIG_DIR");
			if (!string.IsNullOrEmpty(redirected)) return redirected;

			if (OperatingSystem.IsWindows())
			{
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarroRex");
			}

			var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
			var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			var root = string.IsNullOrEmpty(xdg) ? Path.Combine(home, ".config") : xdg;
			return Path.Combine(root, "garrorex");
		}
	}

	private static string FilePath => Path.Combine(ConfigDirectory, "settings.json");

	public static Prefs Current
	{
		get
		{
			lock (Gate)
			{
				// Loads once; later reads return the same object until Reload clears it.
				return current ??= Load();
			}
		}
	}

	private static Prefs Load()
	{
		try
		{
			if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Prefs>(File.ReadAllText(FilePath), Json) ?? new Prefs();
		}
		catch { /* a broken settings file shouldn't cost anyone their keyboard */ }
		return new Prefs();
	}

	public static event Action? Changed;

	public static void Update(Action<Prefs> change)
	{
		lock (Gate)
		{
			current ??= Load();
			// The change runs under the lock on the shared instance, so callers must not call
			// Update or Current's setter path from inside it in another thread's wait.
			change(current);
			Directory.CreateDirectory(ConfigDirectory);
			// Unlike the licence file, a failed write here throws to the caller, after the
			// in-memory change has already been applied.
			File.WriteAllText(FilePath, JsonSerializer.Serialize(current, Json));
		}
		// Raised after the lock is released so listeners can read Current freely.
		Changed?.Invoke();
	}

	/// <summary>
	/// Forgets the cached settings so the next read goes back to disk.
	/// </summary>
	public static void Reload() { lock (Gate) current = null; }

	public double QualityFor(string ext)
	{
		// Folds the alternate spellings onto the keys LossyImages and ImageQuality use.
		ext = ext == "jpeg" ? "jpg" : ext == "heif" ? "heic" : ext;
		if (ImageQuality.TryGetValue(ext, out var q) && q > 0) return q;
		// A format not in LossyImages yields a default tuple with quality 0, which falls through
		// to 0.90, as does a stored zero or negative value.
		return LossyImages.FirstOrDefault(i => i.Format == ext).Quality is { } d && d > 0 ? d : 0.90;
	}

	public int? BitRateFor(string ext)
	{
		ext = ext == "oga" ? "ogg" : ext;
		// Stored in kilobits, returned in bits per second: 192 becomes 192000. Zero, negative or
		// missing means null, leaving the bitrate unset.
		return AudioBitRate.TryGetValue(ext, out var k) && k > 0 ? k * 1000 : null;
	}

	public ModeKey KeyFor(OrbitMode mode) => mode switch
	{
		OrbitMode.Tools => ToolsKey,
		OrbitMode.Convert => ConvertKey,
		_ => ActionsKey
	};
}
