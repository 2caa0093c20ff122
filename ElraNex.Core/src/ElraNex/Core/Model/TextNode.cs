namespace ElraNex.Core.Model;

/// <summary>A leaf: one symbol, digit, letter or operator (or a longer token such as "sin").</summary>
public sealed class TextNode(string text) : MathNode
{
    public string Text { get; set; } = text;

    public override IEnumerable<MathNode> GetChildren() => [];
}
