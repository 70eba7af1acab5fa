namespace GarroRex;

/// <summary>Presentation slides into a PDF of the deck, or one image per slide, via LibreOffice.</summary>
public static class SlideTools
{
    public static Task<string> Convert(string path, SlideFormat format) => Task.Run(() =>
    {
        if (!LibreOffice.IsAvailable) throw new OrbitException("Slides need LibreOffice — see the GarroRex README");
        if (format == SlideFormat.Pdf) return LibreOffice.Convert(path, "pdf", Output.For(path, "pdf", null));
        var work = Output.TemporaryDirectory();
        try
        {
            // The intermediate PDF lives in the work directory and is deleted after rendering;
            // slides are rasterised at 144 per the PdfTools call.
            return PdfTools.ToImages(LibreOffice.ConvertTo(path, "pdf", work),
                format == SlideFormat.Png ? ImageFormats.Png : ImageFormats.Jpg, 144, path);
        }
        finally { Output.Discard(work); }
    });
}
