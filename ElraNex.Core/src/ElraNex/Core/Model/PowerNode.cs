/*
 * Holds a base row and an exponent row, both created empty and parented to this node; GetChildren
 * yields the base first.
 */
namespace ElraNex.Core.Model;

public sealed class PowerNode : MathNode
{
    public PowerNode()
    {
        Base = new RowNode { Parent = this };
        Exponent = new RowNode { Parent = this };
    }

    public RowNode Base { get; }
    public RowNode Exponent { get; }

    public override IEnumerable<MathNode> GetChildren() { yield return Base; yield return Exponent; }
}
