using System.Collections.Generic;
using System.Threading.Tasks;

namespace GarroRex;

/// <summary>
/// The work an action does on a list of files.
/// </summary>
public delegate Task<ActionResult> ActionWork(IReadOnlyList<string> files);
