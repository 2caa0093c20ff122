namespace ElraNex.Core.Model;

/// <summary>
/// A node of the formula tree. Rows hold nodes; structures (fraction, power, root, …) hold rows,
/// their slots.
/// </summary>
public abstract class MathNode
{
    public MathNode? Parent { get; set; }

    /// <summary>The child nodes in reading order (for a structure: its slots).</summary>
    public abstract IEnumerable<MathNode> GetChildren();
}
