/*
 * Turns a RowNode formula tree into a tree of FormulaBox values, then draws that tree with
 * SkiaSharp. Layout starts a fresh Builder, whose Node method sends each node kind to a method
 * that lays out its children first. That method places the children relative to its own baseline
 * origin and attaches an Ink delegate for a glyph, a rule or a stroked path. Vertical offsets are
 * in canvas y, so a negative dy moves up, and many parts are centred on a math axis a quarter of
 * the size above the baseline. RenderTransparentPng pads the finished box, draws it into a scaled,
 * supersampled bitmap and encodes it as PNG.
 */
using ElraNex.Core.Model;
using ElraNex.Core.Rendering;
using ElraNex.Core.Settings;
using SkiaSharp;

namespace ElraNex.Core.Export;

/// <summary>
/// Lays out a formula tree and draws it with SkiaSharp, as the sheet shows it: serif glyphs,
/// large operators at 2.1 em, exponents at 0.62 and indices at 0.72 of the size, stretchy
/// delimiters and radicals. Used for formula images (draw labels, Word) and, drawn straight onto
/// the page, for the PDF.
/// </summary>
public static class FormulaImageRenderer
{
    /// <summary>
    /// FirstInstalled tries these names in order, and only when the bundled serif font cannot be
    /// created.
    /// </summary>
    private const string Family = "Georgia, Times New Roman, serif";
    /// <summary>
    /// Text pads a one-character string found here by 0.2 em on each side. Longer strings are never
    /// padded, even when they contain these characters.
    /// </summary>
    private const string Operators = "+−-=<>≤≥≠≈±∓·×÷→⇒⇔∈∉⊂⊆∪∩";

    /// <summary>
    /// Renders <paramref name="formula"/> on a transparent background. The PNG is
    /// <paramref name="supersample"/> times larger than the formula's size in pixels, which comes
    /// back in <paramref name="width"/> and <paramref name="height"/>.
    /// </summary>
    public static byte[] RenderTransparentPng(RowNode formula, float fontSize, SKColor ink, float supersample, out float width, out float height)
    {
        ArgumentNullException.ThrowIfNull(formula);
        var box = Layout(formula, fontSize);
        // The padding is at least 1 px and otherwise 10 % of the size. At 20 px the pad is 2, so a
        // 50 × 24 box gives width 54 and height 28.
        var pad = Math.Max(1f, fontSize * 0.1f);
        width = box.Width + 2 * pad;
        height = box.Height + 2 * pad;
        // A supersample below 0.1, including zero or a negative value, is raised to 0.1.
        var scale = Math.Max(0.1f, supersample);
        // Ceiling with a minimum of 1 keeps the bitmap at least 1×1, even for an empty formula. A
        // width of 54 at supersample 2 gives 108 px.
        using var bitmap = new SKBitmap(Math.Max(1, (int)Math.Ceiling(width * scale)), Math.Max(1, (int)Math.Ceiling(height * scale)), SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            // Scaling the canvas lets the whole layout stay in unscaled pixels. The bitmap is only
            // larger, not laid out again.
            canvas.Scale(scale);
            // Box origins are the left end of the baseline, so the baseline lies pad + Ascent
            // below the top edge.
            box.Draw(canvas, pad, pad + box.Ascent, ink);
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// A font size below 1 is raised to 1. Each call builds a new Builder, so the typefaces are
    /// created per call.
    /// </summary>
    internal static FormulaBox Layout(RowNode formula, float fontSize)
        => new Builder().Row(formula, Math.Max(1f, fontSize));

    private sealed class Builder
    {
        /// <summary>
        /// Lazy, and read only when the bundled font is missing because ?? short-circuits, so the
        /// system family list is queried at most once.
        /// </summary>
        private static readonly Lazy<string> InstalledFamily = new(FirstInstalled);

        /// <summary>
        /// Fallback chain: the bundled serif font, then the first installed family from Family,
        /// then SkiaSharp's default typeface.
        /// </summary>
        private readonly SKTypeface _regular = ExportFonts.TryCreate(ExportFonts.Serif)
                                               ?? SKTypeface.FromFamilyName(InstalledFamily.Value, SKFontStyle.Normal) ?? SKTypeface.Default;
        private readonly SKTypeface _bold = ExportFonts.TryCreate(ExportFonts.Serif, SKFontStyle.Bold)
                                            ?? SKTypeface.FromFamilyName(InstalledFamily.Value, SKFontStyle.Bold) ?? SKTypeface.Default;

        /// <summary>
        /// The math axis sits a quarter of the size above the baseline, for example 5 px at size
        /// 20. Large operators, fractions, fences, grids and orbital boxes centre on it.
        /// </summary>
        private static float Axis(float size) => size * 0.25f;

        /// <summary>
        /// Script sizes compound when nested: an exponent of an exponent at size 20 is 12.4, then
        /// about 7.7. Node kinds not listed lay out their children side by side.
        /// </summary>
        private FormulaBox Node(MathNode node, float size) => node switch
        {
            TextNode text => Text(text.Text, size),
            RowNode row => Row(row, size),
            FractionNode fraction => Fraction(fraction, size),
            RootNode root => Root(root, size),
            PowerNode power => Script(Row(power.Base, size), Row(power.Exponent, size * 0.62f), size, superscript: true),
            SubscriptNode subscript => Script(Row(subscript.Base, size), Row(subscript.Index, size * 0.72f), size, superscript: false),
            FenceNode fence => Fenced(Row(fence.Content, size), fence.Open, fence.Close, size),
            MatrixNode matrix => Fenced(Grid(matrix, size), matrix.Open, matrix.Close, size),
            CancelNode cancel => Cancel(Row(cancel.Content, size), size),
            BoxNode box => Orbital(box.Kind, size),
            PhantomNode phantom => Hide(Row(phantom.Content, size)),
            UnderbraceNode brace => Underbrace(Row(brace.Content, size), Row(brace.Label, size * 0.72f), size),
            _ => Sequence(node.GetChildren(), size),
        };

        public FormulaBox Row(RowNode row, float size)
        {
            // A non-root empty row gets 0.35 em of width, and a root row gets none. Both keep the
            // normal text ascent and descent, so the line height stays the same.
            if (row.IsEmpty)
            {
                // An empty slot keeps a little room; an empty formula takes none.
                return new FormulaBox { Width = row.Parent is null ? 0f : size * 0.35f, Ascent = size * 0.78f, Descent = size * 0.22f };
            }

            return Sequence(row.Children, size);
        }

        /// <summary>
        /// Each child is placed on the shared baseline at the running width. Add raises the box's
        /// ascent and descent to the tallest child.
        /// </summary>
        private FormulaBox Sequence(IEnumerable<MathNode> nodes, float size)
        {
            var box = new FormulaBox();
            foreach (var node in nodes)
            {
                var child = Node(node, size);
                box.Add(child, box.Width, 0f);
                box.Width += child.Width;
            }

            return box;
        }

        private FormulaBox Text(string text, float size)
        {
            // Empty text is laid out as a space so it still has an advance and draws nothing
            // visible.
            var rendered = string.IsNullOrEmpty(text) ? " " : text;
            var large = FormulaTypography.IsLargeOperatorGlyph(rendered);
            var fontSize = large ? size * 2.1f : size;
            // Covering picks another typeface when this one lacks a glyph of the text.
            var typeface = Covering(large ? _bold : _regular, rendered);
            using var font = new SKFont(typeface, fontSize);
            var advance = font.MeasureText(rendered, out var bounds);
            var pad = Operators.Contains(rendered, StringComparison.Ordinal) && rendered.Length == 1 ? size * 0.2f : 0f;
            var box = new FormulaBox { Width = advance + 2 * pad };
            float shift;
            if (large)
            {
                // A large operator is centred on the math axis.
                shift = -Axis(size) - (bounds.Top + bounds.Bottom) * 0.5f;
                // Example: at size 20 with glyph bounds from −30 to 10, shift = −5 − (−10) = 5.
                // The ink then spans −25..15, centred on the axis at −5, which gives Ascent 25 and
                // Descent 15.
                box.Ascent = -(bounds.Top + shift);
                box.Descent = bounds.Bottom + shift;
            }
            else
            {
                shift = 0f;
                // Ordinary text uses fixed 0.78/0.22 em extents rather than glyph bounds, so
                // neighbouring glyphs in a row share the same extents.
                box.Ascent = size * 0.78f;
                box.Descent = size * 0.22f;
            }

            box.Ink = (canvas, x, baseline, paint) =>
            {
                // The measuring font is disposed when Text returns, so the ink delegate creates
                // its own font at draw time.
                using var drawFont = new SKFont(typeface, fontSize) { Edging = SKFontEdging.Antialias };
                // The paint is shared down the tree, and Line and StrokePath switch it to Stroke,
                // so Fill must be set again here.
                paint.Style = SKPaintStyle.Fill;
                canvas.DrawText(rendered, x + pad, baseline + shift, drawFont, paint);
            };
            return box;
        }

        private FormulaBox Fraction(FractionNode fraction, float size)
        {
            var numerator = Row(fraction.Numerator, size);
            var denominator = Row(fraction.Denominator, size);
            var axis = Axis(size);
            var thickness = Math.Max(1f, size * 0.06f);
            var gap = size * 0.15f;
            // The bar extends 0.3 em beyond the wider of the numerator and denominator, and each
            // of them is centred over it.
            var width = Math.Max(numerator.Width, denominator.Width) + size * 0.3f;
            var box = new FormulaBox { Width = width };
            // Example at size 20: axis 5, thickness 1.2, gap 3. A numerator with descent 4.4 gets
            // dy = −(5 + 0.6 + 3 + 4.4) = −13, so its bottom sits 3 above the bar.
            box.Add(numerator, (width - numerator.Width) * 0.5f, -(axis + thickness * 0.5f + gap + numerator.Descent));
            box.Add(denominator, (width - denominator.Width) * 0.5f, -axis + thickness * 0.5f + gap + denominator.Ascent);
            // The rule stops 0.05 em short of each edge of the box.
            var inset = size * 0.05f;
            box.Ink = (canvas, x, baseline, paint) => Line(canvas, paint, thickness, x + inset, baseline - axis, x + width - inset, baseline - axis);
            return box;
        }

        private FormulaBox Script(FormulaBox @base, FormulaBox script, float size, bool superscript)
        {
            var gap = size * 0.05f;
            // A superscript rises at least 0.42 em, or to the base's ascent minus 0.3 em, so a
            // tall base such as a fraction lifts it. Plain text at 20 gives dy = −max(8.4, 9.6) =
            // −9.6. A subscript drops at least 0.25 em.
            var dy = superscript
                ? -Math.Max(size * 0.42f, @base.Ascent - size * 0.3f)
                : Math.Max(size * 0.25f, @base.Descent - script.Descent * 0.5f);
            var box = new FormulaBox { Width = @base.Width + gap + script.Width };
            box.Add(@base, 0f, 0f);
            box.Add(script, @base.Width + gap, dy);
            return box;
        }

        private FormulaBox Root(RootNode root, float size)
        {
            var radicand = Row(root.Radicand, size);
            var index = root.Index is null ? null : Row(root.Index, size * 0.72f);
            var stroke = StretchyRadicalGeometry.StrokeFor(size);
            var surd = StretchyRadicalGeometry.SurdWidthFor(size);
            var gap = StretchyRadicalGeometry.VinculumGapFor(size) + stroke;
            var sidePad = size * 0.15f;
            // The top of the sign lies above the radicand's ascent by the vinculum gap, and that
            // gap already includes one stroke width.
            var top = -(radicand.Ascent + gap);
            var bottom = radicand.Descent + size * 0.08f;
            // An index wider than half the sign pushes the sign right.
            var offset = index is null ? 0f : Math.Max(0f, index.Width - surd * 0.5f);
            var width = offset + surd + sidePad + radicand.Width;
            var box = new FormulaBox { Width = width, Ascent = -top + stroke, Descent = bottom + stroke };
            // The radicand starts 0.35 of sidePad after the sign, which leaves the other 0.65 as
            // room at the right end.
            box.Add(radicand, offset + surd + sidePad * 0.35f, 0f);
            if (index is not null)
            {
                // The index sits above a point on the sign at most 45 % of the sign's height, or
                // 0.9 surd widths, above its bottom.
                var tickY = bottom - Math.Min((bottom - top) * 0.45f, surd * 0.9f);
                box.Add(index, 0f, tickY - size * 0.08f - index.Descent);
            }

            box.Ink = (canvas, x, baseline, paint) =>
            {
                using var path = new SKPath();
                // Half-stroke insets keep the round-capped stroke inside the sign's box. x + width
                // is where the vinculum ends.
                StretchyRadicalGeometry.Append(x + offset + stroke * 0.5f, baseline + top, x + offset + surd - stroke * 0.5f, baseline + bottom, x + width, new PathSink(path));
                StrokePath(canvas, paint, stroke, path);
            };
            return box;
        }

        private FormulaBox Fenced(FormulaBox content, char open, char close, float size)
        {
            var axis = Axis(size);
            var stroke = StretchyDelimiterGeometry.StrokeFor(size);
            // Delimiters are symmetric about the math axis and at least 1.2 em tall.
            var extent = Math.Max(Math.Max(content.Ascent - axis, content.Descent + axis) + size * 0.08f, size * 0.6f);
            // A pair of absolute-value bars gets a tighter inner pad of 0.02 em, against 0.06 em
            // for other delimiters.
            var scale = StretchyDelimiterGeometry.IsAbsBar(open) && StretchyDelimiterGeometry.IsAbsBar(close) ? 0.02f : 0.06f;
            var innerPad = size * scale;
            var openWidth = StretchyDelimiterGeometry.WidthFor(size, open);
            var closeWidth = StretchyDelimiterGeometry.WidthFor(size, close);
            var closeLeft = openWidth + innerPad * 2 + content.Width;
            var box = new FormulaBox { Width = closeLeft + closeWidth, Ascent = axis + extent, Descent = extent - axis };
            box.Add(content, openWidth + innerPad, 0f);
            box.Ink = (canvas, x, baseline, paint) =>
            {
                using var path = new SKPath();
                var sink = new PathSink(path);
                // Both delimiters share one top and bottom, inset by half a stroke so the ink
                // stays within the box's extent.
                var top = baseline - axis - extent + stroke * 0.5f;
                var bottom = baseline - axis + extent - stroke * 0.5f;
                StretchyDelimiterGeometry.Append(open, x + stroke * 0.5f, top, x + openWidth - stroke * 0.5f, bottom, sink);
                StretchyDelimiterGeometry.Append(close, x + closeLeft + stroke * 0.5f, top, x + closeLeft + closeWidth - stroke * 0.5f, bottom, sink);
                StrokePath(canvas, paint, stroke, path);
            };
            return box;
        }

        private FormulaBox Grid(MatrixNode matrix, float size)
        {
            // Every cell is laid out first, so each column gets its widest cell and each row its
            // tallest ascent and descent before anything is placed.
            var cells = new FormulaBox[matrix.Rows, matrix.Cols];
            var columnWidths = new float[matrix.Cols];
            var rowAscents = new float[matrix.Rows];
            var rowDescents = new float[matrix.Rows];
            for (var r = 0; r < matrix.Rows; r++)
            {
                for (var c = 0; c < matrix.Cols; c++)
                {
                    var cell = cells[r, c] = Row(matrix.Cell(r, c), size);
                    columnWidths[c] = Math.Max(columnWidths[c], cell.Width);
                    rowAscents[r] = Math.Max(rowAscents[r], cell.Ascent);
                    rowDescents[r] = Math.Max(rowDescents[r], cell.Descent);
                }
            }

            var columnGap = size * 0.6f;
            var rowGap = size * 0.3f;
            var height = rowAscents.Sum() + rowDescents.Sum() + rowGap * (matrix.Rows - 1);
            var box = new FormulaBox { Width = columnWidths.Sum() + columnGap * (matrix.Cols - 1) };
            // The grid is centred on the math axis.
            var rowTop = -Axis(size) - height * 0.5f;
            for (var r = 0; r < matrix.Rows; r++)
            {
                var x = 0f;
                for (var c = 0; c < matrix.Cols; c++)
                {
                    // Each cell is centred in its column, with its baseline at the row's top plus
                    // that row's largest ascent.
                    box.Add(cells[r, c], x + (columnWidths[c] - cells[r, c].Width) * 0.5f, rowTop + rowAscents[r]);
                    x += columnWidths[c] + columnGap;
                }

                rowTop += rowAscents[r] + rowDescents[r] + rowGap;
            }

            return box;
        }

        private FormulaBox Cancel(FormulaBox content, float size)
        {
            var margin = Math.Max(1f, size * 0.05f);
            var box = new FormulaBox { Width = content.Width + 2 * margin };
            box.Add(content, margin, 0f);
            var stroke = Math.Max(1f, size * 0.06f);
            box.Ink = (canvas, x, baseline, paint) =>
                Line(canvas, paint, stroke, x, baseline + content.Descent, x + box.Width, baseline - content.Ascent);
            return box;
        }

        private FormulaBox Orbital(OrbitalKind kind, float size)
        {
            var metrics = OrbitalBoxGeometry.Measure(kind, size);
            var axis = Axis(size);
            // The frame is centred on the axis, so Ascent plus Descent equals its height.
            var box = new FormulaBox { Width = metrics.Width, Ascent = axis + metrics.Height * 0.5f, Descent = metrics.Height * 0.5f - axis };
            box.Ink = (canvas, x, baseline, paint) =>
            {
                var left = x + metrics.Gap;
                var top = baseline - axis - metrics.Height * 0.5f;
                var outer = SKRect.Create(left, top, metrics.Width - 2 * metrics.Gap, metrics.Height);
                using var frame = new SKPath();
                // Inflating by minus half the border keeps the stroked frame inside the outer
                // rectangle, which is itself inset by Gap on each side.
                frame.AddRect(SKRect.Inflate(outer, -metrics.Border * 0.5f, -metrics.Border * 0.5f));
                StrokePath(canvas, paint, metrics.Border, frame);
                using var arrows = new SKPath();
                OrbitalBoxGeometry.AppendArrows(kind, outer.Left + metrics.Border, outer.Top + metrics.Border, outer.Right - metrics.Border, outer.Bottom - metrics.Border, new PathSink(arrows));
                StrokePath(canvas, paint, metrics.Arrow, arrows);
            };
            return box;
        }

        private static FormulaBox Hide(FormulaBox content)
        {
            // The content's own box is marked hidden: it keeps its size, and Draw skips it
            // together with all its children.
            content.Hidden = true;
            return content;
        }

        private FormulaBox Underbrace(FormulaBox content, FormulaBox label, float size)
        {
            var width = Math.Max(content.Width, label.Width);
            var braceTop = content.Descent + size * 0.1f;
            var braceHeight = size * 0.3f;
            var stroke = StretchyDelimiterGeometry.StrokeFor(size);
            // Descent is set here to the bottom of the brace, and adding the label afterwards
            // grows it further.
            var box = new FormulaBox { Width = width, Descent = braceTop + braceHeight };
            box.Add(content, (width - content.Width) * 0.5f, 0f);
            // The label hangs 0.05 em below the brace, with its baseline its ascent below that
            // point.
            box.Add(label, (width - label.Width) * 0.5f, braceTop + braceHeight + size * 0.05f + label.Ascent);
            box.Ink = (canvas, x, baseline, paint) =>
            {
                using var path = new SKPath();
                var left = x + (width - content.Width) * 0.5f;
                // A '{' drawn sideways: its hooks point up at the content, its tip down at the label.
                StretchyDelimiterGeometry.Append('{', 0f, 0f, braceHeight, content.Width,
                    new TurnSink(new PathSink(path), left, baseline + braceTop, braceHeight));
                StrokePath(canvas, paint, stroke, path);
            };
            return box;
        }

        /// <summary>The typeface itself when it has every glyph, else one the system finds for the first it lacks.</summary>
        private static SKTypeface Covering(SKTypeface typeface, string text)
        {
            // Only the first missing rune decides. The whole string is then drawn in that one
            // typeface, and a failed match keeps the original.
            foreach (var rune in text.EnumerateRunes())
            {
                if (!typeface.ContainsGlyph(rune.Value))
                {
                    return SKFontManager.Default.MatchCharacter(typeface.FamilyName, typeface.FontStyle, null, rune.Value) ?? typeface;
                }
            }

            return typeface;
        }

        private static string FirstInstalled()
        {
            var installed = SKFontManager.Default.GetFontFamilies();
            // Names are compared case-insensitively, and "serif" is used when none of them is
            // installed.
            return Family.Split(',').Select(f => f.Trim()).FirstOrDefault(f => installed.Contains(f, StringComparer.OrdinalIgnoreCase)) ?? "serif";
        }
    }

    private static void Line(SKCanvas canvas, SKPaint paint, float stroke, float x0, float y0, float x1, float y1)
    {
        // Butt caps make fraction rules and cancel slashes end exactly at their endpoints.
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = stroke;
        paint.StrokeCap = SKStrokeCap.Butt;
        canvas.DrawLine(x0, y0, x1, y1, paint);
    }

    private static void StrokePath(SKCanvas canvas, SKPaint paint, float stroke, SKPath path)
    {
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = stroke;
        // Round caps and joins smooth the ends and corners of delimiters, radicals and arrows.
        paint.StrokeCap = SKStrokeCap.Round;
        paint.StrokeJoin = SKStrokeJoin.Round;
        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Lets the geometry helpers write into an SKPath without depending on SkiaSharp types.
    /// </summary>
    private sealed class PathSink(SKPath path) : StretchyDelimiterGeometry.IPathSink
    {
        public void MoveTo(float x, float y) => path.MoveTo(x, y);
        public void LineTo(float x, float y) => path.LineTo(x, y);
        public void CubicTo(float c1x, float c1y, float c2x, float c2y, float x, float y) => path.CubicTo(c1x, c1y, c2x, c2y, x, y);
    }

    /// <summary>Turns a path drawn upright in a box of the given width into one lying under (left, top).</summary>
    private sealed class TurnSink(StretchyDelimiterGeometry.IPathSink inner, float left, float top, float width) : StretchyDelimiterGeometry.IPathSink
    {
        /// <summary>
        /// Maps upright (x, y) to (left + y, top + width − x). With width 6, the point (0, 0) goes
        /// to (left, top + 6) and (6, w) goes to (left + w, top).
        /// </summary>
        public void MoveTo(float x, float y) => inner.MoveTo(left + y, top + width - x);
        public void LineTo(float x, float y) => inner.LineTo(left + y, top + width - x);
        public void CubicTo(float c1x, float c1y, float c2x, float c2y, float x, float y)
            => inner.CubicTo(left + c1y, top + width - c1x, left + c2y, top + width - c2x, left + y, top + width - x);
    }
}
