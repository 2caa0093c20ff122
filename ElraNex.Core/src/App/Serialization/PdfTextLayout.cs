/*
 * Lays out styled text runs into measured lines for PDF export, using SkiaSharp fonts to measure
 * widths and vertical metrics. Layout splits the runs at newline characters into hard lines. It
 * cuts each hard line into word and whitespace tokens and wraps the words greedily to the given
 * width. A word wider than the whole width is broken rune by rune. Tokens of the same style that
 * sit next to each other on a line are merged into one run. A per-call font cache keyed by bold
 * and italic creates fonts lazily through CreateFont and disposes them when layout ends, so the
 * returned lines keep only text, styles and numbers.
 */
using ElraNex.Core.Export;
using ElraNex.Core.Model;
using SkiaSharp;

namespace App.Serialization;

internal static class TextLayouter
{
    /// <summary>
    /// Minimum line height as a multiple of the font size; MeasureMetrics takes the larger of this
    /// and ascent plus descent plus leading, so a 10pt font gives lines at least 11.5pt tall.
    /// </summary>
    private const float LineSpacingMultiplier = 1.15f;

    internal static FormattedTextLayout Layout(FormattedText text, float maxWidthPoints)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Clamping to 1 point means a zero or negative width still lays out: every word is then
        // wider than the limit and is broken so each line holds one rune.
        var wrapWidth = Math.Max(1f, maxWidthPoints);
        var fontSize = TextTypography.ToPdfPoints(text.FontSizePx);
        // Disposed when Layout returns; the fonts are only needed while measuring.
        using var measurer = new FontCache(text.FontFamily, fontSize);
        var renderableLines = new List<LayoutLine>();
        foreach (var hardLine in SplitHardLines(text))
        {
            // An empty hard line comes from consecutive newlines or a trailing newline, and still
            // takes a blank line's height so vertical spacing is kept.
            if (hardLine.Count == 0)
            {
                renderableLines.Add(BlankLine(measurer));
            }
            else
            {
                renderableLines.AddRange(WrapLine(hardLine, measurer, wrapWidth));
            }
        }
        if (renderableLines.Count == 0)
        {
            renderableLines.Add(BlankLine(measurer));
        }
        // Block width is the widest line and height is the sum of line heights; three lines of
        // 11.5pt give 34.5pt.
        var width = 0f;
        var height = 0f;
        foreach (var line in renderableLines)
        {
            width = Math.Max(width, line.Width);
            height += line.Height;
        }
        return new FormattedTextLayout(renderableLines, width, height, text.FontFamily, fontSize);
    }

    /// <summary>
    /// The height of laying out a FormattedText with only FontSizePx set, measured at the export
    /// content width.
    /// </summary>
    internal static float MeasureLineHeight(float fontSizePx)
    {
        var block = Layout(
            new FormattedText { FontSizePx = fontSizePx },
            ExportPageMetrics.ContentWidthPoints);
        return block.Height;
    }

    /// <summary>
    /// The typeface is tried in order: ExportFonts, then the family fallback chain, then the
    /// generic serif family, then SKTypeface.Default. The point size is clamped to at least 1.
    /// </summary>
    internal static LoadedFont CreateFont(string family, float fontSizePt, TextRunStyle style)
    {
        var skiaStyle = new SKFontStyle(
            style.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal,
            style.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        var typeface = ExportFonts.TryCreate(family, skiaStyle)
                       ?? CreateTypefaceFromFallbackChain(family, skiaStyle, style);
        typeface ??= SKTypeface.FromFamilyName("serif", skiaStyle)
                     ?? SKTypeface.Default;
        var font = new SKFont(typeface, Math.Max(1f, fontSizePt))
        {
            Edging = SKFontEdging.Antialias
        };
        // When the resolved face has no real bold (weight below SemiBold), Skia's synthetic
        // emboldening stands in.
        if (style.Bold && typeface.FontStyle.Weight < (int)SKFontStyleWeight.SemiBold)
        {
            font.Embolden = true;
        }
        // When the face has no real slant, a horizontal skew of -0.25 fakes an oblique.
        if (style.Italic && typeface.FontStyle.Slant == SKFontStyleSlant.Upright)
        {
            font.SkewX = -0.25f;
        }
        return new LoadedFont(typeface, font);
    }

    /// <summary>
    /// Returns the first fallback face that satisfies the run's bold and italic. Otherwise it
    /// returns the last face that resolved without matching, disposing earlier misses so at most
    /// one unmatched face is held. It returns null when no candidate resolved.
    /// </summary>
    private static SKTypeface? CreateTypefaceFromFallbackChain(
        string family,
        SKFontStyle style,
        TextRunStyle run)
    {
        SKTypeface? lastUnmatchedFace = null;
        foreach (var candidate in TextTypography.SkiaFamilyFallbacks(family))
        {
            var typeface = SKTypeface.FromFamilyName(candidate, style);
            if (typeface == null)
            {
                continue;
            }
            if (SatisfiesRunStyle(typeface, run))
            {
                DisposeFallbackTypeface(lastUnmatchedFace);
                return typeface;
            }
            DisposeFallbackTypeface(lastUnmatchedFace);
            lastUnmatchedFace = typeface;
        }
        return lastUnmatchedFace;
    }

    private static bool SatisfiesRunStyle(SKTypeface typeface, TextRunStyle run)
    {
        var boldOk = !run.Bold || typeface.FontStyle.Weight >= (int)SKFontStyleWeight.SemiBold;
        var italicOk = !run.Italic || typeface.FontStyle.Slant != SKFontStyleSlant.Upright;
        return boldOk && italicOk;
    }

    private static void DisposeFallbackTypeface(SKTypeface? typeface)
    {
        // The shared default typeface is never disposed here, matching LoadedFont.Dispose.
        if (typeface != null && typeface != SKTypeface.Default)
        {
            typeface.Dispose();
        }
    }

    /// <summary>
    /// Every '\n' starts a new hard line and empty pieces are dropped, so "a\n\nb" gives [a], [],
    /// [b]. Runs without a newline join the current line, so differently styled runs can share one
    /// line.
    /// </summary>
    private static List<List<(string Text, TextRunStyle Style)>> SplitHardLines(FormattedText text)
    {
        var lines = new List<List<(string, TextRunStyle)>> { new() };
        foreach (var run in text.Runs)
        {
            var parts = run.Text.Split('\n');
            for (var i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                {
                    lines.Add(new List<(string, TextRunStyle)>());
                }
                if (parts[i].Length > 0)
                {
                    lines[^1].Add((parts[i], run.Style));
                }
            }
        }
        return lines;
    }

    /// <summary>
    /// Greedy wrapping where a word is a maximal sequence of non-space tokens. Such a word can span
    /// several styled tokens, so a bold "foo" directly followed by a plain "bar" is kept together.
    /// </summary>
    private static List<LayoutLine> WrapLine(List<(string Text, TextRunStyle Style)> segments, FontCache measurer, float maxWidth)
    {
        var tokens = TokenizeSegments(segments);
        var output = new List<LayoutLine>();
        var current = new List<TextToken>();
        var currentWidth = 0f;
        var index = 0;
        while (index < tokens.Count)
        {
            if (tokens[index].IsSpace)
            {
                // Whitespace at the start of a line is dropped. Spaces after content are added and
                // measured even if they pass maxWidth, because FlushLine trims them later.
                if (HasVisibleContent(current))
                {
                    current.Add(tokens[index]);
                    currentWidth += measurer.MeasureWidth(tokens[index].Text, tokens[index].Style);
                }
                index++;
                continue;
            }

            var wordStart = index;
            while (index < tokens.Count && !tokens[index].IsSpace)
            {
                index++;
            }
            var wordWidth = 0f;
            for (var i = wordStart; i < index; i++)
            {
                wordWidth += measurer.MeasureWidth(tokens[i].Text, tokens[i].Style);
            }
            // Wraps before a word that would not fit, but only when the line already has content,
            // so a word always lands somewhere.
            if (HasVisibleContent(current) && currentWidth + wordWidth > maxWidth)
            {
                FlushLine();
            }
            // Overlong words are broken at rune boundaries rather than chars, so surrogate pairs
            // stay whole. The pieces first fill whatever room is left on the current line.
            if (wordWidth > maxWidth)
            {
                for (var wordIndex = wordStart; wordIndex < index; wordIndex++)
                {
                    foreach (var rune in tokens[wordIndex].Text.EnumerateRunes())
                    {
                        var fragment = rune.ToString();
                        var fragmentWidth = measurer.MeasureWidth(fragment, tokens[wordIndex].Style);
                        if (HasVisibleContent(current) && currentWidth + fragmentWidth > maxWidth)
                        {
                            FlushLine();
                        }
                        current.Add(new TextToken(fragment, tokens[wordIndex].Style, false));
                        currentWidth += fragmentWidth;
                    }
                }
                // The last fragments stay in current, so the next word or space can continue on
                // the same line.
                continue;
            }
            for (var wordIndex = wordStart; wordIndex < index; wordIndex++)
            {
                current.Add(tokens[wordIndex]);
            }
            currentWidth += wordWidth;
        }
        // If the hard line held only whitespace nothing is emitted, so a blank line is added to
        // keep one output line per hard line at minimum.
        FlushLine();
        if (output.Count == 0)
        {
            output.Add(BlankLine(measurer));
        }
        return output;

        // Trims trailing spaces so they do not count in the line. BuildLine measures the widths
        // again from the kept tokens.
        void FlushLine()
        {
            while (current.Count > 0 && current[^1].IsSpace)
            {
                current.RemoveAt(current.Count - 1);
            }
            if (current.Count == 0)
            {
                currentWidth = 0;
                return;
            }
            output.Add(BuildLine(current, measurer));
            current.Clear();
            currentWidth = 0;
        }
    }

    /// <summary>
    /// Splits each segment into alternating whitespace and non-whitespace tokens tagged with that
    /// segment's style; "hi  there" gives "hi", "  ", "there". Tokens never cross segment
    /// boundaries.
    /// </summary>
    private static List<TextToken> TokenizeSegments(List<(string Text, TextRunStyle Style)> segments)
    {
        var tokens = new List<TextToken>();
        foreach (var (text, style) in segments)
        {
            var cursor = 0;
            while (cursor < text.Length)
            {
                if (char.IsWhiteSpace(text[cursor]))
                {
                    var spaceStart = cursor;
                    while (cursor < text.Length && char.IsWhiteSpace(text[cursor]))
                    {
                        cursor++;
                    }
                    tokens.Add(new TextToken(text[spaceStart..cursor], style, true));
                    continue;
                }
                var wordStart = cursor;
                while (cursor < text.Length && !char.IsWhiteSpace(text[cursor]))
                {
                    cursor++;
                }
                tokens.Add(new TextToken(text[wordStart..cursor], style, false));
            }
        }
        return tokens;
    }

    private static bool HasVisibleContent(List<TextToken> tokens)
    {
        foreach (var token in tokens)
        {
            if (!token.IsSpace && token.Text.Length > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Adjacent tokens of equal style are merged and the merged text is measured again. Line ascent
    /// and height are the maxima over the runs' fonts, so a taller bold face sets the line, and
    /// width is the sum of run widths.
    /// </summary>
    private static LayoutLine BuildLine(List<TextToken> tokens, FontCache measurer)
    {
        var runs = new List<PdfTextRun>();
        foreach (var token in tokens)
        {
            if (token.Text.Length == 0)
            {
                continue;
            }
            if (runs.Count > 0 && runs[^1].Style.Equals(token.Style))
            {
                var merged = runs[^1].Text + token.Text;
                runs[^1] = new PdfTextRun(merged, token.Style, measurer.MeasureWidth(merged, token.Style));
            }
            else
            {
                runs.Add(new PdfTextRun(token.Text, token.Style, measurer.MeasureWidth(token.Text, token.Style)));
            }
        }
        var ascent = 0f;
        var height = 0f;
        var width = 0f;
        if (runs.Count == 0)
        {
            // With no non-empty tokens, the line takes the metrics of the default style.
            var (runAscent, runHeight) = measurer.MeasureMetrics(new TextRunStyle());
            ascent = runAscent;
            height = runHeight;
        }
        else
        {
            foreach (var run in runs)
            {
                var (runAscent, runHeight) = measurer.MeasureMetrics(run.Style);
                ascent = Math.Max(ascent, runAscent);
                height = Math.Max(height, runHeight);
                width += run.Width;
            }
        }
        return new LayoutLine(runs, width, height, ascent);
    }

    /// <summary>
    /// A zero-width line with no runs but the default style's ascent and height, so empty lines
    /// still take vertical space.
    /// </summary>
    private static LayoutLine BlankLine(FontCache measurer)
    {
        var (ascent, height) = measurer.MeasureMetrics(new TextRunStyle());
        return new LayoutLine(Array.Empty<PdfTextRun>(), 0, height, ascent);
    }

    private readonly record struct TextToken(string Text, TextRunStyle Style, bool IsSpace);

    /// <summary>
    /// Caches fonts keyed only by bold and italic; family and size are fixed for the cache's
    /// lifetime.
    /// </summary>
    private sealed class FontCache(string family, float fontSize) : IDisposable
    {
        private readonly Dictionary<(bool Bold, bool Italic), LoadedFont> _fonts = [];

        public float MeasureWidth(string text, TextRunStyle style)
        {
            return text.Length == 0
                ? 0
                : Load(style).Font.MeasureText(text);
        }

        public (float Ascent, float Height) MeasureMetrics(TextRunStyle style)
        {
            var font = Load(style).Font;
            var metrics = font.Metrics;
            // Skia reports ascent as a negative offset above the baseline, so it is negated.
            // Values under 0.5 fall back to 80% of the font size.
            var ascent = -metrics.Ascent;
            if (ascent is < 0.5f)
            {
                ascent = font.Size * 0.8f;
            }
            var descent = Math.Max(0f, metrics.Descent);
            var leading = Math.Max(0f, metrics.Leading);
            // With a 10pt font, ascent 8, descent 2 and leading 0, this gives max(10, 11.5) =
            // 11.5.
            var height = Math.Max(
                ascent + descent + leading,
                font.Size * LineSpacingMultiplier);
            return (ascent, height);
        }

        public void Dispose()
        {
            foreach (var font in _fonts.Values)
            {
                font.Dispose();
            }
            _fonts.Clear();
        }

        /// <summary>
        /// Fonts are created on first use and owned by the cache until Dispose.
        /// </summary>
        private LoadedFont Load(TextRunStyle style)
        {
            var key = (style.Bold, style.Italic);
            if (_fonts.TryGetValue(key, out var existing))
            {
                return existing;
            }
            var created = CreateFont(family, fontSize, style);
            _fonts[key] = created;
            return created;
        }
    }
}

/// <summary>
/// Owns both the font and its typeface; the shared SKTypeface.Default is left undisposed.
/// </summary>
internal sealed class LoadedFont : IDisposable
{
    public LoadedFont(SKTypeface typeface, SKFont font)
    {
        Typeface = typeface;
        Font = font;
    }
    public SKTypeface Typeface { get; }
    public SKFont Font { get; }
    public void Dispose()
    {
        Font.Dispose();
        if (Typeface != SKTypeface.Default)
        {
            Typeface.Dispose();
        }
    }
}

internal sealed class FormattedTextLayout
{
    public FormattedTextLayout(IReadOnlyList<LayoutLine> lines, float width, float height, string fontFamily, float fontSize)
    {
        Lines = lines;
        Width = width;
        Height = height;
        FontFamily = fontFamily;
        FontSize = fontSize;
    }
    public IReadOnlyList<LayoutLine> Lines { get; }
    public float Width { get; }
    public float Height { get; }
    public string FontFamily { get; }
    public float FontSize { get; }
}

internal sealed class LayoutLine(IReadOnlyList<PdfTextRun> runs, float width, float height, float ascent)
{
    public IReadOnlyList<PdfTextRun> Runs { get; } = runs;
    public float Width { get; } = width;
    public float Height { get; } = height;
    public float Ascent { get; } = ascent;
    /// <summary>
    /// Concatenation of the runs' text; trailing spaces were trimmed during wrapping, but inner
    /// whitespace is kept as in the source.
    /// </summary>
    public string Text => string.Concat(Runs.Select(run => run.Text));
}

/// <summary>
/// Width is in points, measured with the font for this run's style.
/// </summary>
internal sealed record PdfTextRun(string Text, TextRunStyle Style, float Width);
