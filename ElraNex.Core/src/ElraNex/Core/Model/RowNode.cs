namespace ElraNex.Core.Model;

/// <summary>A horizontal sequence of nodes: the formula root and every slot of a structure.</summary>
public sealed class RowNode : MathNode
{
    public RowNode()
    {
        Children = new ChildList(this);
    }

    /// <summary>Adding or inserting a child sets its <see cref="MathNode.Parent"/> to this row.</summary>
    public IList<MathNode> Children { get; }

    public bool IsEmpty => Children.Count == 0;

    public void Add(MathNode node) => Children.Add(node);

    public override IEnumerable<MathNode> GetChildren() => Children;

    private sealed class ChildList(RowNode owner) : System.Collections.ObjectModel.Collection<MathNode>
    {
        protected override void InsertItem(int index, MathNode item)
        {
            ArgumentNullException.ThrowIfNull(item);
            item.Parent = owner;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, MathNode item)
        {
            ArgumentNullException.ThrowIfNull(item);
            item.Parent = owner;
            base.SetItem(index, item);
        }
    }
}
