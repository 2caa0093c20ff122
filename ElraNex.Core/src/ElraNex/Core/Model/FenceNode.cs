namespace ElraNex.Core.Model;

/// <summary>Delimiters around a row: ( ), [ ], { }, | | and others; '.' is an invisible side.</summary>
public sealed class FenceNode : MathNode
{
    public FenceNode(char open, char close)
    {
        Open = open;
        Close = close;
        Content = new RowNode { Parent = this };
    }

    public char Open { get; }
    public char Close { get; }
    public RowNode Content { get; }

    public override IEnumerable<MathNode> GetChildren() { yield return Content; }
}
