using ElraNex.Core.Export;
using ElraNex.Core.Ocr;
using SkiaSharp;
using Xunit;

namespace ElraNex.Tests.Help;

[Collection(OllamaCollection.Name)]
public class FormulaOcrTests
{
    private const string Printed = "HELLO WORLD 42";

    [Fact]
    public async Task Ocr_of_a_rendered_image_of_printed_text_returns_the_text()
    {
        var result = await FormulaOcr.RecognizeBytesAsync(RenderText(Printed), ".png", null, TestContext.Current.CancellationToken);

        Assert.Equal(FormulaOcrStatus.Success, result.Status);
        Assert.Contains(Printed, result.Latex);
        Assert.Equal(OcrContentKind.Text, result.ContentKind);
    }

    [Fact]
    public async Task Ocr_of_a_pdf_page_renders_the_page_and_reads_it()
    {
        using var pdf = new MemoryStream();
        using (var document = SKDocument.CreatePdf(pdf))
        {
            DrawText(document.BeginPage(420, 200), Printed);
            document.EndPage();
            document.BeginPage(420, 200);
            document.EndPage();
        }
        byte[] bytes = pdf.ToArray();

        Assert.Equal(2, PdfPageRasterizer.GetPageCount(bytes));
        byte[] png = PdfPageRasterizer.RenderPagePng(bytes, 0, 1200);
        using (var page = SKBitmap.Decode(png))
            Assert.Equal(1200, page.Width);
        var result = await FormulaOcr.RecognizeBytesAsync(png, ".png", null, TestContext.Current.CancellationToken);
        Assert.Contains(Printed, result.Latex);
    }

    [Fact]
    public async Task The_runtime_check_reports_connectivity_when_no_server_answers()
    {
        string? standIn = Environment.GetEnvironmentVariable(OllamaFormulaOcr.BaseAddressVariable);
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
        Assert.True(OcrContentParser.LooksLikeJsonDump("""{"content": {"latex": "x"}, "kind": "formula"}"""));
    }

    private static byte[] RenderText(string text)
    {
        using var bitmap = new SKBitmap(420, 100);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            DrawText(canvas, text);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static void DrawText(SKCanvas canvas, string text)
    {
        using var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), 40);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        canvas.DrawText(text, 20, 65, font, paint);
    }
}
