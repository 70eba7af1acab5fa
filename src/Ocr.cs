using System.Text;
using System.Text.RegularExpressions;
using ImageMagick;

namespace GarroRex;

/// <summary>Text recognition through Tesseract, in the languages Prefs.OcrLanguages names.</summary>
public static class Ocr
{
    public static string? Path => Shell.Find("tesseract", "C:\\Program Files\\Tesseract-OCR\\tesseract.exe",
        "/usr/bin/tesseract", "/usr/local/bin/tesseract", "/opt/homebrew/bin/tesseract");

    public static bool IsAvailable => Path != null;

    public static string Recognize(MagickImage image) => Run(image);

    /// <summary>The pixel boxes of the words SensitiveText marks; a range over several words covers each.</summary>
    public static List<PixelRect> SensitiveBoxes(MagickImage image)
    {
        // The words are joined into one text, each remembering where it starts, so the ranges found
        // in the text lead back to the words.
        var text = new StringBuilder();
        var words = new List<(int Start, int End, PixelRect Box)>();
        string? line = null;
        foreach (var row in Run(image, "tsv").Split('\n').Skip(1))
        {
            var cells = row.TrimEnd('\r').Split('\t');
            if (cells.Length < 12 || cells[0] != "5" || cells[11].Trim().Length == 0) continue;
            var lineKey = string.Join(".", cells[1..5]);
            if (text.Length > 0) text.Append(lineKey == line ? ' ' : '\n');
            line = lineKey;
            var start = text.Length;
            text.Append(cells[11].Trim());
            words.Add((start, text.Length, new PixelRect(int.Parse(cells[6]), int.Parse(cells[7]), int.Parse(cells[8]), int.Parse(cells[9]))));
        }

        var boxes = new List<PixelRect>();
        foreach (var (start, length) in SensitiveText.Ranges(text.ToString()))
            boxes.AddRange(words.Where(w => w.Start < start + length && w.End > start).Select(w => w.Box));
        return boxes.Distinct().ToList();
    }

    /// <summary>Runs tesseract on the picture; "tsv" asks for the word boxes instead of the text.</summary>
    static string Run(MagickImage image, string? config = null)
    {
        var tesseract = Path ?? throw new OrbitException("This needs Tesseract OCR — install it from your package manager (e.g. sudo apt install tesseract-ocr)");
        var temp = Output.TemporaryDirectory();
        try
        {
            var input = System.IO.Path.Combine(temp, "page.png");
            image.Write(input, MagickFormat.Png);
            List<string> args = [input, "stdout", "-l", Prefs.Current.OcrLanguages];
            if (config != null) args.Add(config);
            return Shell.Run(tesseract, args, temp, TimeSpan.FromMinutes(5));
        }
        finally { Output.Discard(temp); }
    }
}

/// <summary>Finds personal information in text: e-mail addresses, phone numbers, card numbers and IBANs.</summary>
public static class SensitiveText
{
    static readonly Regex Email = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}");
    static readonly Regex Iban = new(@"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]){11,30}\b");
    static readonly Regex Card = new(@"(?<![\d-])\d(?:[ -]?\d){12,18}(?![\d-])");
    static readonly Regex Phone = new(@"(?<![\w+])(?:\+\d{1,3}[ .-]?)?(?:\(\d{1,4}\)[ .-]?)?\d{2,4}(?:[ .-]?\d{2,4}){1,4}(?![\w-])");

    /// <summary>Where each piece starts and how long it is, in the order of the text; a piece found
    /// by an earlier kind is not claimed again by a later one.</summary>
    public static List<(int Start, int Length)> Ranges(string text)
    {
        var found = new List<(int Start, int Length)>();
        void Add(Regex pattern, Func<string, bool> accept)
        {
            foreach (Match m in pattern.Matches(text))
                if (accept(m.Value) && !found.Any(f => f.Start < m.Index + m.Length && m.Index < f.Start + f.Length))
                    found.Add((m.Index, m.Length));
        }
        Add(Email, _ => true);
        Add(Iban, v => IbanValid(v.Replace(" ", "")));
        Add(Card, v => Luhn(Digits(v)));
        // Nine to fifteen digits: shorter runs are dates, times and amounts more often than phones.
        Add(Phone, v => Digits(v).Length is >= 9 and <= 15);
        return found.OrderBy(f => f.Start).ToList();
    }

    static string Digits(string s) => new(s.Where(char.IsAsciiDigit).ToArray());

    /// <summary>The card check: from the right, every second digit doubled, and the sum a multiple of ten.</summary>
    static bool Luhn(string digits)
    {
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
        {
            var d = digits[digits.Length - 1 - i] - '0';
            if (i % 2 == 1 && (d *= 2) > 9) d -= 9;
            sum += d;
        }
        return sum % 10 == 0;
    }

    /// <summary>The IBAN check: the first four characters moved to the end, letters as 10–35, mod 97 is 1.</summary>
    static bool IbanValid(string iban)
    {
        var remainder = 0;
        foreach (var c in iban[4..] + iban[..4])
        {
            var value = char.IsAsciiDigit(c) ? c - '0' : c - 'A' + 10;
            remainder = (value > 9 ? remainder * 100 : remainder * 10) + value;
            remainder %= 97;
        }
        return remainder == 1;
    }
}
