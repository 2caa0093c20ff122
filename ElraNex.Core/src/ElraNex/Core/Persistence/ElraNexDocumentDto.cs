/*
 * Models a stored .smate document as plain mutable property classes. A file header holds author,
 * title, creation date and the active line index, followed by an ordered list of lines. Each line
 * has a Kind string and formula, text or graph payload objects. Initializers such as Format
 * "elranex", Version 1 and Kind "formula" apply to any instance whose properties are left unset.
 */
using System.Collections.Generic;

namespace ElraNex.Core.Persistence;

/// <summary>
/// نموذج طبقة التخزين لملف المستند .smate.
/// </summary>
public sealed class ElraNexFileDto
{
    public string Format { get; set; } = "elranex";
    public int Version { get; set; } = 1;
    public string AuthorFirstName { get; set; }
    public string AuthorLastName { get; set; }
    public string DocumentTitle { get; set; }
    /// <summary>
    /// Kept as a string, while the metadata model uses a nullable date; this class holds no parsing
    /// or format rule for it.
    /// </summary>
    public string CreatedDate { get; set; }
    public int ActiveLineIndex { get; set; }
    public List<ElraNexLineDto> Lines { get; set; } = new();
}

public sealed class ElraNexLineDto
{
    public string Kind { get; set; } = "formula";
    public ElraNexNodeDto Content { get; set; }
    public ElraNexTextDto Text { get; set; }
    public ElraNexGraphDto Graph { get; set; }
}

public sealed class ElraNexTextDto
{
    public string FontSize { get; set; } = "Normal";
    /// <summary>
    /// Nullable, so a missing pixel size can be told apart from zero, next to the named FontSize.
    /// </summary>
    public double? FontSizePx { get; set; }
    public string FontFamily { get; set; }
    public string Alignment { get; set; } = "Left";
    public List<ElraNexTextRunDto> Runs { get; set; } = new();
}

public sealed class ElraNexTextRunDto
{
    public string Text { get; set; } = string.Empty;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
}

public sealed class ElraNexGraphDto
{
    public string Expression { get; set; } = string.Empty;
    public double XMin { get; set; } = -10;
    public double XMax { get; set; } = 10;
    public double? YMin { get; set; } = -10;
    public double? YMax { get; set; } = 10;
    /// <summary>
    /// PNG image bytes as Base64 text; null when no image is stored.
    /// </summary>
    public string? ImagePngBase64 { get; set; }
    public double? DisplayWidthPx { get; set; }
}

public sealed class ElraNexNodeDto
{
    /// <summary>
    /// One class carries the fields of every node shape; Type, defaulting to "row", tells them
    /// apart, and the child-node properties let nodes nest to any depth.
    /// </summary>
    public string Type { get; set; } = "row";
    public string Text { get; set; }
    public List<ElraNexNodeDto> Children { get; set; }
    public ElraNexNodeDto Numerator { get; set; }
    public ElraNexNodeDto Denominator { get; set; }
    public ElraNexNodeDto Radicand { get; set; }
    public ElraNexNodeDto Index { get; set; }
    public ElraNexNodeDto Base { get; set; }
    public ElraNexNodeDto Exponent { get; set; }
    public ElraNexNodeDto Content { get; set; }
    public string Open { get; set; }
    public string Close { get; set; }
    public bool WithIndex { get; set; }
    public int Rows { get; set; }
    public int Cols { get; set; }
    public List<ElraNexNodeDto> Cells { get; set; }
}
