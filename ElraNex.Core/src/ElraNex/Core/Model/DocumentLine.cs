namespace ElraNex.Core.Model;

public enum DocumentLineKind
{
    Formula,
    Text,
    Separator,
    Graph,
}

/// <summary>One line of a sheet: a formula, a text, a separator or an embedded graph.</summary>
public sealed class DocumentLine
{
    public DocumentLineKind Kind { get; set; } = DocumentLineKind.Formula;

    /// <summary>The formula root (empty for other kinds).</summary>
    public RowNode Content { get; set; } = new();

    /// <summary>The text of a text line, or the label of a separator (null for other kinds).</summary>
    public FormattedText? Text { get; set; }

    public EmbeddedGraph? Graph { get; set; }

    public bool IsFormula => Kind == DocumentLineKind.Formula;
    public bool IsText => Kind == DocumentLineKind.Text;
    public bool IsSeparator => Kind == DocumentLineKind.Separator;
    public bool HasGraph => Kind == DocumentLineKind.Graph && Graph is not null;

    public static DocumentLine CreateText(FormattedText? text = null) =>
        new() { Kind = DocumentLineKind.Text, Text = text ?? new FormattedText() };

    public static DocumentLine CreateSeparator(FormattedText? label = null) =>
        new() { Kind = DocumentLineKind.Separator, Text = label ?? new FormattedText() };

    public static DocumentLine CreateGraph(EmbeddedGraph graph) => new() { Kind = DocumentLineKind.Graph, Graph = graph };
}
