using System.Globalization;

namespace GarroRex;

/// <summary>
/// Audio work through ffmpeg: re-encoding, normalisation, mono/stereo and bleeping.
/// </summary>
public static class AudioTools
{
    /// <summary>Container outputs audio can keep when no format is chosen. Anything else means AAC.</summary>
    static readonly HashSet<string> NativeOutputs = ["m4a", "wav", "aiff", "flac", "mp3"];

    /// <summary>
    /// Keeps the source container when ffmpeg can write it. "aif" becomes "aiff", and anything
    /// else, such as "ogg", falls back to "m4a".
    /// </summary>
    static string KeptExtension(string path)
    {
        string ext = FileKinds.Ext(path);
        return NativeOutputs.Contains(ext) ? ext : ext == "aif" ? "aiff" : "m4a";
    }

    /// <summary>Re-encodes audio into another container.</summary>
    public static string Convert(string path, string ext) => Convert(path, ext, null, null);

    /// <summary>Re-encodes audio into another container, with an optional bit rate and output suffix.</summary>
    public static string Convert(string path, string ext, int? bitRate, string suffix)
    {
        if (FileKinds.Of(path) == FileKind.Video && FFmpeg.IsAvailable && !FFmpeg.HasAudio(path))
            throw new OrbitException("This video has no sound");
        return FFmpeg.Run(path, Output.For(path, ext, suffix), FFmpeg.AudioArguments(ext, bitRate ?? Prefs.Current.BitRateFor(ext)));
    }

    /// <summary>Changes the volume so the peak sits at -1 dB.</summary>
    public static string Normalize(string path)
    {
        // This is a decode-only pass: volumedetect prints its figures to stderr, and the null
        // muxer writes no file.
        var detect = Shell.Capture(FFmpeg.Path ?? throw new OrbitException("This needs ffmpeg"), ["-hide_banner", "-nostdin", "-i", path, "-vn", "-af", "volumedetect", "-f", "null", "-"]);
        if (detect.StdErr.FirstMatch(@"max_volume: (-?[\d.]+) dB") is not { } value)
            throw new OrbitException("Couldn't read the audio");
        double peak = double.Parse(value, CultureInfo.InvariantCulture);
        // At -90 dB or below the boost would be 89 dB or more, so the audio counts as silent.
        if (peak <= -90)
            throw new OrbitException("This audio is silent");
        // A peak of -6.5 dB gives +5.5 dB, and a peak of 0 dB gives -1 dB, so loud audio is turned
        // down too.
        double boost = -1.0 - peak;
        string ext = KeptExtension(path);
        return FFmpeg.Run(path, Output.For(path, ext, "normalized"), ["-af", "volume=" + FFmpeg.Num(boost) + "dB", .. FFmpeg.AudioArguments(ext, ext == "m4a" ? 256000 : null)]);
    }

    /// <summary>Downmixes to mono or upmixes to stereo.</summary>
    public static string SetChannels(string path, int channels)
    {
        if (FFmpeg.AudioChannels(path) == channels)
            throw new OrbitException(channels == 1 ? "Already mono" : "Already stereo");
        string ext = KeptExtension(path);
        return FFmpeg.Run(path, Output.For(path, ext, channels == 1 ? "mono" : "stereo"), ["-ac", channels.ToString(), .. FFmpeg.AudioArguments(ext)]);
    }

    /// <summary>Mutes a range and lays a 1 kHz tone over it.</summary>
    public static string Bleep(string path, TimeRange range)
    {
        if (range.End <= range.Start)
            throw new OrbitException("Select a part to bleep");
        string ext = KeptExtension(path);
        string s = FFmpeg.Num(range.Start), e = FFmpeg.Num(range.End), d = FFmpeg.Num(range.End - range.Start);
        // adelay takes milliseconds, so a start of 2.345 s gives 2345; all=1 delays every channel.
        int delay = (int)Math.Round(range.Start * 1000);
        // The source is muted from s to e, and a tone of length d at 0.3 volume starts at s. amix
        // with normalize=0 adds the two without scaling them down, and duration=first keeps the
        // source length.
        string graph = $"[0:a]volume=0:enable='between(t,{s},{e})'[m];" +
                       $"sine=frequency=1000:duration={d},volume=0.3,adelay={delay}:all=1[b];" +
                       "[m][b]amix=inputs=2:duration=first:normalize=0[out]";
        List<string> arguments = ["-filter_complex", graph, "-map", "[out]"];
        arguments.AddRange(FFmpeg.AudioArguments(ext));
        return FFmpeg.Run(path, Output.For(path, ext, "bleeped"), arguments);
    }
}
