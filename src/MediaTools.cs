using System.Globalization;

namespace GarroRex;

/// <summary>The ffmpeg-backed media actions.</summary>
public static class MediaTools
{
    /// <summary>Cutting and joining keep the clip's own format — a trimmed iPhone MOV is still a
    /// MOV. Anything else becomes an MP4.</summary>
    public static string KeptExtension(string path)
    {
        // The extension is compared exactly, so this list assumes FileKinds.Ext returns lower
        // case.
        var ext = FileKinds.Ext(path);
        return ext is "mp4" or "mov" or "m4v" or "mkv" ? ext : "mp4";
    }

    /// <summary>Players (QuickTime, Safari, iOS) refuse an HEVC stream that isn't tagged <c>hvc1</c>,
    /// so an HEVC output is tagged that way, and MP4-family files get their index up front.
    /// Matroska takes neither. Shared by every re-encode path so the codec and its container never
    /// fight each other.</summary>
    public static string[] ContainerArgs(string ext, bool hevc) =>
        ext == "mkv" ? [] : [.. hevc ? new[] { "-tag:v", "hvc1" } : [], "-movflags", "+faststart"];

    /// <summary>
    /// Keeps the source's own extension choice to the caller; only the height and quality come from
    /// preferences.
    /// </summary>
    public static Task<string> ConvertVideo(string path, string ext) => Task.Run(() =>
    {
        // A null height means no size limit, so no scale filter is added.
        int? size = PrefNames.Height(Prefs.Current.VideoSize);
        // The size option scales but never past the source — there is no enlarging a video.
        var scaling = size is { } h ? new[] { "-vf", $"scale=-2:'min({h},ih)'" } : [];
        return FFmpeg.Run(path, Output.For(path, ext), [.. scaling, .. FFmpeg.VideoArguments(ext, path, PrefNames.Crf(Prefs.Current.VideoQuality), size)]);
    });

    /// <summary>
    /// A video as a GIF — the head of it, down-scaled and given a palette. 15 seconds is what one
    /// plays out as: a longer one is hundreds of megabytes and nothing sends it.
    /// </summary>
    public static Task<string> Gif(string path) => Task.Run(() => FFmpeg.Run(path, Output.For(path, "gif"),
        ["-t", "15", "-vf", "fps=12,scale='min(480,iw)':-2:flags=lanczos,split[a][b];[a]palettegen=stats_mode=diff[p];[b][p]paletteuse=dither=bayer:bayer_scale=4", "-loop", "0"]));

    /// <summary>
    /// A GIF as a video that plays and can be shared. H.264 needs even dimensions, and a GIF has
    /// no audio track to map.
    /// </summary>
    public static Task<string> GifToVideo(string path) => Task.Run(() => FFmpeg.Run(path, Output.For(path, "mp4"),
        ["-movflags", "+faststart", "-vf", "scale=trunc(iw/2)*2:trunc(ih/2)*2", .. VideoEncoder.H264(20, path)]));

    /// <summary>
    /// A video scaled to fit within the given height and re-encoded as H.264 so it plays
    /// everywhere, or re-encoded as HEVC at its own size when that is asked for.
    /// </summary>
    public static Task<string> CompressVideo(string path, int height, bool hevc = false) => Task.Run(() =>
    {
        // HEVC output keeps its container too, and ContainerArgs adds the hvc1 tag and faststart
        // for the MP4 family.
        var ext = KeptExtension(path);
        var output = Output.For(path, ext, hevc ? "hevc" : $"{height}p");
        // The H.264 branch scales with -2 for width, which keeps the width even and the aspect
        // ratio close.
        string[] encoder = !hevc
            ? ["-vf", $"scale=-2:'min({height},ih)'", .. VideoEncoder.H264(26, path, height)]
            : VideoEncoder.Hevc(28, path) ?? throw new OrbitException("This ffmpeg can't encode HEVC");
        return FFmpeg.Run(path, output, [.. encoder, "-c:a", "aac", "-b:a", "128k", .. ContainerArgs(ext, hevc)]);
    });

    /// <summary>Re-encode in HEVC at a constant quality and no resize.</summary>
    public static Task<string> ShrinkKeepingQuality(string path) => Task.Run(() =>
    {
        var ext = KeptExtension(path);
        // AAC audio is copied untouched; any other codec is re-encoded so the MP4 family can hold
        // it.
        var audio = FFmpeg.Info(path).Contains("Audio: aac")
            ? new[] { "-c:a", "copy" }
            : new[] { "-c:a", "aac", "-b:a", "192k" };
        // -map_metadata 0 keeps the rotation and location.
        // Stream-mapped to skip cover art and other attached pictures the MP4 muxer can't cope with.
        string output = Output.For(path, ext, "smaller");
        // Only the first video stream and any audio are mapped; "0:a?" lets a silent clip through
        // without an error.
        var temp = FFmpeg.Run(path, output, ["-map", "0:v:0", "-map", "0:a?", .. VideoEncoder.Hevc(22, path, true) ?? throw new OrbitException("This ffmpeg can't encode HEVC"), .. audio, "-map_metadata", "0", .. ContainerArgs(ext, hevc: true)]);
        var before = Output.Size(path);
        var after = Output.Size(temp);
        // A 100 MB source must come out below 97 MB to count; a zero or missing size also counts
        // as failure.
        if (after <= 0 || after >= before * 0.97)
        {
            // A file that didn't get meaningfully smaller is not kept while being called smaller.
            Output.Discard(temp);
            throw new OrbitException("Already efficient — no smaller without losing quality");
        }
        return temp;
    });

    /// <summary>Strip the audio track, copying the video stream untouched.</summary>
    public static Task<string> Mute(string path) => Task.Run(() => FFmpeg.Run(
        path, Output.For(path, FileKinds.Ext(path), "muted"), ["-c", "copy", "-an"]));

    /// <summary>Rotate 90° clockwise, copying the audio.</summary>
    public static Task<string> Rotate(string path) => Task.Run(() => FFmpeg.Run(
        path, Output.For(path, FileKinds.Ext(path), "rotated"), ["-vf", "transpose=1", "-c:a", "copy"]));

    /// <summary>Drop GPS and other container tags; streams copied, no re-encode.</summary>
    public static Task<string> StripMetadata(string path) => Task.Run(() => FFmpeg.Run(
        path, Output.For(path, FileKinds.Ext(path), "clean"), ["-map_metadata", "-1", "-c", "copy"]));

    /// <summary>
    /// Keep one part by cutting. Video goes out as H.264 with AAC audio: a cut in the middle has
    /// to be re-encoded to land on real frames, and an H.264 output can always be decoded, which
    /// stream-copying HEVC cannot promise. Audio files are stream-copied. Thumbnail streams are
    /// left out so MP4 can hold the rest.
    /// </summary>
    private static string Cut(string path, double start, double? end, string suffix)
    {
        var video = FileKinds.Of(path) == FileKind.Video;
        var ext = video ? KeptExtension(path) : FileKinds.Ext(path);
        // With no end the cut runs to the file's end; otherwise the length is end minus start,
        // e.g. 12.5 to 20 gives 7.5 seconds.
        var length = end is { } e ? new[] { "-t", FFmpeg.Num(e - start) } : Array.Empty<string>();
        var (map, codecs) = video
            ? (new[] { "-map", "0:v:0", "-map", "0:a?" },
                [.. VideoEncoder.H264(18, path), "-c:a", "aac", "-b:a", "192k", .. ContainerArgs(ext, hevc: false)])
            : (new[] { "-map", "0:a" }, new[] { "-c", "copy" });
        // -ss goes before the input as an input option, so ffmpeg seeks before decoding; a zero
        // start skips it.
        return FFmpeg.Run(path, Output.For(path, ext, suffix), [.. length, .. map, .. codecs],
                          start > 0 ? ["-ss", FFmpeg.Num(start)] : null);
    }

    /// <summary>Keep the part between the range's start and end.</summary>
    public static Task<string> Trim(string path, TimeRange range) => Task.Run(() =>
    {
        // An equal start and end would give an empty clip, so it is refused along with a reversed
        // range.
        if (range.End <= range.Start) throw new OrbitException("Pick a part to keep");
        return Cut(path, range.Start, range.End, "trimmed");
    });

    /// <summary>
    /// An unreadable duration comes back as 0 rather than failing.
    /// </summary>
    public static Task<double> Duration(string path) => Task.Run(() => FFmpeg.Duration(path) ?? 0);

    /// <summary>
    /// Speed up or slow down a video. Video PTS scale by 1/factor; audio via atempo chain (each atempo stays 0.5–2.0).
    /// </summary>
    public static Task<string> ChangeSpeed(string path, double factor) => Task.Run(() =>
    {
        // A zero or negative factor would divide the timestamps by zero or run time backwards.
        if (factor <= 0) throw new OrbitException("Pick a speed");
        var ext = KeptExtension(path);
        // "0.5x" rather than "0.50x" — a speed has no hundredths to show.
        var suffix = factor == Math.Round(factor) ? $"{(int)factor}x"
            : factor.ToString("0.##", CultureInfo.InvariantCulture) + "x";

        string[] audioFilter = [];
        if (FFmpeg.HasAudio(path))
        {
            var parts = new List<string>();
            var rate = factor;
            // Feed atempo legal steps and carry the remainder so 0.4x or 64x still lands exactly.
            while (rate > 2) { parts.Add("atempo=2"); rate /= 2; }
            // 0.2 becomes atempo=0.5, then 0.4 becomes atempo=0.5 and 0.8, and the product is 0.2
            // exactly.
            while (rate < 0.5) { parts.Add("atempo=0.5"); rate /= 0.5; }
            parts.Add("atempo=" + FFmpeg.Num(rate));
            audioFilter = ["-filter:a", string.Join(",", parts)];
        }
        // setpts divides timestamps, so factor 2 halves the length; audio and video get the same
        // factor and stay in sync.
        return FFmpeg.Run(path, Output.For(path, ext, suffix),
        ["-filter:v", "setpts=PTS/" + FFmpeg.Num(factor),
         .. audioFilter,
         // A faster clip has to carry more frames per second or motion smears between sparse
         // samples — up to doubling the rate keeps a sped-up clip smooth.
         .. VideoEncoder.H264(20, path, null, FFmpeg.FrameRate(path) * Math.Min(factor, 2)),
         .. ContainerArgs(ext, hevc: false)]);
    });

    /// <summary>
    /// Crop the video to one rectangle, stream-copying the audio. A crop has to re-encode the
    /// picture, and H.264 is the one output every player still takes — the same promise Cut makes.
    /// </summary>
    public static Task<string> Crop(string path, PixelRect rect) => Task.Run(() =>
    {
        var ext = KeptExtension(path);
        // 4:2:0 stores chroma at half resolution, so an odd offset or size names a pixel that
        // doesn't exist. Snap everything to even rather than refusing the crop outright.
        int x = rect.X / 2 * 2, y = rect.Y / 2 * 2, w = rect.Width / 2 * 2, h = rect.Height / 2 * 2;
        // A crop of 1 pixel snaps to 0, so anything under 2 is refused rather than sent to ffmpeg.
        if (w < 2 || h < 2) throw new OrbitException("The crop is too small");
        return FFmpeg.Run(path, Output.For(path, ext, "cropped"),
        ["-vf", $"crop={w}:{h}:{x}:{y}", .. VideoEncoder.H264(20, path), "-c:a", "copy", .. ContainerArgs(ext, hevc: false)]);
    });

    /// <summary>
    /// Cut one video into two at a point: the part before, then the part after — two clips out of
    /// one take without losing the rest of it. The same promise Cut makes: frame-accurate, and
    /// always decodable afterwards.
    /// </summary>
    public static Task<List<string>> Split(string path, double time) => Task.Run(() =>
    {
        // An unknown duration counts as 0, so every split point is refused.
        var duration = FFmpeg.Duration(path) ?? 0;
        // Splitting at the very start or end leaves a part with nothing in it.
        if (time <= 0 || time >= duration) throw new OrbitException("Pick a point inside the video");
        // Both parts are re-encoded separately; part2 has no end, so it runs to the end of the
        // file.
        return new List<string> { Cut(path, 0, time, "part1"), Cut(path, time, null, "part2") };
    });

    /// <summary>Several clips, end to end, into one MP4, in natural name order.</summary>
    public static Task<string> Join(IReadOnlyList<string> paths) => Task.Run(() =>
    {
        var ordered = FileKinds.NaturalSort(paths);
        // The output lands beside the first clip in sorted order, named "Joined".
        return FFmpeg.Concat(ordered, Output.In(Output.Directory(ordered[0]), "Joined", "mp4"));
    });

    /// <summary>The frame at the given moment, as a PNG — an exact picture, taken from the
    /// decoder rather than the file's own poster frame.</summary>
    public static Task<string> Snapshot(string path, double seconds) => Task.Run(() => FFmpeg.Run(
        path, Output.For(path, "png", "frame-" + seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s"),
        ["-frames:v", "1", "-update", "1"], ["-ss", FFmpeg.Num(seconds)]));

    /// <summary>
    /// The frame under the player's cursor: one frame, decoded by ffmpeg and scaled to the window.
    /// The caller deletes what it gets.
    /// </summary>
    public static string FrameForPreview(string path, double seconds, int maxWidth = 960)
    {
        // A unique temporary name, so previews requested at the same time never overwrite one
        // another.
        var png = Path.Combine(Path.GetTempPath(), $"garrorex-{Guid.NewGuid():N}.png");
        FFmpeg.RunTo(path, png,
            ["-frames:v", "1", "-update", "1", "-vf", $"scale='min({maxWidth},iw)':-2"],
            ["-ss", FFmpeg.Num(seconds)]);
        return png;
    }

    /// <summary>The frame in the middle of the video.</summary>
    public static Task<string> MiddleFrame(string path) => Task.Run(() =>
    {
        // The middle of the recording is more often its actual subject than frame 0.
        var seconds = FFmpeg.Duration(path) is > 0 and var d ? d / 2 : 0;
        // Named after the source inside a fresh temporary folder, so clips with the same name in
        // different folders don't collide.
        var png = Path.Combine(Output.TemporaryDirectory(), Path.GetFileNameWithoutExtension(path) + ".png");
        FFmpeg.RunTo(path, png, ["-frames:v", "1", "-update", "1"], ["-ss", seconds.ToString("0.00", CultureInfo.InvariantCulture)]);
        return png;
    });

    /// <summary>
    /// What was marked, burned in and encoded as one H.264 file — the same promise Cut makes, since
    /// a redaction has to be decodable wherever the file lands. One bar per region but a single ffmpeg
    /// run.
    /// </summary>
    public static Task<string> Redact(string path, Annotations annotations, int frameWidth, int frameHeight) => Task.Run(() =>
    {
        // Needs at least one region or a drawn overlay; otherwise the output would just be a
        // re-encode.
        if (annotations.Regions.Count == 0 && annotations.OverlayPng == null)
            throw new OrbitException("Nothing was marked");
        var ext = KeptExtension(path);
        var output = Output.For(path, ext, annotations.OverlayPng == null ? "redacted" : "annotated");

        // One filter graph: each region is applied in turn to the label the previous one left, so
        // every box still composites on top of the boxes made before it.
        double fw = frameWidth, fh = frameHeight;
        var graph = new List<string>();
        var label = "0:v";
        for (var i = 0; i < annotations.Regions.Count; i++)
        {
            var region = annotations.Regions[i];
            // Regions are fractions of the frame; clamping to 0–1 keeps a box dragged past an edge
            // inside the picture.
            var x1 = Math.Clamp(region.X, 0, 1);
            var y1 = Math.Clamp(region.Y, 0, 1);
            var x2 = Math.Clamp(region.X + region.Width, 0, 1);
            var y2 = Math.Clamp(region.Y + region.Height, 0, 1);
            // A box that collapses to zero width or height after clamping is skipped and leaves no
            // label.
            if (x2 <= x1 || y2 <= y1) continue;

            // With a 1920 wide frame, x 0.1 to 0.35 gives rx 192 and rw 480, both even.
            // The origin is only rounded down to even, so a box from the edge starts at 0.
            var rx = (int)(x1 * fw / 2) * 2;
            var ry = (int)(y1 * fh / 2) * 2;
            var rw = Clamp((x2 - x1) * fw);
            var rh = Clamp((y2 - y1) * fh);
            // The output label is named after the loop index, so skipped regions leave gaps
            // without breaking the chain.
            var next = $"r{i}";

            if (region.Style == RedactStyle.Blackout)
            {
                graph.Add($"[{label}]drawbox=x={rx}:y={ry}:w={rw}:h={rh}:color=black:t=fill[{next}]");
            }
            else
            {
                // Pixellate = scale down then back up with nearest-neighbour; blur = gblur sigma.
                var filter = region.Style == RedactStyle.Blur
                    ? $"gblur=sigma={Math.Max(rw, rh) / 8 + 10}"
                    : $"scale={Math.Max(1, rw / 14)}:{Math.Max(1, rh / 14)}:flags=area,scale={rw}:{rh}:flags=neighbor";
                // [label] feeds two branches — crop for the patch and overlay for the background.
                graph.Add($"[{label}]split[b{i}][c{i}]");
                // For blur, rw 480 by rh 100 gives sigma 70; pixellation shrinks it to 34 by 7 and
                // scales it back up.
                graph.Add($"[c{i}]crop={rw}:{rh}:{rx}:{ry},{filter}[p{i}]");
                graph.Add($"[b{i}][p{i}]overlay={rx}:{ry}[{next}]");
            }
            // The next region reads this label, so it sees every box drawn before it.
            label = next;
        }
        if (label == "0:v" && annotations.OverlayPng == null) throw new OrbitException("Nothing was marked");

        // Drawn marks are one transparent picture for the whole recording, a second input scaled
        // to the frame and composited over the last region.
        var inputs = new List<string>();
        if (annotations.OverlayPng is { } overlay)
        {
            inputs.AddRange(["-i", overlay]);
            // The overlay is the second input, index 1; it is stretched to the frame size given by
            // the caller.
            graph.Add($"[1:v]scale={(int)fw}:{(int)fh}[m]");
            graph.Add("[" + label + "][m]overlay=0:0[marked]");
            label = "marked";
        }

        // Whatever the overlays left behind, the encoder gets the 4:2:0 pixels every player takes.
        graph.Add($"[{label}]format=yuv420p[out]");

        // Only the filtered picture is mapped, so unused streams in the source are dropped; audio
        // is optional.
        return FFmpeg.Run(path, output, [.. inputs, "-filter_complex", string.Join(";", graph),
                                        "-map", "[out]", "-map", "0:a?",
                                        .. VideoEncoder.H264(18, path), "-c:a", "aac", "-b:a", "192k", .. ContainerArgs(ext, hevc: false)]);
    });

    /// <summary>
    /// A video whose soundtrack is a waveform drawn over its cover. Songs with artwork inside the
    /// file show it; everything else gets a card made of its own name.
    /// </summary>
    public static Task<string> Visualize(string path) => Task.Run(() =>
    {
        var output = Output.For(path, "mp4", "visualizer");
        var folder = Output.TemporaryDirectory();
        try
        {
            // The card is the second input, [1:v], looped at 30 fps and used as the background for
            // the waveform.
            var card = Path.Combine(folder, "card.png");
            TitleCard.Render(Path.GetFileNameWithoutExtension(path), Artwork(path, folder), card);
            // Both shortest=1 and -shortest end the video when the audio ends, not the endless
            // looped card.
            return FFmpeg.Run(path, output, [
                "-loop", "1", "-framerate", "30", "-i", card,
                "-filter_complex", "[0:a]aformat=channel_layouts=mono,showwaves=s=1120x220:mode=cline:rate=30:colors=0xFFFFFF@0.9:scale=sqrt,format=rgba[w];[1:v][w]overlay=80:440:shortest=1,format=yuv420p[v]",
                "-map", "[v]", "-map", "0:a", "-shortest",
                .. VideoEncoder.H264(22, card, null, 30),
                "-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart"]);
        }
        finally { try { Directory.Delete(folder, true); } catch { } }
    });

    /// <summary>The file's own attached picture, if it has one.</summary>
    static string? Artwork(string path, string dir)
    {
        // An audio file with no video stream has no artwork, so ffmpeg is not run for it.
        if (!FFmpeg.Info(path).Contains("Video:")) return null;
        var art = Path.Combine(dir, "cover.png");
        try
        {
            // If ffmpeg fails it raises OrbitException, and then a card with the name stands in.
            FFmpeg.RunTo(path, art, ["-an", "-frames:v", "1"]);
            return File.Exists(art) ? art : null;
        }
        catch (OrbitException) { return null; }
    }

    /// <summary>A pixel measure rounded down to even, and never below 2.</summary>
    internal static int Clamp(double v) => Math.Max(2, (int)(v / 2) * 2);
}
