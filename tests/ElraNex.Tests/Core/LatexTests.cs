/*
 * Checks LatexImporter and LatexExporter against each other. A wide sample must import and export
 * back to the exact same string. A hand-built template tree must export and import back to the
 * same structure. Malformed input must fail with no content, and nesting past the importer's limit
 * must be refused.
 */
using System.Text.Json;
using ElraNex.Core.Export;
using ElraNex.Core.Import;
using ElraNex.Core.Model;
using ElraNex.Core.Persistence;
using Xunit;

namespace ElraNex.Tests.Core;

public class LatexTests
{
    [Fact]
    public void Latex_imports_to_the_tree_that_exports_back_to_it()
    {
        const string latex = @"\frac{a}{b}+x^{2}-y_{1}+\sqrt{x}+\sqrt[3]{y}+\left(x+1\right)^{2}+\left|x\right|+\cancel{z}"
            + @"+\begin{pmatrix}a & b \\ c & d\end{pmatrix}+\begin{cases}x+y=1 \\ x-y=0\end{cases}"
            + @"+\sin\left(\alpha\right)\cdot\sum_{i=1}^{n}i\leq\infty";

        var result = LatexImporter.TryParse(latex);

        Assert.True(result.Success, result.Error);
        var row = result.Content!;
        Assert.IsType<FractionNode>(row.Children[0]);
        // The cases environment imports as a MatrixNode whose opening delimiter is '{'.
        Assert.Equal('{', Assert.IsType<MatrixNode>(row.Children.Single(n => n is MatrixNode { Open: '{' })).Open);
        // Exact string equality means the exporter writes this sample in precisely the form it was
        // read from.
        Assert.Equal(latex, LatexExporter.ToLatex(row));
    }

    [Fact]
    public void A_template_tree_exports_to_latex_that_imports_to_the_same_tree()
    {
        // ∫ with a lower bound in a subscript inside a power, an empty slot, a word node, a fence.
        var integral = new PowerNode();
        var lower = new SubscriptNode();
        lower.Base.Add(new TextNode("∫"));
        lower.Index.Add(new TextNode("0"));
        integral.Base.Add(lower);
        // An empty exponent slot, as a template would leave it.
        integral.Exponent.Add(new RowNode());
        var fence = new FenceNode('(', ')');
        fence.Content.Add(new TextNode("x"));
        var row = new RowNode();
        foreach (var node in new MathNode[] { integral, new TextNode("f"), fence, new TextNode("dx"), new TextNode("−"), new RowNode() })
            row.Add(node);

        var back = LatexImporter.TryParse(LatexExporter.ToLatex(row));

        Assert.True(back.Success, back.Error);
        // Structure and text are compared through the JSON of the serializer's node DTOs.
        Assert.Equal(Json(row), Json(back.Content!));
    }

    [Theory]
    [InlineData(@"x+\unknowncommand{y}")]
    [InlineData(@"\frac{a}{b")]
    [InlineData(@"\left(x")]
    public void Unknown_commands_and_unbalanced_latex_fail_cleanly(string latex)
    {
        var result = LatexImporter.TryParse(latex);

        // A failed parse also returns no content.
        Assert.False(result.Success);
        Assert.Null(result.Content);
    }

    [Fact]
    public void Nesting_beyond_the_limit_fails_instead_of_building_an_unsavable_tree()
    {
        var depth = LatexImporter.MaxNestingDepth;
        // depth pairs of braces around "x" is one level too many.
        var tooDeep = string.Concat(Enumerable.Repeat("{", depth)) + "x" + string.Concat(Enumerable.Repeat("}", depth));

        Assert.False(LatexImporter.TryParse(tooDeep).Success);
        // A far deeper chain of square roots must be refused too.
        Assert.False(LatexImporter.TryParse(string.Concat(Enumerable.Repeat(@"\sqrt", 100_000)) + "x").Success);
        // Removing one pair of braces parses, so the limit is exactly MaxNestingDepth.
        Assert.True(LatexImporter.TryParse(tooDeep[1..^1]).Success);
    }

    private static string Json(RowNode row) => JsonSerializer.Serialize(ElraNexDocumentSerializer.ToNodeDto(row));
}
