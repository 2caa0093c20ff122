/*
 * Plain data classes whose property names and defaults set the JSON shape of a saved document,
 * read and written with System.Text.Json. A file carries a format tag, a version, an active line
 * index, optional author, title and date strings, and a list of lines. Each line has a kind and
 * optional formula, text or graph payloads, and can nest further lines as columns. Formulas are
 * trees of node objects.
 */
using System.Text.Json.Serialization;

namespace ElraNex.Core.Persistence;

public sealed class ElraNexFileDto
{
    public string Format { get; set; } = "elranex";

    public int Version { get; set; } = 2;

    /// <summary>
    /// Defaults to 0; nothing here checks that it falls inside Lines.
    /// </summary>
    public int ActiveLineIndex { get; set; }

    public string? AuthorFirstName { get; set; }

    public string? AuthorLastName { get; set; }

    public string? DocumentTitle { get; set; }

    /// <summary>
    /// Kept as a string, so turning it into a date is up to the reader.
    /// </summary>
    public string? CreatedDate { get; set; }

    public List<ElraNexLineDto> Lines { get; set; } = [];
}

public sealed class ElraNexLineDto
{
    public string Kind { get; set; } = "formula";

    public ElraNexNodeDto? Content { get; set; }

    public ElraNexTextDto? Text { get; set; }

    public ElraNexGraphDto? Graph { get; set; }

    /// <summary>
    /// Makes lines recursive, so a document is a tree of lines rather than a flat list.
    /// </summary>
    public List<ElraNexLineDto>? Columns { get; set; }
}

public sealed class ElraNexTextDto
{
    public string FontSize { get; set; } = "Normal";

    public double? FontSizePx { get; set; }

    public string? FontFamily { get; set; }

    public string Alignment { get; set; } = "Left";

    public List<ElraNexTextRunDto> Runs { get; set; } = [];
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

    /// <summary>
    /// When the JSON omits these, the initializer values -10 and 10 stay; only an explicit null
    /// clears them, unlike the non-nullable X bounds.
    /// </summary>
    public double? YMin { get; set; } = -10;

    public double? YMax { get; set; } = 10;

    public string? ImagePngBase64 { get; set; }

    public double? DisplayWidthPx { get; set; }

    public string? DrawScene { get; set; }

    public string? SignChartScene { get; set; }
}

/// <summary>
/// One shape covers every node type; Type decides which of the properties below apply, and the
/// unused ones stay null, false or zero.
/// </summary>
public sealed class ElraNexNodeDto
{
    public string Type { get; set; } = "row";

    public string? Text { get; set; }

    public List<ElraNexNodeDto>? Children { get; set; }

    public ElraNexNodeDto? Numerator { get; set; }

    public ElraNexNodeDto? Denominator { get; set; }

    public ElraNexNodeDto? Radicand { get; set; }

    public ElraNexNodeDto? Index { get; set; }

    public ElraNexNodeDto? Base { get; set; }

    public ElraNexNodeDto? Exponent { get; set; }

    public ElraNexNodeDto? Content { get; set; }

    public string? Open { get; set; }

    public string? Close { get; set; }

    public bool WithIndex { get; set; }

    /// <summary>
    /// Nothing here ties Rows and Cols to the number of Cells.
    /// </summary>
    public int Rows { get; set; }

    public int Cols { get; set; }

    public List<ElraNexNodeDto>? Cells { get; set; }
}
