/*
 * Models a document as a flat, ordered list of blocks, each holding formatted runs, and flattens
 * it to text. Block.Plain concatenates its runs' text with formatting dropped; RichDoc.PlainText
 * joins those per-block strings, and IsEmpty checks them for content.
 */
namespace GarroRex;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A formatted inline span. Bold/Italic/Link/Code are composable — a run
/// may be any combination. Deliberately one flat record (not a node tree).
/// </summary>
public sealed record Run(
    string Text,
    bool Bold = false,
    bool Italic = false,
    string? Link = null,
    bool Code = false);

/// <summary>
/// A formatted block: one paragraph/bullet/header/code-run/table-row with a
/// sequence of inline runs. Ordered = the bullet is numbered.
/// </summary>
public sealed class Block(BlockKind kind, List<Run> runs, int level = 0, bool ordered = false)
{
    public BlockKind Kind { get; } = kind;
    public int Level { get; } = level;
    public bool Ordered { get; } = ordered;
    public List<Run> Runs { get; } = runs;

    /// <summary>Concatenated plain text — no markup, clean for an assistant to reason over.</summary>
    public string Plain => string.Concat(Runs.Select(r => r.Text));
}

/// <summary>
/// A rich document: a flat, ordered sequence of blocks, each with
/// formatted runs. <see cref="PlainText"/> gives a clean text of the whole
/// thing and <see cref="IsEmpty"/> whether there's any content.
/// </summary>
public sealed class RichDoc
{
    /// <summary>
    /// Mutable list that callers fill directly; its order is the document order.
    /// </summary>
    public List<Block> Blocks { get; } = new();

    /// <summary>
    /// Returns a level-0, unordered paragraph with one unformatted run; it does not add the block
    /// to Blocks.
    /// </summary>
    public static Block Paragraph(string text) => new(BlockKind.Paragraph, new List<Run> { new(text) });

    /// <summary>
    /// Blocks "a" and "b" give "a\n\nb"; a document with no blocks gives "".
    /// </summary>
    public string PlainText => string.Join("\n\n", Blocks.Select(b => b.Plain));
    /// <summary>
    /// True for a document with no blocks, and when every block is whitespace-only.
    /// </summary>
    public bool IsEmpty => Blocks.All(b => string.IsNullOrWhiteSpace(b.Plain));
}
