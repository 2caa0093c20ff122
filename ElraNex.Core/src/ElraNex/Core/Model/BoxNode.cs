/*
 * A leaf math node that stores an orbital kind and has no children.
 */
namespace ElraNex.Core.Model;

public sealed class BoxNode(OrbitalKind kind = OrbitalKind.Single) : MathNode
{
   public OrbitalKind Kind => kind;

   public override IEnumerable<MathNode> GetChildren() => [];
}
