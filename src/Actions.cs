using System.Collections.Generic;
using System.Threading.Tasks;

namespace GarroRex;

/// <summary>
/// The work an action does on a list of files.
/// </summary>
public delegate Task<ActionResult> ActionWork(IReadOnlyList<string> files);

/// <summary>
/// What an action reports: the message shown, and the paths it made.
/// </summary>
public sealed record ActionResult(string Message, IReadOnlyList<string> Outputs)
{
    public ActionResult(string message) : this(message, []) { }

    /// <summary>One file is named, several are counted.</summary>
    public static ActionResult Saved(IReadOnlyList<string> outputs)
        => new(outputs.Count == 1 ? $"Saved {Path.GetFileName(outputs[0])}" : $"Saved {outputs.Count} files", outputs);
}
