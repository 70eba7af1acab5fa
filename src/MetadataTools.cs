/*
 * Builds lists of metadata fields for images, audio, video and PDF files, and writes edited fields
 * into a new copy. Read starts each list with the read-only file size and then adds fields for the
 * file's kind. Write keeps only the editable fields, keyed by Id, and dispatches on the same kind.
 * Image fields come from EXIF and IPTC profiles, media fields from FFmpeg container tags, and
 * MediaKeys maps field ids to tag keys for both media reading and writing.
 */
using System.Globalization;
using ImageMagick;

namespace GarroRex;

/// <summary>Read and write embedded metadata — EXIF and IPTC for images, container tags for audio and video.</summary>
public static class MetadataTools
{
    /// <summary>Editable fields for the file, plus read-only technical facts (size, dimensions, duration).</summary>
    public static Task<List<MetaField>> Read(string path) => Task.Run(() =>
    {
        var fields = new List<MetaField> { new("file.size", "File size", Output.Size(path).FileSize(), false) };
        // Kinds other than image, video, audio and PDF throw, so no partial list is returned.
        fields.AddRange(FileKinds.Of(path) switch
        {
            FileKind.Image => Image(path),
            FileKind.Video or FileKind.Audio => Media(path),
            FileKind.Pdf => PdfTools.ReadMetadata(path),
            _ => throw new OrbitException("No editable metadata for this file type"),
        });
        return fields;
    });

    private static List<MetaField> Image(string path)
    {
        // Only the first frame is decoded for reading.
        using var image = new MagickImage(path, new MagickReadSettings { FrameCount = 1 });
        var exif = image.GetExifProfile();
        var iptc = image.GetIptcProfile();

        var exposure = new List<string>();
        // An exposure under a second becomes a fraction, so 0.004 s gives 1/250s while 2 s stays
        // 2s. A zero denominator is skipped, which avoids dividing by zero.
        if (exif?.GetValue(ExifTag.ExposureTime)?.Value is { Denominator: > 0 } shutter)
        {
            var seconds = shutter.ToDouble();
            exposure.Add(seconds < 1 ? $"1/{Math.Round(1 / seconds)}s" : $"{seconds}s");
        }
        if (exif?.GetValue(ExifTag.FNumber)?.Value is { Denominator: > 0 } f)
            exposure.Add($"ƒ/{f.ToDouble():0.0}");
        if (exif?.GetValue(ExifTag.ISOSpeedRatings)?.Value is { Length: > 0 } iso)
            exposure.Add($"ISO {iso[0]}");

        var keywords = iptc?.Values.Where(v => v.Tag == IptcTag.Keyword).Select(v => v.Value).ToList() ?? [];

        // Description prefers the IPTC caption over EXIF ImageDescription. Author prefers EXIF
        // Artist over the IPTC byline. WriteImage writes both stores for these fields.
        var fields = new List<MetaField?>
        {
            new("dims", "Dimensions", $"{image.Width} × {image.Height}", false),
            new("camera", "Camera", string.Join(" ", new[] { Exif(ExifTag.Make), Exif(ExifTag.Model) }.Where(s => s.Length > 0)), false),
            new("lens", "Lens", Exif(ExifTag.LensModel), false),
            new("exposure", "Exposure", string.Join("  ", exposure), false),
            new("title", "Title", Iptc(IptcTag.Title), true),
            new("description", "Description", Iptc(IptcTag.Caption) is { Length: > 0 } cap ? cap : Exif(ExifTag.ImageDescription), true),
            new("author", "Author", Exif(ExifTag.Artist) is { Length: > 0 } artist ? artist : Iptc(IptcTag.Byline), true),
            new("copyright", "Copyright", Exif(ExifTag.Copyright), true),
            new("keywords", "Keywords", string.Join(", ", keywords), true),
            new("date", "Date taken", Exif(ExifTag.DateTimeOriginal), true),
        };

        // Degrees, minutes and seconds become signed decimal degrees, so 37°46'30" S gives -(37 +
        // 46/60 + 30/3600) = -37.77500. Invariant culture keeps the decimal point in every locale.
        if (exif?.GetValue(ExifTag.GPSLatitude)?.Value is { Length: 3 } lat
            && exif.GetValue(ExifTag.GPSLongitude)?.Value is { Length: 3 } lon)
        {
            var latSign = Exif(ExifTag.GPSLatitudeRef) == "S" ? -1 : 1;
            var lonSign = Exif(ExifTag.GPSLongitudeRef) == "W" ? -1 : 1;
            fields.Add(new MetaField("gps", "Location (clear to remove)",
                string.Create(CultureInfo.InvariantCulture, $"{Deg(lat) * latSign:0.00000}, {Deg(lon) * lonSign:0.00000}"), true));
        }

        // Read-only fields with blank values, such as a missing lens, are dropped. Editable ones
        // stay even when empty so they can be filled in.
        return fields.Where(f => f is not null && (f.Editable || f.Value.Trim().Length > 0)).ToList()!;

        string Exif(ExifTag<string> tag) => exif?.GetValue(tag)?.Value ?? "";
        string Iptc(IptcTag tag) => iptc?.GetValue(tag)?.Value ?? "";
        static double Deg(Rational[] r) => r[0].ToDouble() + r[1].ToDouble() / 60.0 + r[2].ToDouble() / 3600.0;
    }

    private static List<MetaField> Media(string path)
    {
        var tags = FFmpeg.Tags(path);
        var facts = new List<MetaField>
        {
            new("duration", "Duration", TimeSpan.FromSeconds(Math.Round(FFmpeg.Duration(path) ?? 0)).ToString(@"h\:mm\:ss"), false),
        };
        if (FileKinds.Of(path) == FileKind.Video && FFmpeg.VideoSize(path) is var (w, h))
            facts.Add(new MetaField("dims", "Dimensions", $"{w} × {h}", false));

        foreach (var (id, label, key) in MediaKeys)
            facts.Add(new MetaField(id, label, tags.GetValueOrDefault(key) ?? (id == "description" ? tags.GetValueOrDefault("description") : null) ?? "", true));
        return facts;
    }

    /// <summary>Write embedded metadata to a new copy. Images keep their other metadata while the targeted fields change.</summary>
    public static Task<string> Write(string path, List<MetaField> fields) => Task.Run(() =>
    {
        // Only editable fields are written, and a duplicate Id makes ToDictionary throw.
        var values = fields.Where(f => f.Editable).ToDictionary(f => f.Id, f => f.Value);
        return FileKinds.Of(path) switch
        {
            FileKind.Image => WriteImage(path, values),
            FileKind.Pdf => PdfTools.WriteMetadata(path, values),
            _ => WriteMedia(path, values),
        };
    });

    private static string WriteImage(string path, Dictionary<string, string> v)
    {
        // Every frame of an animation or multi-page file is loaded, so the copy keeps them all.
        using var images = new MagickImageCollection(path);
        var image = images[0];
        var exif = image.GetExifProfile() ?? new ExifProfile();
        var iptc = image.GetIptcProfile() ?? new IptcProfile();

        // Blank or whitespace-only values count as absent, and absent EXIF text tags are removed
        // rather than set to empty.
        string? Text(string key) => v.TryGetValue(key, out var s) && s.Trim().Length > 0 ? s.Trim() : null;
        void SetText(ExifTag<string> tag, string? value)
        {
            if (value is null) exif.RemoveValue(tag);
            else exif.SetValue(tag, value);
        }

        SetText(ExifTag.Artist, Text("author"));
        SetText(ExifTag.Copyright, Text("copyright"));
        SetText(ExifTag.ImageDescription, Text("description"));
        SetText(ExifTag.DateTimeOriginal, Text("date"));

        // All four IPTC fields are cleared first, so a field left blank ends up absent and only
        // the edited values remain.
        iptc.RemoveValue(IptcTag.Title);
        iptc.RemoveValue(IptcTag.Caption);
        iptc.RemoveValue(IptcTag.Byline);
        iptc.RemoveValue(IptcTag.Keyword);
        if (Text("title") is { } title) iptc.SetValue(IptcTag.Title, title);
        if (Text("description") is { } cap) iptc.SetValue(IptcTag.Caption, cap);
        if (Text("author") is { } by) iptc.SetValue(IptcTag.Byline, by);
        // Keywords are split on commas, with entries trimmed and empties dropped, so "sea, , sky "
        // gives "sea" and "sky".
        foreach (var word in (Text("keywords") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            iptc.SetValue(IptcTag.Keyword, word);

        // Only an empty GPS value has an effect: it strips every EXIF tag whose name starts with
        // "GPS". Any other GPS text is not written.
        if (v.TryGetValue("gps", out var gps) && gps.Trim().Length == 0)
            foreach (var tag in exif.Values.Where(x => x.Tag.ToString().StartsWith("GPS")).ToList())
                exif.RemoveValue(tag.Tag);

        // The same edited profiles go onto every frame, and the collection is written in the first
        // frame's format to a staged file.
        foreach (var frame in images) { frame.SetProfile(exif); frame.SetProfile(iptc); }
        var ext = FileKinds.Ext(path);
        return Output.Save(Output.For(path, ext, "metadata"), staged => images.Write(staged, image.Format));
    }

    private static readonly (string Id, string Label, string Key)[] MediaKeys =
    [
        ("title", "Title", "title"), ("artist", "Artist", "artist"), ("album", "Album", "album"),
        ("date", "Date", "date"), ("description", "Description", "comment"), ("copyright", "Copyright", "copyright"),
    ];

    private static string WriteMedia(string path, Dictionary<string, string> v)
    {
        var ext = FileKinds.Ext(path);
        // All streams are kept and copied without re-encoding. -map_metadata -1 drops the source's
        // metadata, so only the tags added below reach the output, and an empty field therefore
        // removes its tag.
        var args = new List<string> { "-map", "0", "-c", "copy", "-map_metadata", "-1" };
        // ffmpeg is asked to write an ID3v2 tag for these containers.
        if (ext is "aiff" or "aif" or "wav") args.AddRange(["-write_id3v2", "1"]);
        foreach (var (id, _, key) in MediaKeys)
            if (v.TryGetValue(id, out var value) && value.Length > 0) args.AddRange(["-metadata", $"{key}={value}"]);
        return FFmpeg.Run(path, Output.For(path, ext, "metadata"), args);
    }
}
