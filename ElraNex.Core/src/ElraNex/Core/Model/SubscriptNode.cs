/*
 * Holds a base row and an index row, both created empty and parented to this node; GetChildren
 * yields the base first.
 */
namespace ElraNex.Core.Model;

public sealed class SubscriptNode : MathNode
{
    public SubscriptNode()
    {
        Base = new RowNode { Parent = this };
        Index = new RowNode { Parent = this };
    }

    public RowNode Base { get; }
    public RowNode Index { get; }

    public override IEnumerable<MathNode> GetChildren() { yield return Base; yield return Index; }
}
