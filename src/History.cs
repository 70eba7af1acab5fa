using System.Text.Json;

namespace GarroRex;

/// <summary>
/// Everything the app has made, for finding it again.
///
/// Every action knows what it made — ActionResult.Outputs — so nothing needs
/// asking to tell us; with this list a file is one search box away instead of
/// somewhere in a folder the user already browsed past.
///
/// It records paths, not thumbnails.
/// </summary>
public sealed class History
{
    /// <summary>
    /// Newest entries are kept; the 1001st and older are dropped on the next record.
    /// </summary>
    public const int Limit = 1000;

    public static History Shared { get; } = new(Path.Combine(Prefs.ConfigDirectory, "library.json"));

    public sealed class Entry
    {
        /// <summary>
        /// The Id is what Remove matches on, so it must survive the JSON round trip; entries read
        /// from disk keep their saved Id.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public DateTime Date { get; set; } = DateTime.Now;
        public string Action { get; set; } = "";
        public List<string> Inputs { get; set; } = new();
        public List<string> Outputs { get; set; } = new();

        /// <summary>Outputs that still exist, for the ones about to be offered again.</summary>
        public List<string> ExistingOutputs => Outputs.Where(p => System.IO.File.Exists(p) || Directory.Exists(p)).ToList();

        /// <summary>The file it's about, in two words: its name and that it's one of a few.</summary>
        public string Title => Outputs.Count == 0 ? Action
            : Path.GetFileName(Outputs[0]) + (Outputs.Count == 1 ? "" : $" + {Outputs.Count - 1} more");
    }

    private readonly string file;
    private readonly object gate = new();
    private List<Entry> entries = new();

    public event Action? Changed;

    public History(string file)
    {
        this.file = file;
        try
        {
            if (System.IO.File.Exists(file))
                entries = JsonSerializer.Deserialize<List<Entry>>(System.IO.File.ReadAllText(file)) ?? new();
        }
        catch
        {
            entries = new(); // an unreadable log isn't worth a crash at launch
        }
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate while other threads record.
    /// </summary>
    public IReadOnlyList<Entry> Entries { get { lock (gate) return [.. entries]; } }

    /// <summary>One job, one entry — a merge of four files is one thing that happened, not four.</summary>
    public void Record(string action, IReadOnlyList<string> inputs, ActionResult result)
    {
        // Relative outputs are dropped; a job with no rooted output leaves no entry and raises no
        // Changed.
        var outputs = result.Outputs.Where(Path.IsPathRooted).ToList();
        if (outputs.Count == 0) return;

        lock (gate)
        {
            // Inserted at the front so the list stays newest-first and trimming from the end
            // removes the oldest.
            entries.Insert(0, new Entry { Action = action, Inputs = [.. inputs], Outputs = outputs });
            if (entries.Count > Limit) entries.RemoveRange(Limit, entries.Count - Limit);
            Save();
        }

        // Raised outside the lock so handlers that read Entries or Search don't run while it's
        // held.
        Changed?.Invoke();
    }

    /// <summary>Deleting a file deletes its memory of it; this one just forgets.</summary>
    public void Remove(IEnumerable<Guid> ids)
    {
        var gone = ids.ToHashSet();
        lock (gate) { entries.RemoveAll(e => gone.Contains(e.Id)); Save(); }
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (gate) { entries.Clear(); Save(); }
        Changed?.Invoke();
    }

    public List<Entry> Search(string query)
    {
        var words = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        lock (gate)
        {
            // An empty or all-space query returns everything.
            if (words.Length == 0) return [.. entries];
            return entries.Where(e =>
            {
                var text = string.Join(" ", new[] { e.Action }.Concat(e.Outputs).Concat(e.Inputs)).ToLowerInvariant();
                // Every word must appear somewhere in the action, outputs or inputs, in any order,
                // matched case-insensitively as substrings.
                return words.All(text.Contains);
            }).ToList();
        }
    }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Written to a side file then moved over the real one, so a crash mid-write leaves the
            // previous library intact.
            var temporary = file + ".tmp";
            System.IO.File.WriteAllText(temporary, JsonSerializer.Serialize(entries));
            System.IO.File.Move(temporary, file, overwrite: true);
        }
        catch (Exception e) { DebugLog.Write("library save: " + e.Message); }
    }
}
