/*
 * Builds a .docx with the Open XML SDK. The package gets a title and creator, then the body gets a
 * paragraph for each single-cell band or a one-row borderless table for each multi-cell band. The
 * section properties for A4 size and margins are appended last, after all content. One Writer
 * turns lines into paragraphs for the whole document, adding each picture as a PNG image part with
 * an id that keeps rising. Sizes use three units: twips (1/20 point) for page and table, EMU for
 * drawings, and 96-dpi pixels that 0.75 turns into points.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ElraNex.Core.Model;
using SkiaSharp;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace ElraNex.Core.Export;

/// <summary>
/// Writes a document as an A4 .docx: text lines as paragraphs with their runs (bold, italic,
/// underline, size, font, alignment), formula lines as pictures drawn by
/// <see cref="FormulaImageRenderer"/> with their LaTeX as description, graph lines as their
/// images, separators as a bottom rule; the cells of a band side by side in a borderless table.
/// </summary>
public static class WordExporter
{
    private const long EmuPerPoint = 12700;
    /// <summary>
    /// Passed to FormulaImageRenderer as the supersampling factor for formula pictures.
    /// </summary>
    private const float Supersample = 3f;

    public static void Export(MathDocument document, Stream output, float formulaFontSize)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(output);
        using var word = WordprocessingDocument.Create(output, WordprocessingDocumentType.Document);
        word.PackageProperties.Title = DocumentChrome.FormatDocumentTitle(document.Metadata);
        word.PackageProperties.Creator = DocumentChrome.FormatAuthorName(document.Metadata);
        var main = word.AddMainDocumentPart();
        var body = new Body();
        main.Document = new Document(body);
        // A single Writer serves every band, so picture ids stay unique across the document.
        var writer = new Writer(main, Math.Max(1f, formulaFontSize));
        foreach (var band in document.Bands)
        {
            // A one-cell band is a plain paragraph at the full content width, without a table.
            if (band.Count == 1)
            {
                body.Append(writer.Paragraph(band[0], ExportPageMetrics.ContentWidthPoints));
                continue;
            }

            // Unlike the PDF, no gap is taken out: two cells each get half the content width,
            // given in twips.
            var cellWidth = ExportPageMetrics.ContentWidthPoints / band.Count;
            var row = new TableRow();
            foreach (var cell in band.Cells)
            {
                row.Append(new TableCell(
                    new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = Twips(cellWidth).ToString() }),
                    writer.Paragraph(cell, cellWidth)));
            }

            // A Pct width of 5000 is 100%, since the unit is a fiftieth of a percent. Fixed layout
            // keeps the grid's column widths.
            body.Append(new Table(new TableProperties(
                    new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" },
                    new TableLayout { Type = TableLayoutValues.Fixed }),
                new TableGrid(band.Cells.Select(_ => new GridColumn { Width = Twips(cellWidth).ToString() })),
                row));
            // Word needs a paragraph between tables and before the section's end.
            body.Append(new Paragraph());
        }

        // PageMargin's Left and Right are unsigned while Top and Bottom are signed, hence the
        // separate value.
        var margin = (UInt32Value)(uint)Twips(ExportPageMetrics.MarginPoints);
        body.Append(new SectionProperties(
            new PageSize { Width = (uint)Twips(ExportPageMetrics.PageWidthPoints), Height = (uint)Twips(ExportPageMetrics.PageHeightPoints) },
            new PageMargin { Top = Twips(ExportPageMetrics.MarginPoints), Bottom = Twips(ExportPageMetrics.MarginPoints), Left = margin, Right = margin }));
        main.Document.Save();
    }

    /// <summary>
    /// One point is 20 twips, rounded, so 10.3 points gives 206.
    /// </summary>
    private static int Twips(float points) => (int)Math.Round(points * 20);

    private sealed class Writer(MainDocumentPart main, float formulaFontSize)
    {
        private uint _pictureId;

        public Paragraph Paragraph(DocumentLine line, float widthPoints)
        {
            if (line.IsText && line.Text is { } text)
            {
                return Text(text);
            }

            if (line.IsSeparator)
            {
                return new Paragraph(new ParagraphProperties(new ParagraphBorders(
                    new BottomBorder { Val = BorderValues.Single, Size = 6, Space = 1, Color = "8A9AAB" })));
            }

            if (line.HasGraph)
            {
                var graph = line.Graph!;
                // When the bytes are missing or do not decode, the expression is written in
                // italics instead.
                if (graph.ImagePng is not { Length: > 0 } png || SKImage.FromEncodedData(png) is not { } image)
                {
                    // A function graph without a picture is written as its expression.
                    return new Paragraph(new Run(new RunProperties(new Italic()), new Text(graph.Expression) { Space = SpaceProcessingModeValues.Preserve }));
                }

                // The decoded image is used only for its size and then disposed; the PNG bytes
                // themselves are embedded.
                using (image)
                {
                    // The column width divided by 0.75 is in 96-dpi pixels, so a 300-point column
                    // caps the picture at 400 pixels.
                    var widthPx = Math.Min((float)graph.ResolveDisplayWidthPx(image.Width), widthPoints / 0.75f);
                    return new Paragraph(Picture(png, widthPx, widthPx * image.Height / image.Width, graph.Expression));
                }
            }

            // An empty formula becomes an empty paragraph, with no picture.
            if (line.Content.IsEmpty)
            {
                return new Paragraph();
            }

            var bytes = FormulaImageRenderer.RenderTransparentPng(line.Content, formulaFontSize, SKColors.Black, Supersample, out var width, out var height);
            // A formula wider than its column is scaled down to fit; its LaTeX is the picture's
            // description.
            var scale = Math.Min(1f, widthPoints / 0.75f / width);
            return new Paragraph(Picture(bytes, width * scale, height * scale, LatexExporter.ToLatex(line.Content)));
        }

        private static Paragraph Text(FormattedText text)
        {
            var paragraph = new Paragraph(new ParagraphProperties(new Justification
            {
                Val = text.Alignment switch
                {
                    TextAlign.Center => JustificationValues.Center,
                    TextAlign.Right => JustificationValues.Right,
                    _ => JustificationValues.Left,
                },
            }));
            // Word sizes fonts in half-points, so a 12-point size is written as "24". Only the
            // first family of the comma-separated list is used.
            var halfPoints = ((int)Math.Round(TextTypography.ToPdfPoints(text.FontSizePx) * 2)).ToString();
            var family = text.FontFamily.Split(',')[0].Trim();
            foreach (var run in text.Runs)
            {
                var properties = new RunProperties(new RunFonts { Ascii = family, HighAnsi = family, ComplexScript = family });
                if (run.Style.Bold) properties.Append(new Bold());
                if (run.Style.Italic) properties.Append(new Italic());
                if (run.Style.Underline) properties.Append(new Underline { Val = UnderlineValues.Single });
                properties.Append(new FontSize { Val = halfPoints });
                var wordRun = new Run(properties);
                // Each newline in a run becomes a Break between Text pieces. Preserve keeps
                // leading and trailing spaces.
                var parts = run.Text.Split('\n');
                for (var i = 0; i < parts.Length; i++)
                {
                    if (i > 0) wordRun.Append(new Break());
                    wordRun.Append(new Text(parts[i]) { Space = SpaceProcessingModeValues.Preserve });
                }

                paragraph.Append(wordRun);
            }

            return paragraph;
        }

        /// <summary>An inline picture of the given size in (96 dpi) pixels.</summary>
        private Run Picture(byte[] png, float widthPx, float heightPx, string description)
        {
            // Each picture gets its own image part, and the part's relationship id is what the
            // Blip embeds.
            var part = main.AddImagePart(ImagePartType.Png);
            using (var stream = new MemoryStream(png))
            {
                part.FeedData(stream);
            }

            var relationship = main.GetIdOfPart(part);
            // Ids start at 1 and rise by one per picture, so DocProperties ids stay unique.
            var id = ++_pictureId;
            // Pixels become points by 0.75 and then EMU, so 100 pixels is 75 points or 952500 EMU.
            var cx = (long)Math.Round(widthPx * 0.75f * EmuPerPoint);
            var cy = (long)Math.Round(heightPx * 0.75f * EmuPerPoint);
            var name = $"Picture {id}";
            var inline = new DW.Inline(
                new DW.Extent { Cx = cx, Cy = cy },
                new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DW.DocProperties { Id = id, Name = name, Description = description },
                new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
                new A.Graphic(new A.GraphicData(
                        new PIC.Picture(
                            new PIC.NonVisualPictureProperties(
                                new PIC.NonVisualDrawingProperties { Id = id, Name = name },
                                new PIC.NonVisualPictureDrawingProperties()),
                            new PIC.BlipFill(new A.Blip { Embed = relationship }, new A.Stretch(new A.FillRectangle())),
                            new PIC.ShapeProperties(
                                new A.Transform2D(new A.Offset { X = 0L, Y = 0L }, new A.Extents { Cx = cx, Cy = cy }),
                                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            {
                DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U,
            };
            return new Run(new Drawing(inline));
        }
    }
}
