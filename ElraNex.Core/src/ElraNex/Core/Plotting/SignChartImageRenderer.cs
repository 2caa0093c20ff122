/*
 * Turns a sign chart scene into pixels, either onto a caller's canvas or into PNG bytes. RenderPng
 * sets up a white bitmap and hands the work to Draw with the selection cleared. Draw takes every
 * position from SignChartLayout.Compute, the same layout the editor uses for hit tests, so drawn
 * parts line up with what a press hits. It then runs fixed drawing steps that share one font and
 * two paints. Each step sets the paint colour, width and dash it needs before drawing.
 */
using ElraNex.Core.Export;
using SkiaSharp;

namespace ElraNex.Core.Plotting;

/// <summary>
/// Draws a sign chart with SkiaSharp along <see cref="SignChartLayout"/>: for the editor control
/// onto its canvas, and for the sheet as a PNG.
/// </summary>
public static class SignChartImageRenderer
{
    /// <summary>
    /// Ink is used for text, rules and marks. Accent shows whatever is selected. PlusInk and
    /// MinusInk colour the plus and minus signs.
    /// </summary>
    private static readonly SKColor Ink = SKColor.Parse("#1F2937");
    private static readonly SKColor Grid = SKColor.Parse("#CBD5E1");
    private static readonly SKColor Accent = SKColor.Parse("#2563EB");
    private static readonly SKColor SelectionFill = SKColor.Parse("#DBEAFE");
    private static readonly SKColor PlusInk = SKColor.Parse("#1D4ED8");
    private static readonly SKColor MinusInk = SKColor.Parse("#B91C1C");

    /// <summary>
    /// Renders the chart on white, without the selection, as PNG bytes.
    /// </summary>
    public static byte[] RenderPng(SignChartScene scene, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // Sizes below one become one, so the bitmap always has at least one pixel per side.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        using var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        // The canvas is disposed in its own block, so all drawing is done before the bitmap is
        // turned into an image.
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            // WithSelection(null) clears the zero, factor and interval selection and the product
            // selection. hideTransientLabels keeps its default of false, so unlabelled zeros get
            // x₁-style names in the image.
            Draw(canvas, scene.WithSelection(null), width, height);
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// Draws the chart onto <paramref name="canvas"/>, which the caller has cleared. A zero without
    /// a label shows a stand-in name (x₁, x₂, …) unless <paramref name="hideTransientLabels"/> is
    /// set, as in the editor, where the label box names it.
    /// </summary>
    public static void Draw(SKCanvas canvas, SignChartScene scene, int width, int height, bool hideTransientLabels = false)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(scene);
        var layout = SignChartLayout.Compute(scene, width, height);
        // The typeface is not disposed: it may be SkiaSharp's shared default.
        var typeface = ExportFonts.TryCreate(ExportFonts.SansSerif)
                       ?? SKTypeface.FromFamilyName("sans-serif") ?? SKTypeface.Default;
        // The font size is 42% of the row height, held within 11 to 18. A 30 px row gives 12.6; a
        // 46 px row gives 19.32, which becomes 18; a 16 px row gives 6.72, which becomes 11.
        using var font = new SKFont(typeface, Math.Clamp(layout.RowHeight * 0.42f, 11f, 18f)) { Edging = SKFontEdging.Antialias };
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };

        // The order matters. The selection fill goes first so rules and signs stay visible over
        // it. Marks go last so a hollow mark's white fill covers the dashed column bar behind it.
        DrawSelection(canvas, scene, layout, fill);
        DrawRows(canvas, scene, layout, font, fill, stroke);
        DrawAxis(canvas, scene, layout, font, fill, stroke, hideTransientLabels);
        DrawCells(canvas, scene, layout, font, fill);
        DrawMarks(canvas, scene, layout, fill, stroke);
    }

    private static void DrawSelection(SKCanvas canvas, SignChartScene scene, SignChartLayout layout, SKPaint fill)
    {
        // A fill needs an interval from 0 to IntervalCount − 1 plus a row. A zero selection alone
        // draws nothing here; DrawAxis highlights it instead.
        if (scene.SelectedIntervalIndex is not { } interval || interval < 0 || interval >= layout.IntervalCount)
        {
            return;
        }

        float top;
        // A selected product row wins over any factor index.
        if (scene.ProductSelected)
        {
            top = layout.ProductTop;
        }
        else if (scene.SelectedFactorIndex is { } factor && factor >= 0 && factor < layout.FactorCount)
        {
            top = layout.FactorRowTop(factor);
        }
        else
        {
            return;
        }

        fill.Color = SelectionFill;
        canvas.DrawRect(SKRect.Create(layout.IntervalLeft(interval), top, layout.IntervalRight(interval) - layout.IntervalLeft(interval), layout.RowHeight), fill);
    }

    private static void DrawRows(SKCanvas canvas, SignChartScene scene, SignChartLayout layout, SKFont font, SKPaint fill, SKPaint stroke)
    {
        stroke.Color = Grid;
        stroke.StrokeWidth = 1f;
        stroke.PathEffect = null;
        // Labels are right-aligned 10 px left of the chart and may use the width up to labelX − 6.
        // With ChartLeft at 56, labelX is 46 and a label may be 40 px wide.
        var labelX = layout.ChartLeft - 10f;
        for (var f = 0; f < scene.Factors.Count; f++)
        {
            // The last factor row ends at the product rule instead.
            if (f < scene.Factors.Count - 1)
            {
                var bottom = layout.FactorRowTop(f) + layout.RowHeight;
                canvas.DrawLine(8f, bottom, layout.ChartRight, bottom, stroke);
            }

            // A factor label is highlighted only while the product row is not selected, matching
            // the rule DrawSelection uses.
            var selected = scene.SelectedFactorIndex == f && !scene.ProductSelected;
            fill.Color = selected ? Accent : Ink;
            DrawCentredText(canvas, Fit(scene.Factors[f].Label, font, labelX - 6f), labelX, layout.FactorRowCenterY(f), SKTextAlign.Right, font, fill);
        }

        // The product row sits under a stronger rule.
        stroke.Color = Ink;
        stroke.StrokeWidth = 1.5f;
        // This rule lies 4 px above ProductTop, inside the 8 px gap the layout leaves between the
        // last factor row and the product row.
        canvas.DrawLine(8f, layout.ProductTop - 4f, layout.ChartRight, layout.ProductTop - 4f, stroke);
        fill.Color = scene.ProductSelected ? Accent : Ink;
        DrawCentredText(canvas, "f(x)", labelX, layout.ProductRowCenterY, SKTextAlign.Right, font, fill);
    }

    private static void DrawAxis(SKCanvas canvas, SignChartScene scene, SignChartLayout layout, SKFont font, SKPaint fill, SKPaint stroke, bool hideTransientLabels)
    {
        stroke.Color = Ink;
        stroke.StrokeWidth = 1.5f;
        stroke.PathEffect = null;
        // The axis runs 12 px past ChartRight, inside the 20 px right margin the layout keeps. The
        // arrowhead is two strokes reaching 6 px back and 4 px up and down.
        var axisEnd = layout.ChartRight + 12f;
        canvas.DrawLine(layout.ChartLeft, layout.AxisY, axisEnd, layout.AxisY, stroke);
        canvas.DrawLine(axisEnd - 6f, layout.AxisY - 4f, axisEnd, layout.AxisY, stroke);
        canvas.DrawLine(axisEnd - 6f, layout.AxisY + 4f, axisEnd, layout.AxisY, stroke);

        // Each pass sets PathEffect back to null at the tick. So when the loop ends, the shared
        // stroke no longer points at the dash effect that is disposed here.
        using var dashes = SKPathEffect.CreateDash([4f, 3f], 0f);
        for (var i = 0; i < layout.ZeroXs.Count; i++)
        {
            var x = layout.ZeroXs[i];
            var selected = scene.SelectedZeroIndex == i;
            stroke.Color = selected ? Accent : Grid;
            stroke.StrokeWidth = selected ? 2f : 1f;
            stroke.PathEffect = selected ? null : dashes;
            // The column bar runs from the axis to the bottom of the product row. A selected
            // zero's bar is solid and 2 px wide; the others are dashed and 1 px wide.
            canvas.DrawLine(x, layout.AxisY, x, layout.Bottom, stroke);

            stroke.PathEffect = null;
            stroke.Color = selected ? Accent : Ink;
            stroke.StrokeWidth = 1.5f;
            canvas.DrawLine(x, layout.AxisY - 4f, x, layout.AxisY + 4f, stroke);

            var label = scene.Zeros[i].Label;
            if (string.IsNullOrEmpty(label) && !hideTransientLabels)
            {
                label = "x" + Subscript(i + 1);
            }

            if (!string.IsNullOrEmpty(label))
            {
                fill.Color = selected ? Accent : Ink;
                // The label's middle sits 6 px plus half the font size above the axis.
                DrawCentredText(canvas, label, x, layout.AxisY - 6f - font.Size * 0.5f, SKTextAlign.Center, font, fill);
            }
        }
    }

    private static void DrawCells(SKCanvas canvas, SignChartScene scene, SignChartLayout layout, SKFont labelFont, SKPaint fill)
    {
        // Signs are drawn a size larger than the labels.
        using var font = new SKFont(labelFont.Typeface, labelFont.Size * 1.35f) { Edging = SKFontEdging.Antialias };
        for (var f = 0; f < scene.Factors.Count; f++)
        {
            DrawSigns(canvas, scene.Factors[f].IntervalSigns, layout, layout.FactorRowCenterY(f), font, fill);
        }

        DrawSigns(canvas, scene.ProductSigns, layout, layout.ProductRowCenterY, font, fill);
    }

    private static void DrawSigns(SKCanvas canvas, IReadOnlyList<SignMark> signs, SignChartLayout layout, float centerY, SKFont font, SKPaint fill)
    {
        // The loop stops at the shorter of the sign list and the interval count. Extra signs are
        // never drawn, and missing ones leave their cells blank.
        for (var i = 0; i < signs.Count && i < layout.IntervalCount; i++)
        {
            if (signs[i] == SignMark.Empty)
            {
                continue;
            }

            fill.Color = signs[i] == SignMark.Plus ? PlusInk : MinusInk;
            var x = (layout.IntervalLeft(i) + layout.IntervalRight(i)) * 0.5f;
            // The minus is the Unicode minus sign, not a hyphen, so it matches the width of the
            // plus.
            DrawCentredText(canvas, signs[i] == SignMark.Plus ? "+" : "−", x, centerY, SKTextAlign.Center, font, fill);
        }
    }

    private static void DrawMarks(SKCanvas canvas, SignChartScene scene, SignChartLayout layout, SKPaint fill, SKPaint stroke)
    {
        for (var f = 0; f < scene.Factors.Count; f++)
        {
            DrawRowMarks(canvas, scene.Factors[f].ColumnMarks, layout, layout.FactorRowCenterY(f), fill, stroke);
        }

        DrawRowMarks(canvas, scene.ProductColumnMarks, layout, layout.ProductRowCenterY, fill, stroke);
    }

    private static void DrawRowMarks(SKCanvas canvas, IReadOnlyList<SignColumnMark> marks, SignChartLayout layout, float centerY, SKPaint fill, SKPaint stroke)
    {
        // The 4.5 px radius lies well inside the layout's 9 px MarkHitRadius, so a press slightly
        // off the circle still hits it.
        const float radius = 4.5f;
        stroke.Color = Ink;
        stroke.StrokeWidth = 1.5f;
        stroke.PathEffect = null;
        for (var i = 0; i < marks.Count && i < layout.ZeroXs.Count; i++)
        {
            var x = layout.ZeroXs[i];
            // Any mark other than Filled or Hollow draws nothing at its column.
            switch (marks[i])
            {
                case SignColumnMark.Filled:
                    fill.Color = Ink;
                    canvas.DrawCircle(x, centerY, radius, fill);
                    break;
                case SignColumnMark.Hollow:
                    fill.Color = SKColors.White;
                    canvas.DrawCircle(x, centerY, radius, fill);
                    canvas.DrawCircle(x, centerY, radius, stroke);
                    break;
            }
        }
    }

    /// <summary>Draws one line of text with its middle at <paramref name="centerY"/>.</summary>
    private static void DrawCentredText(SKCanvas canvas, string text, float x, float centerY, SKTextAlign align, SKFont font, SKPaint paint)
    {
        var metrics = font.Metrics;
        // In SkiaSharp, Ascent is negative (above the baseline) and Descent is positive. With an
        // ascent of −10 and a descent of 3, the baseline is centerY + 3.5, which puts the glyph
        // box's middle on centerY.
        var baseline = centerY - (metrics.Ascent + metrics.Descent) * 0.5f;
        canvas.DrawText(text, x, baseline, align, font, paint);
    }

    /// <summary>Shortens a label with an ellipsis until it fits in <paramref name="maxWidth"/>.</summary>
    private static string Fit(string text, SKFont font, float maxWidth)
    {
        if (font.MeasureText(text) <= maxWidth)
        {
            return text;
        }

        // This drops one UTF-16 unit at a time and measures each time. If even one character plus
        // the ellipsis is too wide, only the ellipsis is returned, whether or not it fits.
        for (var length = text.Length - 1; length > 0; length--)
        {
            var candidate = text[..length] + "…";
            if (font.MeasureText(candidate) <= maxWidth)
            {
                return candidate;
            }
        }

        return "…";
    }

    private static string Subscript(int value)
        => string.Concat(value.ToString(System.Globalization.CultureInfo.InvariantCulture).Select(c => (char)('₀' + (c - '0'))));
}
