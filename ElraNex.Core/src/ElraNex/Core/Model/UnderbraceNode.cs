/*
 * Math node owning two rows, content and label, each parented to this node; GetChildren yields
 * content first, then label.
 */
using System.Collections.Generic;

namespace ElraNex.Core.Model;

public sealed class UnderbraceNode : MathNode
{
    public UnderbraceNode()
    {
        Content = new RowNode { Parent = this };
        Label = new RowNode { Parent = this };
    }
    public RowNode Content { get; }
    public RowNode Label { get; }
    public override IEnumerable<MathNode> GetChildren() { yield return Content; yield return Label; }
}
