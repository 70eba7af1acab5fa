using System.Globalization;
using System.Text.RegularExpressions;

namespace GarroRex;

/// <summary>The one door into ffmpeg. Everything that turns audio or video into more of the same goes through here:
/// a few well-weighed arguments in, a file out, no user interface anywhere near it.</summary>
public static class FFmpeg
{
	static string? cached;
	static string? checkedPath;
	static bool runs;

	public static string? Path
	{
		get
		{
			// The cached path is reused only while the file still exists; once it is gone the
			// search runs again.
			if (cached is not null && File.Exists(cached)) return cached;
			var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			var settings = Environment.GetEnvironmentVariable("GARROREX_FFMPEG");
			// The environment variable wins only when it names an existing file; otherwise the
			// fixed list is searched.
			return cached = settings is { Length: > 0 } && File.Exists(settings) ? settings
				: Shell.Find("ffmpeg",
					WebTools.DownloadedFFmpeg ?? "",
					System.IO.Path.Combine(localAppData, "Microsoft", "WinGet", "Links", "ffmpeg.exe"),
					@"C:\ffmpeg\bin\ffmpeg.exe",
					"/usr/bin/ffmpeg", "/usr/local/bin/ffmpeg", "/opt/homebrew/bin/ffmpeg", "/snap/bin/ffmpeg");
		}
	}
	public static bool IsAvailable => Path is not null;
	/// <summary>Whether the ffmpeg at <see cref="Path"/> actually executes. A program whose file is present but
	/// which the loader refuses to start is not "available" in a way anyone notices until one tool in seven hundred
	/// falls over — so availability has to be able to say no. Probed once per binary and cached; a probe that
	/// cannot even be started is a no.</summary>
	public static bool Runs
	{
		get
		{
			var path = Path;
			if (path is null) return false;
			// A changed Path makes checkedPath differ, so a new binary is probed again without any
			// reset.
			if (checkedPath == path) return runs;
			// The probe gets twenty seconds; a nonzero exit or a failure to start counts as not
			// running.
			try { runs = Shell.Capture(path, new[] { "-hide_banner", "-version" }, timeout: TimeSpan.FromSeconds(20)).ExitCode == 0; }
			catch (Exception e) { runs = false; DebugLog.Write("ffmpeg doesn't run: " + e.Message); }
			checkedPath = path;
			DebugLog.Write($"ffmpeg {path} runs={runs}");
			return runs;
		}
	}
	static string Require() => Path ?? throw new OrbitException(OperatingSystem.IsWindows()
		? "This needs ffmpeg. Get it in GarroRex Settings → Helpers (one click), or with: winget install ffmpeg"
		: "This needs ffmpeg — install it from your package manager (e.g. sudo apt install ffmpeg)");

	/// <summary><c>ffmpeg -i input &lt;args&gt; &lt;output&gt;</c>. <paramref name="preInput"/> goes before <c>-i</c>,
	/// for things like a blank audio source. Returns the file actually written.</summary>
	public static string Run(string input, string output, IEnumerable<string> arguments, IEnumerable<string>? preInput = null)
	{
		var ffmpeg = Require();
		return Output.Save(output, staged =>
		{
			// Quiet goes first, so -y overwrites the staged file and nothing waits on stdin.
			var args = new List<string>(Quiet); args.AddRange(preInput ?? Array.Empty<string>());
			args.Add("-i"); args.Add(input); args.AddRange(arguments); args.Add(staged);
			Shell.Run(ffmpeg, args);
		});
	}

	/// <summary>The arguments as given, then the output; no <c>-i</c> is added.</summary>
	public static string RunRaw(IEnumerable<string> arguments, string output)
	{
		var ffmpeg = Require();
		return Output.Save(output, staged =>
		{
			var args = new List<string>(Quiet); args.AddRange(arguments); args.Add(staged);
			Shell.Run(ffmpeg, args);
		});
	}

	/// <summary>Like <see cref="Run"/>, but writes straight to <paramref name="output"/> without staging.</summary>
	public static void RunTo(string input, string output, IEnumerable<string> arguments, IEnumerable<string>? preInput = null)
	{
		var args = new List<string>(Quiet); args.AddRange(preInput ?? Array.Empty<string>());
		args.Add("-i"); args.Add(input); args.AddRange(arguments); args.Add(output);
		Shell.Run(Require(), args);
	}

	// ---- recipes ----

	/// <summary>The arguments for turning video into <paramref name="ext"/> at a given quality. mp4, mkv and mov get
	/// H.264 from <see cref="VideoEncoder"/>; <paramref name="source"/> and <paramref name="maxHeight"/> size the
	/// bitrate for encoders that don't take a CRF. The audio is re-encoded to AAC for those containers.</summary>
	public static string[] VideoArguments(string ext, string source, int crf = 20, int? maxHeight = null) => ext switch
	{
		// `-b:v 0` is what turns VP9 into a constant-quality encoder.
		"webm" => new[] { "-c:v", "libvpx-vp9", "-crf", "33", "-b:v", "0", "-row-mt", "1", "-c:a", "libopus", "-b:a", "128k" },
		"avi" => new[] { "-c:v", "mpeg4", "-q:v", "3", "-c:a", "libmp3lame", "-q:a", "3" },
		"wmv" => new[] { "-c:v", "wmv2", "-q:v", "3", "-c:a", "wmav2", "-b:a", "192k" },
		"mkv" => [.. VideoEncoder.H264(crf, source, maxHeight), "-c:a", "aac", "-b:a", "192k"],
		"mov" => [.. VideoEncoder.H264(crf, source, maxHeight), "-c:a", "aac", "-b:a", "192k"],
		_ => [.. VideoEncoder.H264(crf, source, maxHeight), "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart"],
	};

	/// <summary>The arguments for turning audio into <paramref name="ext"/>. <paramref name="bitRate"/>, where the
	/// container has one, sets the bitrate; null leaves the encoder's own default quality.</summary>
	public static string[] AudioArguments(string ext, int? bitRate = null)
	{
		// Bits per second are turned into whole kilobits, truncated; e.g. 192000 gives "192k" and
		// 128500 gives "128k".
		var b = bitRate is { } bits ? $"{bits / 1000}k" : null;
		return ext switch
		{
			// A fixed bitrate when the number is known, otherwise variable quality.
			"mp3" => b is null ? new[] { "-vn", "-c:a", "libmp3lame", "-q:a", "2" }
							  : new[] { "-vn", "-c:a", "libmp3lame", "-b:a", b },
			// ffmpeg's native vorbis encoder is experimental. `-strict -2` is needed to allow it.
			"ogg" or "oga" => new[] { "-vn", "-c:a", "vorbis", "-strict", "-2", "-ac", "2", "-q:a", "5" },
			"opus" => new[] { "-vn", "-c:a", "libopus", "-b:a", b ?? "128k" },
			"wma" => new[] { "-vn", "-c:a", "wmav2", "-b:a", b ?? "192k" },
			"flac" => new[] { "-vn", "-c:a", "flac" },
			"wav" => new[] { "-vn", "-c:a", "pcm_s16le" },
			// aif/aiff take big-endian PCM; caf takes little-endian PCM.
			"aif" or "aiff" => new[] { "-vn", "-c:a", "pcm_s16be" },
			"caf" => new[] { "-vn", "-c:a", "pcm_s16le" },
			_ => new[] { "-vn", "-c:a", "aac", "-b:a", b ?? "192k" },
		};
	}

	/// <summary>Everything ffmpeg reports about a file, as text (for Properties). Empty when there is no ffmpeg
	/// or it could not be asked.</summary>
	public static string Info(string path)
	{
		if (Path is not { } ffmpeg) return "";
		try { return Shell.Capture(ffmpeg, new[] { "-hide_banner", "-i", path }, timeout: TimeSpan.FromSeconds(30)).StdErr; }
		catch { return ""; }
	}

	/// <summary>Length in seconds, or null when ffmpeg reports none.</summary>
	public static double? Duration(string path)
	{
		var time = Info(path).FirstMatch(@"Duration: (\d+:\d+:\d+(?:\.\d+)?)");
		if (time is null) return null;
		var parts = time.Split(':').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
		// "01:02:03.5" becomes 3600 + 120 + 3.5 = 3723.5 seconds.
		return parts[0] * 3600 + parts[1] * 60 + parts[2];
	}

	public static (int width, int height)? VideoSize(string path)
	{
		var info = Info(path);
		// The lazy match takes the first WxH after "Video:"; two to five digits per side stops
		// codec tags and other numbers from matching.
		var size = info.FirstMatch(@"Video:.*?(\d{2,5}x\d{2,5})");
		if (size is null) return null;
		var v = size.Split('x').Select(int.Parse).ToArray();
		// ffmpeg reports a phone's sideways film as its raw 1920x1080 plus the tag that says show it the other way
		// round; take that at its word or every portrait clip comes out landscape.
		var rotation = info.FirstMatch(@"rotation of (-?\d+(?:\.\d+)?) degrees") ?? info.FirstMatch(@"rotate\s*:\s*(-?\d+)");
		// Only quarter turns swap the sides: 90, -90 and 270 give 90 after abs and % 180, while
		// 180 keeps the size as it is.
		if (rotation is not null && Math.Abs((int)double.Parse(rotation, CultureInfo.InvariantCulture)) % 180 == 90)
			return (v[1], v[0]);
		return (v[0], v[1]);
	}

	public static bool HasAudio(string path) => Info(path).Contains("Audio:");

	/// <summary>Which video codec a file uses, ffmpeg's own name for it — `h264`, `hevc`, `vp9`, `av1`, `mpeg4` — or
	/// null when there is no video track or ffmpeg won't say.</summary>
	public static string? VideoCodec(string path)
		=> Info(path).FirstMatch(@"Video: (\w+)");

	/// <summary>How many audio channels, from <c>Audio: aac (LC), 48000 Hz, stereo, fltp</c>. Null when there is
	/// no audio to count.</summary>
	public static int? AudioChannels(string path)
	{
		// Only an Audio line counts.
		if (Info(path).Split('\n').FirstOrDefault(l => l.Contains("Audio:")) is not { } line) return null;
		// Word boundaries keep "mono" from matching inside longer words; named layouts are checked
		// before a "N channels" count.
		if (System.Text.RegularExpressions.Regex.IsMatch(line, @"\bmono\b")) return 1;
		if (System.Text.RegularExpressions.Regex.IsMatch(line, @"\bstereo\b")) return 2;
		return line.FirstMatch(@"(\d+) channels") is { } n ? int.Parse(n) : null;
	}

	// ---- metadata ----

	/// <summary>This path's tags, keys lower-cased. Empty rather than an error when there is nothing to ask,
	/// because a tag-less file is the common case, not a failure.</summary>
	public static Dictionary<string, string> Tags(string path)
	{
		var result = new Dictionary<string, string>();
		if (Path is not { } ffmpeg) return result;
		// ffmetadata escapes '=', ';', '#', a backslash and a line break with a backslash, so an entry
		// ends only at a line break behind an even run of backslashes, and its value is unescaped.
		foreach (var line in Regex.Split(Shell.Capture(ffmpeg, ["-hide_banner", "-i", path, "-f", "ffmetadata", "-"],
			timeout: TimeSpan.FromSeconds(30)).StdOut, @"(?<=(?<!\\)(?:\\\\)*)\n"))
		{
			// Lines starting with ';' are ffmetadata comments, such as the header, and are not
			// tags.
			if (line.StartsWith(';')) continue;
			var eq = line.IndexOf('=');
			// eq > 0 skips lines with no key; a key that appears twice keeps its last value.
			if (eq > 0) result[line[..eq].ToLowerInvariant()] = Regex.Replace(line[(eq + 1)..].TrimEnd('\r'), @"\\(.)", "$1", RegexOptions.Singleline);
		}
		return result;
	}

	/// <summary>One file, every clip back to back. Every input is normalised to one pixel format and one frame rate
	/// and — where an input has none — handed a silent stereo track, because concat will not join formats that
	/// differ and will not join a file with audio to one without any.</summary>
	public static string Concat(IReadOnlyList<string> paths, string output)
	{
		// The first clip sets the frame size for the whole join; with no size reported it falls
		// back to 1280x720.
		var (w, h) = VideoSize(paths[0]) ?? (1280, 720);
		// Odd dimensions are rounded down to even, because yuv420p halves chroma in both
		// directions; e.g. 1081x721 becomes 1080x720.
		w = w / 2 * 2; h = h / 2 * 2;
		var inputs = new List<string>(); var silent = new List<string>(); var filters = new List<string>(); var streams = "";
		// Silent sources are appended after the real inputs, so their input indexes start at
		// paths.Count and count up once per clip without audio.
		var next = paths.Count;
		for (var i = 0; i < paths.Count; i++)
		{
			inputs.AddRange(["-i", paths[i]]);
			filters.Add($"[{i}:v]scale={w}:{h}:force_original_aspect_ratio=decrease,pad={w}:{h}:(ow-iw)/2:(oh-ih)/2,setsar=1,fps=30,format=yuv420p[v{i}]");
			if (HasAudio(paths[i]))
				filters.Add($"[{i}:a]aresample=48000,aformat=channel_layouts=stereo[a{i}]");
			else
			{
				// A silent track lasts as long as its clip, or one second when ffmpeg reports no
				// duration.
				var seconds = (Duration(paths[i]) ?? 1).ToString(CultureInfo.InvariantCulture);
				silent.AddRange(["-f", "lavfi", "-t", seconds, "-i", "anullsrc=r=48000:cl=stereo"]);
				filters.Add($"[{next}:a]anull[a{i}]");
				next++;
			}
			streams += $"[v{i}][a{i}]";
		}
		inputs.AddRange(silent);
		// Every clip contributes exactly one [v] and one [a] pad in order, which is what concat's
		// n, v=1 and a=1 require.
		filters.Add($"{streams}concat=n={paths.Count}:v=1:a=1[v][a]");
		var args = new List<string>(inputs) { "-filter_complex", string.Join(";", filters), "-map", "[v]", "-map", "[a]" };
		// The bitrate is sized from the first clip at 30 fps, matching the fps filter above rather
		// than the source's own rate.
		args.AddRange(VideoEncoder.H264(20, paths[0], fps: 30));
		args.AddRange(["-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart"]);
		return RunRaw(args, output);
	}

	/// <summary>The frame rate of the video stream, or 30 when ffmpeg reports none.</summary>
	public static double FrameRate(string path)
	{
		var match = TextExtensions.FirstMatch(Info(path), @"Video:.*?(\d+(?:\.\d+)?) fps");
		// A missing, unparsable or zero rate falls back to 30, which keeps bitrate sums away from
		// zero.
		return match is not null && double.TryParse(match, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0 ? d : 30;
	}

	/// <summary>A number as ffmpeg reads it: invariant culture, at most three decimals.</summary>
	public static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

	/// <summary>ffmpeg's own chatter off — this is stderr that gets captured, not a terminal that wants a progress line.</summary>
	static readonly string[] Quiet = { "-hide_banner", "-loglevel", "error", "-nostdin", "-y" };
}

/// <summary>Which H.264 encoder a command should name — decided at runtime, because what a given ffmpeg offers and
/// what a given <i>install</i> of ffmpeg is <i>built to run</i> turned out to be two different lists.</summary>
public static class VideoEncoder
{
	static HashSet<string>? available;

	/// <summary>Forget everything the last probe learned. The binary can change under the same path, so a run
	/// after one has to probe again rather than trust an answer about a binary that is gone.</summary>
	public static void Reset()
	{
		available = null; hevc = null; h264 = null; hevcChecked = false;
		// Usable is cleared under the same lock Works holds, so a probe in progress cannot write
		// into the list just cleared.
		lock (Usable) Usable.Clear();
	}

	static readonly Dictionary<string, bool> Usable = new();

	/// <summary>Every encoder the binary <i>reports</i>. Empty when there is no ffmpeg at all.</summary>
	public static HashSet<string> Available
	{
		get
		{
			if (available is not null) return available;
			var set = new HashSet<string>();
			if (FFmpeg.Path is { } ffmpeg)
			{
				// Lines look like " V..... mpeg4      MPEG-4 part 2" — the name is the second token.
				foreach (var line in Shell.Capture(ffmpeg, new[] { "-hide_banner", "-encoders" }, timeout: TimeSpan.FromSeconds(20)).StdOut.Split('\n'))
				{
					var cols = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
					// A six-character flag column marks an encoder line, which skips the header
					// and legend lines in the same output.
					if (cols.Length >= 2 && cols[0].Length == 6) set.Add(cols[1]);
				}
			}
			return available = set;
		}
	}

	/// <summary>Can this encoder actually run <i>here</i>? Listed is not the same as usable, so the proof is to run
	/// it: one short encode of a grey test clip. The answer is cached per encoder.</summary>
	static bool Works(string encoder)
	{
		lock (Usable)
		{
			// Failures are cached too, so an unusable encoder is test-run only once until Reset.
			if (Usable.TryGetValue(encoder, out var known)) return known;
			var works = false;
			if (FFmpeg.Path is { } ffmpeg && Available.Contains(encoder))
				try
				{
					// A 0.2 second 256x256 grey clip sent to the null muxer tests the encoder
					// without writing a file.
					var proof = new[] { "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "color=c=gray:s=256x256:d=0.2", "-c:v", encoder, "-pix_fmt", "yuv420p", "-f", "null", "-" };
					works = Shell.Capture(ffmpeg, proof, timeout: TimeSpan.FromSeconds(20)).ExitCode is 0;
				}
				catch (OrbitException) { }
			DebugLog.Write("encoder " + encoder + ": " + (works ? "works" : "unusable"));
			return Usable[encoder] = works;
		}
	}

	/// <summary>The first working name wins; an override in the environment wins over that and is taken as given,
	/// untested.</summary>
	static string? Pick(string overrideVariable, params string[] names)
	{
		var wanted = Environment.GetEnvironmentVariable(overrideVariable);
		if (wanted is { Length: > 0 }) return wanted;
		// Candidates are tried in order and stop at the first that works, so later encoders are
		// never test-run once an earlier one passes.
		return names.FirstOrDefault(Works);
	}

	/// <summary>The HEVC encoder to use, best first: libx265, then the platform and hardware encoders. Null when
	/// none works.</summary>
	public static string? HevcName
	{
		get
		{
			// The flag records that the search ran, because null is a valid answer meaning no HEVC
			// encoder and cannot mark "not yet checked".
			if (!hevcChecked) { hevc = Pick("GARROREX_HEVC", "libx265", "hevc_mf", "hevc_nvenc", "hevc_qsv", "hevc_amf", "hevc_videotoolbox"); hevcChecked = true; }
			return hevc;
		}
	}
	static string? hevc;
	static bool hevcChecked;

	/// <summary>The one name <c>-c:v</c> takes for every H.264 write, best first: libx264, Media Foundation, the
	/// hardware encoders, libopenh264, VideoToolbox.</summary>
	public static string H264Name => h264 ??= Pick("GARROREX_H264",
		"libx264", "h264_mf", "h264_nvenc", "h264_qsv", "h264_amf", "libopenh264", "h264_videotoolbox")
		?? throw new OrbitException("This ffmpeg has no working H.264 encoder");
	static string? h264;

	/// <summary>Whether this encoder reads <c>-crf</c>. libx264/libx265 do; the others get a bitrate instead (see
	/// <see cref="Kbps"/>).</summary>
	static bool TakesCrf(string encoder) => encoder is "libx264" or "libx265";

	/// <summary>Bits per pixel per frame to spend for a given CRF, for encoders that need a bitrate.</summary>
	static double BitsPerPixel(int crf) => crf <= 18 ? 0.14 : crf <= 20 ? 0.11 : crf <= 22 ? 0.09 : crf <= 26 ? 0.06 : 0.045;

	/// <summary>The target bitrate in kb/s for an H.264 write, from the <i>source</i>'s size and frame rate and a
	/// CRF; never below 300k.</summary>
	static string Kbps(int crf, string source, int? maxHeight, double? fps)
	{
		var (w, h) = FFmpeg.VideoSize(source) ?? (1280, 720);
		// Width is scaled along with height, keeping the aspect; e.g. 1920x1080 with a cap of 720
		// gives 1280x720.
		if (maxHeight is { } cap && h > cap) { w = w * cap / h; h = cap; }
		var rate = fps ?? FFmpeg.FrameRate(source);
		// For example 1920x1080 at 30 fps and CRF 20 gives 1920*1080*30*0.11/1000 = 6842k.
		return $"{Math.Max(300, (int)(w * h * rate * BitsPerPixel(crf) / 1000))}k";
	}

	public static string[] H264(int crf, string source, int? maxHeight = null, double? fps = null)
	{
		var name = H264Name;
		if (!TakesCrf(name))
			return ["-c:v", name, "-b:v", Kbps(crf, source, maxHeight, fps), "-pix_fmt", "yuv420p"];
		return ["-c:v", name, "-preset", "medium", "-crf", crf.ToString(), "-pix_fmt", "yuv420p"];
	}

	/// <summary>H.264 at a <i>fixed</i> bitrate, with a max rate of 6/5 and a buffer of twice it.
	/// <c>-preset medium</c> where the encoder takes one.</summary>
	public static string[] H264Bitrate(int kbps)
	{
		var name = H264Name;
		var preset = TakesCrf(name) ? new[] { "-preset", "medium" } : Array.Empty<string>();
		// For example 5000k gives -maxrate 6000k and -bufsize 10000k.
		return ["-c:v", name, ..preset, "-b:v", $"{kbps}k", "-maxrate", $"{kbps * 6 / 5}k", "-bufsize", $"{kbps * 2}k", "-pix_fmt", "yuv420p"];
	}

	/// <summary>HEVC arguments, or null when no HEVC encoder works. libx265 takes the CRF; the others get a bitrate.</summary>
	public static string[]? Hevc(int crf, string source, bool tenBit = false)
	{
		var name = HevcName;
		if (name is null) return null;
		if (name == "libx265") return ["-c:v", name, "-preset", "medium", "-crf", crf.ToString(), "-pix_fmt", tenBit ? "yuv420p10le" : "yuv420p", "-x265-params", "log-level=error"];
		// For example an H.264 budget of 6842k gives 4105k for HEVC, and no less than 250k after
		// the Max below.
		var kbps = int.Parse(Kbps(crf, source, null, null).TrimEnd('k')) * 6 / 10; // 6/10 of the H.264 budget
		return ["-c:v", name, "-b:v", $"{Math.Max(250, kbps)}k", "-pix_fmt", "yuv420p"];
	}
}
