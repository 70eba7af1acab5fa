namespace GarroRex;

/// <summary>
/// The document format and the kinds of block a document is read into.
/// </summary>

public enum DocFormat { Docx, Md, Txt, Epub, Html, Pdf, Rtf, Odt }

/// <summary>
/// Paragraph is 0 and Code is 4; inserting a member renumbers those after it.
/// </summary>
public enum BlockKind { Paragraph, Heading, ListItem, Quote, Code }
