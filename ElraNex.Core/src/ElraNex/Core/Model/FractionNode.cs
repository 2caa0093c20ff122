/*
 * Holds two row slots, numerator and denominator, each created empty with its Parent set to this
 * node; GetChildren yields numerator first.
 */
namespace ElraNex.Core.Model;

public sealed class FractionNode : MathNode
{
    public FractionNode()
    {
        Numerator = new RowNode { Parent = this };
        Denominator = new RowNode { Parent = this };
    }

    public RowNode Numerator { get; }
    public RowNode Denominator { get; }

    public override IEnumerable<MathNode> GetChildren() { yield return Numerator; yield return Denominator; }
}
