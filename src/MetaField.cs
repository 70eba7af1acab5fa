/*
 * One metadata entry whose id, label and edit flag are fixed; only Value can change.
 */
namespace GarroRex;

public sealed class MetaField(string id, string label, string value, bool editable = true)
{
    public string Id { get; } = id;
    public string Label { get; } = label;
    public string Value { get; set; } = value;
    public bool Editable { get; } = editable;
}
