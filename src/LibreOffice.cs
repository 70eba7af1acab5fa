namespace GarroRex;

/// <summary>Renders documents through LibreOffice (<c>soffice --convert-to</c>), e.g. any printable
/// document to PDF.</summary>
public static class LibreOffice
{
    /// <summary>
    /// Setting GARROREX_NO_LIBREOFFICE to 1 makes the suite look absent even when installed. This
    /// is re-evaluated on every access.
    /// </summary>
    public static string? Path => Environment.GetEnvironmentVariable("GARROREX_NO_LIBREOFFICE") == "1" ? null
        : Shell.Find("soffice", "C:\\Program Files\\LibreOffice\\program\\soffice.exe", "C:\\Program Files (x86)\\LibreOffice\\program\\soffice.exe",
            "/usr/bin/soffice", "/usr/bin/libreoffice", "/usr/local/bin/soffice", "/opt/libreoffice/program/soffice", "/snap/bin/libreoffice",
            "/Applications/LibreOffice.app/Contents/MacOS/soffice");

    public static bool IsAvailable => Path != null;

    /// <summary>Convert <paramref name="input"/> into <paramref name="dir"/> using a private user
    /// profile (so it never trips over a running GUI instance). Returns the produced file's path.</summary>
    public static string ConvertTo(string input, string ext, string dir)
    {
        var binary = Path ?? throw new OrbitException("This needs LibreOffice — see the GarroRex README");
        // A fresh profile per call lets concurrent conversions run without sharing a profile lock.
        var profile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"garrorex-lo-{Guid.NewGuid():N}");
        try
        {
            // Slide decks need the Impress PDF filter named explicitly; other inputs let the suite
            // pick the filter from the extension.
            var target = ext == "pdf" && FileKinds.Of(input) == FileKind.Slides ? "pdf:impress_pdf_Export" : ext;
            Shell.Run(binary, ["-env:UserInstallation=" + new Uri(profile).AbsoluteUri, "--headless", "--norestore",
                "--convert-to", target, "--outdir", dir, input], null, TimeSpan.FromMinutes(5));
            // The output name is derived, not reported: input deck.pptx with ext pdf is expected
            // at dir/deck.pdf. A missing file is the only failure signal checked.
            var produced = System.IO.Path.Combine(dir, System.IO.Path.GetFileNameWithoutExtension(input) + "." + ext);
            return File.Exists(produced) ? produced : throw new OrbitException("LibreOffice couldn't convert " + System.IO.Path.GetFileName(input));
        }
        finally { Output.Discard(profile); }
    }

    /// <summary>Convert to a single output file.</summary>
    public static string Convert(string input, string ext, string output)
    {
        // Converting in a private directory keeps a same-named file beside the output from being
        // overwritten or mistaken for the result.
        var work = Output.TemporaryDirectory();
        try
        {
            var produced = ConvertTo(input, ext, work);
            return Output.Save(output, staged => File.Move(produced, staged));
        }
        finally { Output.Discard(work); }
    }
}
