/*
 * Tests the document file format. A mixed document saved to a temporary file must reload to
 * identical bytes and structure. The default save path is derived from the metadata. Malformed
 * JSON is rejected with a specific exception type for each kind of fault. A formula nested past
 * the serializer's depth limit cannot be turned into bytes at all.
 */
using System.Text.Json;
using ElraNex.Core.Import;
using ElraNex.Core.Model;
using ElraNex.Core.Persistence;
using Xunit;

namespace ElraNex.Tests.Core;

public class DocumentFileTests
{
    [Fact]
    public void A_document_with_formula_text_graph_lines_and_two_columns_saves_and_loads_back_equal()
    {
        var document = new MathDocument { Metadata = { Title = "Limits", AuthorFirstName = "Ada", CreatedDate = new DateOnly(2025, 3, 4) } };
        // ReplaceCell(0, 0) fills the first cell of the first band, which a new document already
        // has.
        document.ReplaceCell(0, 0, new DocumentLine { Content = LatexImporter.TryParse(@"\lim_{x\to 0}\frac{\sin x}{x}=1").Content! });
        var text = new FormattedText { FontSize = TextFontSizeKind.Title, Alignment = TextAlign.Center, FontSizePx = 22 };
        text.Append("Plain and bold", new TextRunStyle());
        // "Plain and " is 10 characters, so styling characters 10 to 13 makes just "bold" bold and
        // splits the text into the two runs checked after loading.
        text.ApplyStyle(10, 4, s => s with { Bold = true });
        document.InsertBand(1, new DocumentBand(DocumentLine.CreateText(text)));
        // A second cell in band 1 beside the text gives the band sizes 1, 2, 1, 1 asserted below;
        // in the flat Lines list this cell is index 2.
        Assert.True(document.InsertCellAfter(1, 0, new DocumentLine { Content = LatexImporter.TryParse("y=2x").Content! }));
        // The imported graph carries four raw image bytes and a JSON draw scene, so the reloaded
        // Lines[3] must report a draw scene and no sign chart scene.
        document.InsertBand(2, new DocumentBand(DocumentLine.CreateGraph(
            EmbeddedGraph.FromImportedImage([137, 80, 78, 71], "Triangle", """{"version":1,"points":[{"x":0,"y":1}]}"""))));
        // A function graph built with a null argument, expected to reload with YMin still null
        // rather than a number.
        document.InsertBand(3, new DocumentBand(DocumentLine.CreateGraph(new EmbeddedGraph("x^2", -5, 5, null, 3, displayWidthPx: 400))));
        document.ActiveLineIndex = 2;
        // A unique temporary name with the document extension; the finally block deletes it even
        // when an assertion throws.
        var path = Path.Combine(Path.GetTempPath(), $"elranex-{Guid.NewGuid():N}.smate");

        try
        {
            ElraNexDocumentSerializer.Save(document, path);
            var loaded = ElraNexDocumentSerializer.Load(path);

            // Comparing the re-serialized bytes of both documents catches any loss or change,
            // beyond the individual fields checked after it.
            Assert.Equal(ElraNexDocumentSerializer.ToBytes(document), ElraNexDocumentSerializer.ToBytes(loaded));
            Assert.Equal([1, 2, 1, 1], loaded.Bands.Select(b => b.Count));
            Assert.Equal(["Plain and ", "bold"], loaded.Lines[1].Text!.Runs.Select(r => r.Text));
            Assert.True(loaded.Lines[1].Text!.Runs[1].Style.Bold);
            Assert.True(loaded.Lines[3].Graph!.HasDrawScene);
            Assert.False(loaded.Lines[3].Graph!.HasSignChartScene);
            Assert.Null(loaded.Lines[4].Graph!.YMin);
            Assert.Equal(2, loaded.ActiveLineIndex);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void An_untitled_document_gets_its_default_name_from_the_core_string_table()
    {
        // No title is set, so the name falls back to the untitled word, then the last name in
        // parentheses, then the created date as year, month and day digits.
        var path = DocumentSaveLocations.BuildDefaultFilePath(new DocumentMetadata { AuthorLastName = "Lovelace", CreatedDate = new DateOnly(2025, 3, 4) });

        Assert.Equal("Untitled_(Lovelace)_20250304.smate", Path.GetFileName(path));
        Assert.True(ElraNexDocumentSerializer.IsElraNexDocumentPath(path));
    }

    /// <summary>
    /// Truncated JSON surfaces as the parser's JsonException, a wrong format tag and an unknown
    /// node type as InvalidDataException, and image data that is not valid Base64 as
    /// FormatException.
    /// </summary>
    [Theory]
    [InlineData("""{"format":"elranex","version":2,"lines":[{"kind":"formula","con""", typeof(JsonException))]
    [InlineData("""{"format":"other","lines":[]}""", typeof(InvalidDataException))]
    [InlineData("""{"format":"elranex","lines":[{"kind":"formula","content":{"type":"hologram"}}]}""", typeof(InvalidDataException))]
    [InlineData("""{"format":"elranex","lines":[{"kind":"graph","graph":{"imagePngBase64":"**"}}]}""", typeof(FormatException))]
    public void A_damaged_file_fails_with_an_invalid_file_error(string json, Type expected)
    {
        using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json));

        // Record.Exception returns null instead of throwing, so a load that wrongly succeeds makes
        // the type check below fail; IsAssignableFrom also accepts subclasses.
        var error = Record.Exception(() => ElraNexDocumentSerializer.Load(stream));

        Assert.IsAssignableFrom(expected, error);
    }

    [Fact]
    public void Saving_a_formula_nested_past_the_limit_reports_the_nesting_message()
    {
        var root = new RowNode();
        var slot = root;
        // Each fraction goes into the previous fraction's numerator, so the chain is MaxNodeDepth
        // fractions deep below the root row, too deep to save.
        for (var i = 0; i < ElraNexDocumentSerializer.MaxNodeDepth; i++)
        {
            var fraction = new FractionNode();
            slot.Add(fraction);
            slot = fraction.Numerator;
        }

        var document = new MathDocument();
        document.ReplaceCell(0, 0, new DocumentLine { Content = root });

        // Serialization must throw InvalidOperationException carrying exactly the serializer's
        // nesting message.
        var error = Assert.Throws<InvalidOperationException>(() => ElraNexDocumentSerializer.ToBytes(document));
        Assert.Equal(ElraNexDocumentSerializer.NestingLimitMessage, error.Message);
    }
}
