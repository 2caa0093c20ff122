/*
 * Lays out a MathDocument band by band into Blocks, each a height plus a draw callback, and lets
 * PageWriter place them down A4 PDF pages. Text lines give one block per laid-out line;
 * separators, graphs and formulas give one block each. A single-cell band is placed block by
 * block, so page breaks can fall between its blocks, while a multi-cell band is placed as one unit
 * as tall as its tallest column. PageWriter holds the current canvas, the page number and the y
 * position, and Finish must run before the PDF is closed.
 */
using App.Serialization;
using ElraNex.Core.Model;
using SkiaSharp;

namespace ElraNex.Core.Export;

/// <summary>
/// Writes a document as an A4 PDF with SkiaSharp: text lines as wrapped text
/// (<see cref="TextLayouter"/>), formula lines drawn as vector formulas, graph lines as their
/// images, separators as rules; the cells of a band side by side. Every page carries the sheet's
/// header (date, author) and footer (page number).
/// </summary>
public static class PdfExporter
{
    private const float LineGap = 6f;
    private const float ColumnGap = 18f;
    private const float ChromeFontPx = 11f;

    public static void Export(MathDocument document, Stream output, float formulaFontSize)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(output);
        var metadata = new SKDocumentPdfMetadata
        {
            Title = DocumentChrome.FormatDocumentTitle(document.Metadata),
            Author = DocumentChrome.FormatAuthorName(document.Metadata),
            Creator = "ElraNex",
            Producer = "ElraNex",
            RasterDpi = 150,
        };
        using var pdf = SKDocument.CreatePdf(output, metadata);
        var pages = new PageWriter(pdf, document.Metadata);
        // The formula size is clamped to at least 1 before it is converted to points.
        var formulaPoints = TextTypography.ToPdfPoints(Math.Max(1f, formulaFontSize));
        foreach (var band in document.Bands)
        {
            var cells = band.Cells;
            // Column gaps come out of the content width before it is split, so three cells each
            // get (ContentWidthPoints − 36) / 3 points.
            var cellWidth = (ExportPageMetrics.ContentWidthPoints - ColumnGap * (cells.Count - 1)) / cells.Count;
            var columns = cells.Select(cell => Blocks(cell, cellWidth, formulaPoints)).ToList();
            if (columns.Count == 1)
            {
                // A lone cell flows line by line, so a long text breaks across pages.
                foreach (var block in columns[0])
                {
                    // Each block is placed on its own, so PageWriter can start a new page between
                    // any two lines.
                    pages.Place(block.Height, (canvas, y) => block.Draw(canvas, ExportPageMetrics.MarginPoints, y));
                }
            }
            else
            {
                // The band is one unit, so it is never split across pages. Its height is the
                // largest sum of block heights among the columns.
                var height = columns.Max(column => column.Sum(b => b.Height));
                pages.Place(height, (canvas, y) =>
                {
                    for (var c = 0; c < columns.Count; c++)
                    {
                        // Column c starts at margin + c × (cellWidth + ColumnGap), and its blocks
                        // stack down from the band's top.
                        var x = ExportPageMetrics.MarginPoints + c * (cellWidth + ColumnGap);
                        var top = y;
                        foreach (var block in columns[c])
                        {
                            block.Draw(canvas, x, top);
                            top += block.Height;
                        }
                    }
                });
            }

            // The gap only moves y. The next Place call decides whether the following band still
            // fits.
            pages.Advance(LineGap);
        }

        pages.Finish();
        pdf.Close();
    }

    /// <summary>
    /// Height is in points and is what PageWriter uses for page breaks; Draw takes the canvas, the
    /// left x and the top y.
    /// </summary>
    private sealed record Block(float Height, Action<SKCanvas, float, float> Draw);

    private static List<Block> Blocks(DocumentLine line, float width, float formulaPoints)
    {
        if (line.IsText && line.Text is { } text)
        {
            return TextBlocks(text, width);
        }

        if (line.IsSeparator)
        {
            // A separator takes 12 points, with its rule drawn across the column at the middle.
            return [new Block(12f, (canvas, x, y) =>
            {
                using var paint = new SKPaint { IsAntialias = true, Color = SKColor.Parse("#8A9AAB"), StrokeWidth = 0.8f, Style = SKPaintStyle.Stroke };
                canvas.DrawLine(x, y + 6f, x + width, y + 6f, paint);
            })];
        }

        if (line.HasGraph)
        {
            return [GraphBlock(line.Graph!, width)];
        }

        // A line that is neither text, separator nor graph is drawn as a formula.
        return [FormulaBlock(line.Content, width, formulaPoints)];
    }

    private static List<Block> TextBlocks(FormattedText text, float width)
    {
        var layout = TextLayouter.Layout(text, width);
        // One block per laid-out line lets a long paragraph break across pages. Alignment is
        // applied per line from that line's own width.
        return layout.Lines.Select(laid => new Block(laid.Height, (canvas, x, y) =>
        {
            var left = text.Alignment switch
            {
                TextAlign.Center => x + (width - laid.Width) * 0.5f,
                TextAlign.Right => x + width - laid.Width,
                _ => x,
            };
            // The layouter's ascent turns the block's top y into the baseline.
            DrawLine(canvas, layout, laid, left, y + laid.Ascent);
        })).ToList();
    }

    private static void DrawLine(SKCanvas canvas, FormattedTextLayout layout, LayoutLine line, float x, float baseline)
    {
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.Black };
        foreach (var run in line.Runs)
        {
            using var font = TextLayouter.CreateFont(layout.FontFamily, layout.FontSize, run.Style);
            paint.Style = SKPaintStyle.Fill;
            canvas.DrawText(run.Text, x, baseline, font.Font, paint);
            if (run.Style.Underline)
            {
                paint.Style = SKPaintStyle.Stroke;
                paint.StrokeWidth = Math.Max(0.5f, layout.FontSize * 0.06f);
                var y = baseline + layout.FontSize * 0.12f;
                canvas.DrawLine(x, y, x + run.Width, y, paint);
            }

            x += run.Width;
        }
    }

    private static Block FormulaBlock(RowNode formula, float width, float fontPoints)
    {
        if (formula.IsEmpty)
        {
            // An empty formula draws nothing but keeps a line of 1.2 times the font size.
            return new Block(fontPoints * 1.2f, (_, _, _) => { });
        }

        var box = FormulaImageRenderer.Layout(formula, fontPoints);
        // A formula wider than its column is scaled down to fit.
        var scale = box.Width > width ? width / box.Width : 1f;
        // With a box 600 wide in a 300-wide column, scale is 0.5 and the block height halves.
        return new Block(box.Height * scale, (canvas, x, y) =>
        {
            // Save and Restore keep the translate and scale from affecting later drawing. Drawing
            // at y = Ascent puts the box's top at the block's top.
            canvas.Save();
            canvas.Translate(x, y);
            canvas.Scale(scale);
            box.Draw(canvas, 0f, box.Ascent, SKColors.Black);
            canvas.Restore();
        });
    }

    private static Block GraphBlock(EmbeddedGraph graph, float width)
    {
        // The image is decoded once when the block is built and is kept by the draw callback. It
        // is null when there are no bytes or they do not decode.
        var image = graph.ImagePng is { Length: > 0 } png ? SKImage.FromEncodedData(png) : null;
        if (image is null)
        {
            // A function graph without a picture is written as its expression.
            var caption = new FormattedText();
            caption.Runs.Add(new TextRun(graph.Expression, new TextRunStyle { Italic = true }));
            var lines = TextBlocks(caption, width);
            return new Block(lines.Sum(b => b.Height), (canvas, x, y) =>
            {
                foreach (var line in lines)
                {
                    line.Draw(canvas, x, y);
                    y += line.Height;
                }
            });
        }

        // The width the sheet shows it at sets the size, never wider than the column nor taller
        // than a page.
        var drawWidth = Math.Min(width, TextTypography.ToPdfPoints((float)graph.ResolveDisplayWidthPx(image.Width)));
        // Height keeps the image's aspect ratio. An 800×400 image shown 300 points wide in a
        // 400-point column becomes 300×150.
        var drawHeight = drawWidth * image.Height / image.Width;
        if (drawHeight > ExportPageMetrics.ContentHeightPoints)
        {
            drawWidth *= ExportPageMetrics.ContentHeightPoints / drawHeight;
            drawHeight = ExportPageMetrics.ContentHeightPoints;
        }

        return new Block(drawHeight, (canvas, x, y) =>
        {
            canvas.DrawImage(image, SKRect.Create(x, y, drawWidth, drawHeight), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        });
    }

    /// <summary>Places blocks down the pages, opening a new page when the next one does not fit.</summary>
    private sealed class PageWriter(SKDocument pdf, DocumentMetadata metadata)
    {
        /// <summary>
        /// Top and Bottom are the y limits of the content area, in points.
        /// </summary>
        private static readonly float Top = ExportPageMetrics.MarginPoints;
        private static readonly float Bottom = ExportPageMetrics.PageHeightPoints - ExportPageMetrics.MarginPoints;
        private SKCanvas? _canvas;
        private int _page;
        private float _y;

        public void Place(float height, Action<SKCanvas, float> draw)
        {
            // A block taller than what is left starts a new page, unless the page is still empty.
            if (_canvas is null || (_y + height > Bottom && _y > Top))
            {
                NewPage();
            }

            draw(_canvas!, _y);
            _y += height;
        }

        public void Advance(float gap) => _y += gap;

        public void Finish()
        {
            // An empty document still gets its one page.
            if (_canvas is null)
            {
                NewPage();
            }

            // Ends the last open page; PdfExporter.Export calls this before pdf.Close.
            pdf.EndPage();
        }

        private void NewPage()
        {
            // Ends the previous page first, since only one page is open at a time. The page number
            // goes up before the chrome is drawn, so the first footer shows 1.
            if (_canvas is not null)
            {
                pdf.EndPage();
            }

            _canvas = pdf.BeginPage(ExportPageMetrics.PageWidthPoints, ExportPageMetrics.PageHeightPoints);
            _page++;
            _y = Top;
            DrawChrome(_canvas);
        }

        private void DrawChrome(SKCanvas canvas)
        {
            using var font = TextLayouter.CreateFont("Georgia, Times New Roman, serif", TextTypography.ToPdfPoints(ChromeFontPx), new TextRunStyle());
            using var paint = new SKPaint { IsAntialias = true, Color = SKColor.Parse("#5A6B7D") };
            var left = ExportPageMetrics.MarginPoints;
            var right = ExportPageMetrics.PageWidthPoints - ExportPageMetrics.MarginPoints;
            // The header sits 18 points above the top margin and the footer 26 points below the
            // bottom margin. Date and author are left out when their text is empty.
            var headerBaseline = Top - 18f;
            var date = DocumentChrome.FormatDocumentDate(metadata);
            var author = DocumentChrome.FormatAuthorName(metadata);
            if (date.Length > 0)
            {
                canvas.DrawText(date, left, headerBaseline, SKTextAlign.Left, font.Font, paint);
            }

            if (author.Length > 0)
            {
                canvas.DrawText(author, right, headerBaseline, SKTextAlign.Right, font.Font, paint);
            }

            canvas.DrawText(DocumentChrome.FormatPageFooter(_page), (left + right) * 0.5f, Bottom + 26f, SKTextAlign.Center, font.Font, paint);
        }
    }
}
