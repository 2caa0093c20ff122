/*
 * Wraps one row slot, created empty with its Parent set to this node; GetChildren yields only that
 * row.
 */
namespace ElraNex.Core.Model;

/// <summary>Struck-through content.</summary>
public sealed class CancelNode : MathNode
{
    public CancelNode() => Content = new RowNode { Parent = this };

    public RowNode Content { get; }

    public override IEnumerable<MathNode> GetChildren() { yield return Content; }
}
