/*
 * Runs the video and audio jobs end to end on short clips made once with ffmpeg's lavfi sources,
 * then probes the results for codecs, durations, frame sizes, channels, bit rates and tags. xUnit
 * builds one Clips through IClassFixture and shares it with every test, so all tests read the same
 * files in one folder. Jobs are reached three ways: Helpers.RunOne by menu group and label,
 * Helpers.Engine by engine name and arguments, and Helpers.Cli through the command line. Outputs
 * are found by name beside their sources, as stereo.mp3 and the metadata copies show.
 */
namespace GarroRex.Tests;

/// <summary>Short clips made once for the class: a picture with a tone, one with no sound, and tones.</summary>
public sealed class Clips
{
    public string Dir { get; } = Helpers.Folder();
    public string Clip { get; }
    public string Silent { get; }
    public string Wide { get; }
    public string Mono { get; }
    public string Stereo { get; }

    public Clips()
    {
        // A two-second 320x240 video with a 440 Hz tone. -shortest ends both streams together, and
        // the title tag is what the metadata tests later read and strip.
        Clip = Helpers.Media(Dir, "clip.mp4", "-f", "lavfi", "-i", "testsrc=s=320x240:r=25:d=2", "-f", "lavfi", "-i", "sine=f=440:d=2",
            "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", "-metadata", "title=Original title");
        // One second of video with no audio stream, for the paths that must add or do without
        // sound.
        Silent = Helpers.Media(Dir, "silent.mp4", "-f", "lavfi", "-i", "testsrc2=s=320x240:r=25:d=1", "-c:v", "libx264", "-pix_fmt", "yuv420p");
        // 1280x720 at CRF 12 gives a large high-bitrate file, so the shrinking and resizing jobs
        // have room to show their effect.
        Wide = Helpers.Media(Dir, "wide.mp4", "-f", "lavfi", "-i", "testsrc=s=1280x720:r=25:d=1", "-f", "lavfi", "-i", "sine=d=1",
            "-c:v", "libx264", "-crf", "12", "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest");
        Mono = Helpers.Media(Dir, "mono.wav", "-f", "lavfi", "-i", "sine=f=440:d=2");
        // Two tones merged into two channels and lowered 12 dB, so the peak sits well below full
        // scale before normalizing.
        Stereo = Helpers.Media(Dir, "stereo.wav", "-f", "lavfi", "-i", "sine=f=440:d=2", "-f", "lavfi", "-i", "sine=f=660:d=2",
            "-filter_complex", "amerge,volume=-12dB", "-ac", "2");
    }
}

public class MediaTests(Clips clips) : IClassFixture<Clips>
{
    /// <summary>
    /// Reads the container duration and parses it with the invariant culture, so the decimal point
    /// parses the same in any locale.
    /// </summary>
    static double Seconds(string file) => double.Parse(Helpers.Probe(file, "format=duration"), System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Joins codec names in stream order, so a file with video then audio reads "h264,aac".
    /// </summary>
    static string Codecs(string file) => Helpers.Probe(file, "stream=codec_name").Replace("\n", ",");
    /// <summary>
    /// Width and height of the first video stream, joined as "WxH".
    /// </summary>
    static string Size(string file) => Helpers.Probe(file, "stream=width,height", "v:0").Replace("\n", "x");

    [Fact]
    public void VideoConvertsToEachContainer()
    {
        // Each container badge maps to the video and audio codecs its output must carry.
        var expected = new Dictionary<string, string> { ["MOV"] = "h264,aac", ["M4V"] = "h264,aac", ["MKV"] = "h264,aac",
            ["WEBM"] = "vp9,opus", ["AVI"] = "mpeg4,mp3", ["WMV"] = "wmv2,wmav2" };
        foreach (var (badge, codecs) in expected)
        {
            var made = Helpers.RunOne("Convert", "Convert to " + badge, clips.Clip);
            // The output extension is the badge in lower case, for example MKV gives .mkv.
            Assert.EndsWith("." + badge.ToLowerInvariant(), made);
            Assert.Equal(codecs, Codecs(made));
            // Every container keeps the two-second length within a small tolerance.
            Assert.InRange(Seconds(made), 1.9, 2.2);
        }
        var gif = Helpers.RunOne("Convert", "Make a GIF", clips.Clip);
        Assert.Equal("gif", Codecs(gif));
        Assert.Equal("mp3", Codecs(Helpers.RunOne("Convert", "Audio as MP3", clips.Clip)));
        // A GIF has no audio, so converting it back to MP4 gives a lone h264 stream at the clip's
        // 320x240.
        var back = Helpers.RunOne("Convert", "Convert to MP4", gif);
        Assert.Equal("h264", Codecs(back));
        Assert.Equal("320x240", Size(back));
    }

    [Fact]
    public void VideoToolsShrinkMuteRotateAndStrip()
    {
        var smaller = Helpers.RunOne("Tools", "Smaller, same quality", clips.Wide);
        // StartsWith lets further streams follow the hevc video stream.
        Assert.StartsWith("hevc", Codecs(smaller));
        Assert.True(Output.Size(smaller) < Output.Size(clips.Wide));
        // A lone h264 stream shows the audio stream is gone.
        Assert.Equal("h264", Codecs(Helpers.RunOne("Tools", "Mute", clips.Clip)));
        // 1280 x 480 / 720 is 853.3, and the nearest even width is 854. The 720p and 1080p targets
        // leave a 720p source at 1280x720, so nothing is enlarged.
        Assert.Equal("854x480", Size(Helpers.RunOne("Tools", "Compress to 480p", clips.Wide)));
        Assert.Equal("1280x720", Size(Helpers.RunOne("Tools", "Compress to 720p", clips.Wide)));
        Assert.Equal("1280x720", Size(Helpers.RunOne("Tools", "Compress to 1080p", clips.Wide)));
        // Turning 320x240 a quarter turn swaps the sides to 240x320.
        Assert.Equal("240x320", Size(Helpers.RunOne("Tools", "Rotate right", clips.Clip)));
        var sound = Helpers.RunOne("Tools", "Extract audio", clips.Clip);
        Assert.EndsWith(".m4a", sound);
        Assert.Equal("aac", Codecs(sound));
        // The source's title is confirmed first, so its absence in the stripped copy shows the
        // removal worked.
        Assert.Equal("Original title", FFmpeg.Tags(clips.Clip)["title"]);
        Assert.False(FFmpeg.Tags(Helpers.RunOne("Tools", "Remove metadata", clips.Clip)).ContainsKey("title"));
        var messaging = Helpers.RunOne("Tools", "Messaging (16 MB)", clips.Wide);
        // The cap is 16,000,000 bytes, counted in decimal megabytes.
        Assert.True(Output.Size(messaging) <= 16_000_000);
        Assert.Equal("h264,aac", Codecs(messaging));
    }

    [Fact]
    public void JoinKeepsEveryClipAndGivesTheSilentOneSound()
    {
        // Clips join in name order, so the silent copy comes first and silent.mp4 in the middle.
        var first = Helpers.Media(clips.Dir, "a-silent.mp4", "-i", clips.Silent, "-c", "copy");
        // A one-second silent clip and a two-second clip join to about three seconds, and the
        // result still carries aac, so the silent part was given sound.
        var joined = Assert.Single(Helpers.Engine("join", first, clips.Clip));
        Assert.InRange(Seconds(joined), 2.9, 3.3);
        Assert.Equal("h264,aac", Codecs(joined));
        // 1 + 1 + 2 + 1 seconds gives about 5.
        var four = Helpers.RunOne("Tools", "Join 4 videos", clips.Wide, clips.Silent, clips.Clip, first);
        Assert.InRange(Seconds(four), 4.9, 5.3);
        // The audio stream also runs about five seconds, so sound covers the silent clips too and
        // not just the clips that had it.
        Assert.InRange(double.Parse(Helpers.Probe(four, "stream=duration", "a:0"), System.Globalization.CultureInfo.InvariantCulture), 4.9, 5.3);
    }

    [Fact]
    public void VideoEditorsTrimSplitFrameCropSpeedAndRedact()
    {
        // With 1.5 as its argument, trim leaves about one second of the two.
        Assert.InRange(Seconds(Assert.Single(Helpers.Engine("trim", clips.Clip, "1.5"))), 0.9, 1.1);
        var parts = Helpers.Engine("split", clips.Clip, "1");
        Assert.Equal(2, parts.Count);
        // The two parts split at one second add back up to about the original two seconds.
        Assert.InRange(parts.Sum(Seconds), 1.9, 2.3);
        var frame = Assert.Single(Helpers.Engine("frame", clips.Clip, "1"));
        Assert.Equal("png", Codecs(frame));
        Assert.Equal("320x240", Size(frame));
        Assert.Equal("320x200", Size(Assert.Single(Helpers.Engine("vcrop", clips.Wide))));
        // Speed 2 halves two seconds to one, and 0.25 stretches it to eight.
        Assert.InRange(Seconds(Assert.Single(Helpers.Engine("speed", clips.Clip, "2"))), 0.9, 1.2);
        var slow = Assert.Single(Helpers.Engine("speed", clips.Clip, "0.25"));
        Assert.InRange(Seconds(slow), 7.8, 8.3);
        // The audio stream stretches to eight seconds as well.
        Assert.InRange(double.Parse(Helpers.Probe(slow, "stream=duration", "a:0"), System.Globalization.CultureInfo.InvariantCulture), 7.8, 8.3);
        // A clip with no audio is still slowed: 0.5 turns one second into two.
        Assert.InRange(Seconds(Assert.Single(Helpers.Engine("speed", clips.Silent, "0.5"))), 1.8, 2.2);
        Assert.True(Output.Size(Assert.Single(Helpers.Engine("compress%", clips.Wide, "0.5"))) <= Output.Size(clips.Wide) / 2);
        // compressMB 0.1 means 100,000 bytes, so a megabyte here is 1,000,000 bytes.
        Assert.True(Output.Size(Assert.Single(Helpers.Engine("compressMB", clips.Wide, "0.1"))) <= 100_000);
        // A redaction box from the frame's corner blacks out the corner pixels too.
        var redacted = MediaTools.Redact(clips.Silent, new Annotations(null, [new RedactRegion(0, 0, 0.25, 0.25, RedactStyle.Blackout)]), 320, 240).Result;
        // Crops the top-left 2x2 pixels of the first frame into raw 8-bit gray, giving four luma
        // bytes, and each must be near black.
        var corner = Helpers.Media(clips.Dir, "corner.gray", "-i", redacted, "-frames:v", "1", "-vf", "crop=2:2:0:0", "-f", "rawvideo", "-pix_fmt", "gray");
        Assert.All(File.ReadAllBytes(corner), luma => Assert.InRange(luma, 0, 40));
    }

    [Fact]
    public void AudioConvertsToEachFormat()
    {
        // Each audio badge maps to the codec its output must carry. AIFF is big-endian 16-bit PCM.
        var expected = new Dictionary<string, string> { ["MP3"] = "mp3", ["M4A"] = "aac", ["FLAC"] = "flac", ["OGG"] = "vorbis",
            ["OPUS"] = "opus", ["AIFF"] = "pcm_s16be", ["WMA"] = "wmav2" };
        foreach (var (badge, codec) in expected)
        {
            var made = Helpers.RunOne("Convert", "Convert to " + badge, clips.Stereo);
            Assert.Equal(codec, Codecs(made));
            Assert.InRange(Seconds(made), 1.9, 2.2);
        }
        // stereo.mp3 was written beside stereo.wav by an MP3 conversion of Stereo, in this test or
        // the metadata test. Names never overwrite, so this file stays whichever test ran first.
        var mp3 = Path.Combine(clips.Dir, "stereo.mp3");
        // Converting back to WAV gives little-endian 16-bit PCM.
        Assert.Equal("pcm_s16le", Codecs(Helpers.RunOne("Convert", "Convert to WAV", mp3)));
    }

    [Fact]
    public void AudioToolsChangeChannelsRateAndLoudness()
    {
        Assert.Equal("1", Helpers.Probe(Helpers.RunOne("Tools", "Make mono", clips.Stereo), "stream=channels"));
        Assert.Equal("2", Helpers.Probe(Helpers.RunOne("Tools", "Make stereo", clips.Mono), "stream=channels"));
        // ffprobe reports bit rate in bits per second, so 128 kbps reads 128000.
        Assert.Equal("128000", Helpers.Probe(Helpers.RunOne("Tools", "Compress (128 kbps)", clips.Stereo), "stream=bit_rate"));
        Assert.Equal("64000", Helpers.Probe(Helpers.RunOne("Tools", "Compress (64 kbps)", clips.Stereo), "stream=bit_rate"));
        // Runs ffmpeg's volumedetect into a null output and reads the max_volume figure, in dB,
        // from stderr.
        static double Peak(string file) => double.Parse(Shell.Capture("ffmpeg", ["-i", file, "-af", "volumedetect", "-f", "null", "-"]).StdErr
            .FirstMatch(@"max_volume: (-?[\d.]+) dB")!, System.Globalization.CultureInfo.InvariantCulture);
        // Normalizing brings the -12 dB source up to a peak near -1 dB, within 0.6 dB either way.
        Assert.InRange(Peak(Helpers.RunOne("Tools", "Normalize volume", clips.Stereo)), -1.6, -0.4);
        var bleeped = Assert.Single(Helpers.Engine("bleep", clips.Stereo));
        Assert.InRange(Seconds(bleeped), 1.9, 2.1);
        // The bleeped file keeps the length but its bytes differ from the source.
        Assert.NotEqual(File.ReadAllBytes(clips.Stereo), File.ReadAllBytes(bleeped));
        Assert.InRange(Seconds(Assert.Single(Helpers.Engine("trim", clips.Stereo, "1.5"))), 0.9, 1.1);
    }

    [Fact]
    public void VisualizerDrawsTheWaveOverTheCard()
    {
        // Audio with no picture still gives a 1280x720 h264 video that keeps its aac sound.
        var plain = Helpers.RunOne("Tools", "Audio visualizer", clips.Stereo);
        Assert.Equal("h264,aac", Codecs(plain));
        Assert.Equal("1280x720", Size(plain));
        var cover = Helpers.Picture(clips.Dir, "cover.jpg", "300x300");
        // Puts the cover into song.mp3 as an mjpeg stream marked attached_pic, so the file carries
        // artwork.
        var song = Helpers.Media(clips.Dir, "song.mp3", "-i", clips.Stereo, "-i", cover, "-map", "0", "-map", "1", "-c:a", "libmp3lame", "-c:v", "mjpeg", "-disposition:v", "attached_pic");
        var withArt = Helpers.RunOne("Tools", "Audio visualizer", song);
        Assert.InRange(Seconds(withArt), 1.9, 2.2);
        // The artwork stands at the card's left, where the plain card has only its background.
        var plainFrame = Assert.Single(Helpers.Engine("frame", plain, "1"));
        var artFrame = Assert.Single(Helpers.Engine("frame", withArt, "1"));
        using var a = new ImageMagick.MagickImage(plainFrame);
        using var b = new ImageMagick.MagickImage(artFrame);
        // The frames at one second differ by an RMS above 0.05 on ImageMagick's scale.
        Assert.True(a.Compare(b, ImageMagick.ErrorMetric.RootMeanSquared) > 0.05);
    }

    [Fact]
    public void MetadataOfVideoAndAudio()
    {
        // Runs once for a video and once for an MP3 made from the stereo tone.
        foreach (var file in new[] { clips.Clip, Helpers.RunOne("Convert", "Convert to MP3", clips.Stereo) })
        {
            // Only the first = splits key from value, so the title keeps its later =, the ;, the #
            // and the trailing backslash.
            var (_, output) = Helpers.Cli("--meta", file, "title=New = Title; #1 \\", "artist=Ann Lee");
            Assert.Contains("Title: New = Title; #1 \\", output);
            // A two-second file shows its duration as 0:00:02.
            Assert.Contains("Duration: 0:00:02", output);
            // The CLI's output ends with "-> name". The text after the last arrow is the new
            // file's name, found in the source's folder.
            var copy = Path.Combine(Path.GetDirectoryName(file)!, output.Trim().Split("-> ")[^1]);
            // Metadata is written to a new file, never onto the source.
            Assert.NotEqual(file, copy);
            // Another field edited keeps the title as typed.
            var again = Helpers.Cli("--meta", copy, "artist=Bo").Output;
            var tags = FFmpeg.Tags(Path.Combine(Path.GetDirectoryName(file)!, again.Trim().Split("-> ")[^1]));
            // Both fields are compared at once as a tuple: the title from the first edit and the
            // artist from the second.
            Assert.Equal(("New = Title; #1 \\", "Bo"), (tags["title"], tags["artist"]));
        }
    }

    [Fact]
    public void MediaRefusals()
    {
        // Audio as MP3 refuses a video with no audio stream.
        Assert.Contains("This video has no sound", Helpers.Cli("--run", "Convert", "Audio as MP3", clips.Silent).Output);
        // anullsrc gives a second of pure silence, which normalizing refuses.
        var quiet = Helpers.Media(clips.Dir, "quiet.wav", "-f", "lavfi", "-i", "anullsrc=d=1");
        Assert.Contains("This audio is silent", Helpers.Cli("--run", "Tools", "Normalize volume", quiet).Output);
        // The tool list follows the file's channel count: a mono file offers stereo but not mono.
        var tools = Helpers.Cli("list", clips.Mono).Output;
        Assert.Contains("Make stereo", tools);
        Assert.DoesNotContain("Make mono", tools);
        // Speed 0, a split at 5 s in a two-second clip, and trim 0.2 each fail with their own
        // message.
        Assert.Contains("FAIL: Pick a speed", Helpers.Cli("--engine", "speed", clips.Clip, "0").Output);
        Assert.Contains("FAIL: Pick a point inside the video", Helpers.Cli("--engine", "split", clips.Clip, "5").Output);
        Assert.Contains("FAIL: Pick a part to keep", Helpers.Cli("--engine", "trim", clips.Clip, "0.2").Output);
    }

    [Fact]
    public void FFmpegReadsSizeRotationChannelsAndTags()
    {
        // Compared to one decimal place.
        Assert.Equal(2.0, FFmpeg.Duration(clips.Clip)!.Value, 1);
        Assert.Equal((320, 240), FFmpeg.VideoSize(clips.Clip));
        // Stream copy keeps the 320x240 pixels and adds a rotate=90 tag. VideoSize honours the tag
        // and reports 240x320.
        var turned = Helpers.Media(clips.Dir, "turned.mp4", "-i", clips.Silent, "-c", "copy", "-metadata:s:v:0", "rotate=90");
        Assert.Equal((240, 320), FFmpeg.VideoSize(turned));
        Assert.Equal(1, FFmpeg.AudioChannels(clips.Mono));
        Assert.Equal(2, FFmpeg.AudioChannels(clips.Stereo));
        // A file with no audio stream has no channel count.
        Assert.Null(FFmpeg.AudioChannels(clips.Silent));
        Assert.DoesNotContain("title", FFmpeg.Tags(clips.Silent).Keys);
        // 128,500 bits per second becomes 128k, not 129k. With no rate, MP3 uses VBR quality 2,
        // M4A uses AAC at 192k, and aif maps to big-endian PCM with no rate.
        Assert.Equal(["-vn", "-c:a", "libmp3lame", "-b:a", "128k"], FFmpeg.AudioArguments("mp3", 128_500));
        Assert.Equal(["-vn", "-c:a", "libmp3lame", "-q:a", "2"], FFmpeg.AudioArguments("mp3"));
        Assert.Equal(["-vn", "-c:a", "aac", "-b:a", "192k"], FFmpeg.AudioArguments("m4a"));
        Assert.Equal(["-vn", "-c:a", "pcm_s16be"], FFmpeg.AudioArguments("aif"));
        // Both results are even: 1 rises to 2, and 321.9 comes down to 320.
        Assert.Equal(2, MediaTools.Clamp(1));
        Assert.Equal(320, MediaTools.Clamp(321.9));
    }
}
