/*
 * Math node owning one child row, created with its Parent set back to this node.
 */
using System.Collections.Generic;

namespace ElraNex.Core.Model;

public sealed class PhantomNode : MathNode
{
    public PhantomNode() { Content = new RowNode { Parent = this }; }
    public RowNode Content { get; }
    public override IEnumerable<MathNode> GetChildren() { yield return Content; }
}
