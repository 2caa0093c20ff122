namespace ElraNex.Core.Model;

/// <summary>A square root, or an n-th root when <see cref="Index"/> is present.</summary>
public sealed class RootNode : MathNode
{
    public RootNode(bool withIndex = false)
    {
        Radicand = new RowNode { Parent = this };
        if (withIndex)
            Index = new RowNode { Parent = this };
    }

    public RowNode Radicand { get; }
    public RowNode? Index { get; }

    /// <summary>The index slot comes first, as it is written before the radicand.</summary>
    public override IEnumerable<MathNode> GetChildren()
    {
        if (Index is not null) yield return Index;
        yield return Radicand;
    }
}
