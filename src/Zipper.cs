using System.IO.Compression;
using System.Text;

namespace GarroRex;

/// <summary>
/// Writes a zip package of text entries. A leading "mimetype" entry is stored uncompressed.
/// </summary>
public static class Zipper
{
    public static void Write(string path, params IEnumerable<(string Name, string Content)> entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        bool first = true;
        foreach (var (name, content) in entries)
        {
            // Only a first entry named "mimetype" is stored; the same name later is compressed
            // like any other.
            var entry = zip.CreateEntry(name, first && name == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
            first = false;
            using var stream = entry.Open();
            // Content is written as UTF-8 without a byte-order mark, so the mimetype entry holds
            // exactly its text.
            stream.Write(new UTF8Encoding(false).GetBytes(content));
        }
    }
}
