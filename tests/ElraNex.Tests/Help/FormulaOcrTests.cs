using ElraNex.Core.Ocr;
using Xunit;

namespace ElraNex.Tests.Help;

[Collection(OllamaCollection.Name)]
public class FormulaOcrTests
{
    [Fact]
    public async Task The_runtime_check_reports_connectivity_when_no_server_answers()
    {
        string? standIn = Environment.GetEnvironmentVariable(OllamaFormulaOcr.BaseAddressVariable);
        // FreePort returns a loopback port that nothing was listening on when it was asked, so the
        // engine check cannot connect.
        Environment.SetEnvironmentVariable(OllamaFormulaOcr.BaseAddressVariable, $"http://127.0.0.1:{OllamaStandIn.FreePort()}");
        try
        {
            var result = await FormulaOcr.EnsureEngineAsync(null, TestContext.Current.CancellationToken, _ => Task.FromResult(true));

            Assert.False(result.IsReady);
            Assert.Equal(OllamaRuntimeFailure.Connectivity, result.Failure);
        }
        finally
        {
            Environment.SetEnvironmentVariable(OllamaFormulaOcr.BaseAddressVariable, standIn);
        }
    }

    [Fact]
    public void Replies_are_unescaped_without_breaking_latex_and_classified()
    {
        var (kind, content, caption) = OcrContentParser.ParseResponse(
            """{"kind": "formula", "content": "\\\\frac{1}{2} \\\\neq \\\\nu", "caption": "a fraction"}""");
        Assert.Equal(OcrContentKind.Formula, kind);
        Assert.Equal(@"\frac{1}{2} \neq \nu", content);
        Assert.Equal("a fraction", caption);

        Assert.Equal(OcrContentKind.Mixed, OcrContentParser.ParseResponse("The area is $\\pi r^2$ here.").Kind);
        // A reply whose content is a JSON object rather than a string is recognised as a raw JSON
        // dump.
        Assert.True(OcrContentParser.LooksLikeJsonDump("""{"content": {"latex": "x"}, "kind": "formula"}"""));
    }
}
