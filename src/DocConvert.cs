/*
 * Maps DocFormat values to extensions and labels, and converts documents between formats. When
 * LibreOffice is installed and both the source extension and the target are office formats,
 * Convert hands the file straight to it. Otherwise Load reads the file into a RichDoc chosen by
 * extension, and Write renders that model into the requested format through Output.Save. .doc and
 * .pages are first turned into DOCX by LibreOffice and read with the DOCX reader.
 */
using System.Text;

namespace GarroRex;

/// <summary>Text formats.</summary>
public static class DocFormats
{
    /// <summary>The file extension.</summary>
    public static string Ext(this DocFormat f) => f.ToString().ToLowerInvariant();

    /// <summary>The label on the card.</summary>
    public static string Label(this DocFormat f) => f == DocFormat.Md ? "MD" : f.ToString().ToUpperInvariant();
}

/// <summary>Converts between text formats — through a shared rich model.</summary>
public static class DocumentTools
{
    // Formats LibreOffice converts directly when it is installed
    private static readonly HashSet<string> OfficeSources = ["docx", "doc", "odt", "rtf", "pages"];
    /// <summary>
    /// Both sets must match for the direct route: docx to pdf goes through LibreOffice, md to pdf
    /// through the rich model.
    /// </summary>
    private static readonly HashSet<DocFormat> OfficeTargets = [DocFormat.Pdf, DocFormat.Docx, DocFormat.Odt, DocFormat.Rtf];

    /// <summary>Convert a text file to another format, paginated for formats that need it.</summary>
    public static Task<string> Convert(string path, DocFormat format) => Task.Run(() =>
    {
        var kind = FileKinds.Ext(path);
        if (LibreOffice.IsAvailable && OfficeSources.Contains(kind) && OfficeTargets.Contains(format))
            return LibreOffice.Convert(path, format.Ext(), Output.For(path, format.Ext()));

        return Write(Load(path), path, format);
    });

    /// <summary>Read any supported document as the rich model.</summary>
    public static RichDoc Load(string path)
    {
        // The reader is picked by extension alone; RTF is read as Latin-1 text, and unknown
        // extensions throw.
        var doc = FileKinds.Ext(path) switch
        {
            "md" or "markdown" => RichReaders.Markdown(ReadText(path)),
            "txt" => RichReaders.Text(ReadText(path)),
            "htm" or "html" => RichReaders.Html(ReadText(path)),
            "docx" => ReadDocx(path),
            "odt" => RichReaders.Odt(path),
            "rtf" => RichReaders.Rtf(File.ReadAllText(path, Encoding.Latin1)),
            "epub" => RichReaders.Epub(path),
            "pdf" => PdfTools.ToRich(path),
            // these are read through LibreOffice
            "doc" or "pages" => ViaLibreOffice(path),
            _ => throw new OrbitException("Can't read " + Path.GetFileName(path))
        };

        // Applied after every reader, so Write never receives an empty document from Load.
        if (doc.IsEmpty) throw new OrbitException("This document has no text");
        return doc;
    }

    // Reads with the library; a damaged file gives a readable error
    private static RichDoc ReadDocx(string path)
    {
        // The filter lets OrbitException pass through unchanged and replaces any other failure
        // with a message naming the file.
        try
        {
            return RichReaders.Docx(path);
        }
        catch (Exception ex) when (ex is not OrbitException)
        {
            throw new OrbitException("Can't read " + Path.GetFileName(path));
        }
    }

    // With LibreOffice installed the high-fidelity formats go through an intermediate format we already read
    private static RichDoc ViaLibreOffice(string path)
    {
        if (!LibreOffice.IsAvailable)
            throw new OrbitException("." + FileKinds.Ext(path) + " files need LibreOffice — see the GarroRex README");

        var temp = Output.TemporaryDirectory();
        try
        {
            // The intermediate DOCX lives in the temporary directory and is read fully before the
            // finally block deletes it.
            return RichReaders.Docx(LibreOffice.ConvertTo(path, "docx", temp));
        }
        finally
        {
            Output.Discard(temp);
        }
    }

    private static string ReadText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try
        {
            // The second argument makes invalid byte sequences throw, which sends the file to
            // Latin-1, since Latin-1 decodes any byte. GetString keeps a leading byte-order mark,
            // so it is trimmed here.
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>Write a document in the chosen format.</summary>
    public static string Write(RichDoc doc, string source, DocFormat format)
    {
        // The source file name without extension becomes the title for the HTML and EPUB outputs.
        var title = Path.GetFileNameWithoutExtension(source);
        return Output.Save(Output.For(source, format.Ext()), staged =>
        {
            switch (format)
            {
                case DocFormat.Txt:
                    TextExtensions.WriteFile(staged, RichWriters.Text(doc));
                    break;
                case DocFormat.Md:
                    TextExtensions.WriteFile(staged, RichWriters.Markdown(doc));
                    break;
                case DocFormat.Html:
                    TextExtensions.WriteFile(staged, RichWriters.HtmlDocument(title, RichWriters.XhtmlBody(doc.Blocks)));
                    break;
                case DocFormat.Rtf:
                    File.WriteAllText(staged, RichWriters.Rtf(doc), Encoding.ASCII);
                    break;
                case DocFormat.Docx:
                    RichWriters.Docx(doc, staged);
                    break;
                case DocFormat.Odt:
                    RichWriters.Odt(doc, staged);
                    break;
                case DocFormat.Epub:
                    RichWriters.Epub(doc, title, staged);
                    break;
                case DocFormat.Pdf:
                    // 612 by 792 points is the US Letter page size.
                    Paginator.Pdf(doc, staged, 612f, 792f, 54f);
                    break;
            }
        });
    }
}
