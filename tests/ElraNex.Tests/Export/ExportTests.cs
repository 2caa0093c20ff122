/*
 * Exports a small fixed sheet, and a long plain one, to PDF and Word, then reads the results back.
 * For PDF it uses the pdftotext tool, and for Word it uses the Open XML SDK and its validator. The
 * sheet mixes a formula, formatted text, an embedded sign-chart image and a two-column band. This
 * lets the tests check that text lines survive as text, that page breaks lose nothing, and that
 * the formula and graph become pictures.
 */
using System.Diagnostics;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using ElraNex.Core.Export;
using ElraNex.Core.Model;
using ElraNex.Core.Plotting;
using Xunit;

namespace ElraNex.Tests.Export;

public class ExportTests
{
    /// <summary>
    /// Four bands: the formula y = 1/x built from nodes, a text line with a bold run, a sign-chart
    /// graph with a filled zero at 0.5 rendered as a 360×180 PNG, and one band with two text lines
    /// side by side.
    /// </summary>
    private static MathDocument Sheet()
    {
        var formula = new DocumentLine();
        var fraction = new FractionNode();
        fraction.Numerator.Add(new TextNode("1"));
        fraction.Denominator.Add(new TextNode("x"));
        formula.Content.Add(new TextNode("y"));
        formula.Content.Add(new TextNode("="));
        formula.Content.Add(fraction);

        var text = new FormattedText();
        text.Runs.Add(new TextRun("Study the sign of ", new TextRunStyle()));
        text.Runs.Add(new TextRun("every factor", new TextRunStyle { Bold = true }));
        var chart = SignChartOps.AddZero(SignChartScene.CreateDefault(), 0.5, SignZeroStyle.Filled, "0");
        var graph = new EmbeddedGraph("Sign chart", 0, 1, null, null, SignChartImageRenderer.RenderPng(chart, 360, 180));

        var document = new MathDocument { Metadata = { Title = "Signs", AuthorFirstName = "Ada", AuthorLastName = "Byron" } };
        document.SetBands([new DocumentBand(formula), new DocumentBand(DocumentLine.CreateText(text)), new DocumentBand(DocumentLine.CreateGraph(graph)),
            new DocumentBand([DocumentLine.CreateText(Plain("Left column")), DocumentLine.CreateText(Plain("Right column"))])]);
        return document;
    }

    private static FormattedText Plain(string value)
    {
        var text = new FormattedText();
        text.Runs.Add(new TextRun(value, new TextRunStyle()));
        return text;
    }

    /// <summary>The text pdftotext reads from the document's PDF; pages end in a form feed.</summary>
    private static string PdfText(MathDocument document)
    {
        // The PDF goes to a uniquely named temp file because pdftotext reads from a path.
        var path = Path.Combine(Path.GetTempPath(), $"elranex-test-{Guid.NewGuid():N}.pdf");
        using (var file = File.Create(path))
        {
            PdfExporter.Export(document, file, 20f);
        }

        var text = PdfText(path);
        File.Delete(path);
        return text;
    }

    /// <summary>The text pdftotext reads from a PDF file.</summary>
    internal static string PdfText(string path)
    {
        // The "-" argument makes pdftotext write to standard output. The output is read to the end
        // before WaitForExit, so a full pipe cannot block the child process.
        var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", [path, "-"]) { RedirectStandardOutput = true })!;
        var text = pdftotext.StandardOutput.ReadToEnd();
        pdftotext.WaitForExit();
        return text;
    }

    [Fact]
    public void A_sheet_exports_to_a_pdf_whose_text_holds_its_text_lines()
    {
        var text = PdfText(Sheet());
        Assert.Contains("Study the sign of every factor", text);
        Assert.Contains("Left column", text);
        Assert.Contains("Right column", text);
        Assert.Contains("Ada Byron", text);
    }

    [Fact]
    public void A_long_sheet_breaks_across_pages_without_losing_a_line()
    {
        var document = new MathDocument();
        document.SetBands(Enumerable.Range(1, 90).Select(i => new DocumentBand(DocumentLine.CreateText(Plain($"Line {i} end")))));

        var text = PdfText(document);

        // pdftotext ends every page with a form feed, so more than one form feed means at least
        // two pages.
        Assert.True(text.Count(c => c == '\f') > 1);
        Assert.All(Enumerable.Range(1, 90), i => Assert.Contains($"Line {i} end", text));
    }

    [Fact]
    public void A_sheet_exports_to_a_docx_that_opens_and_holds_its_lines()
    {
        using var stream = new MemoryStream();
        WordExporter.Export(Sheet(), stream, 20f);
        stream.Position = 0;

        using var word = WordprocessingDocument.Open(stream, false);
        // The validator's errors are joined into one string. An empty string means the document is
        // valid, and on failure the assertion message lists each error with its XPath.
        Assert.Equal("", string.Join("\n", new OpenXmlValidator().Validate(word).Select(e => e.Description + " @ " + e.Path?.XPath)));
        var body = word.MainDocumentPart!.Document!.Body!;
        Assert.Contains("Study the sign of every factor", body.InnerText);
        Assert.Contains("Right column", body.InnerText);
        // The formula and the graph are pictures.
        Assert.Equal(2, word.MainDocumentPart.ImageParts.Count());
        Assert.Equal("Signs", word.PackageProperties.Title);
    }
}
