namespace ElraNex.Core.Model;

/// <summary>
/// The content of a text line: styled runs plus size, font and alignment. Offsets count UTF-16
/// characters of <see cref="PlainText"/>. The editing methods keep the runs normalized: no empty
/// runs, and no two neighbours with equal styles.
/// </summary>
public sealed class FormattedText
{
    public List<TextRun> Runs { get; } = [];

    public TextFontSizeKind FontSize { get; set; } = TextFontSizeKind.Normal;

    public float FontSizePx { get; set; } = (float)TextTypography.DefaultFontSizePx;

    public string FontFamily { get; set; } = TextTypography.DefaultFontFamily;

    public TextAlign Alignment { get; set; } = TextAlign.Left;

    public string PlainText => string.Concat(Runs.Select(r => r.Text));

    public int Length => Runs.Sum(r => r.Text.Length);

    public bool IsEmpty => Length == 0;

    /// <summary>Adds text at the end, merged into the last run when the style is the same.</summary>
    public void Append(string text, TextRunStyle style) => Insert(Length, text, style);

    /// <summary>Inserts text with a style at an offset (clamped to the text).</summary>
    public void Insert(int index, string text, TextRunStyle style)
    {
        ArgumentNullException.ThrowIfNull(style);
        if (string.IsNullOrEmpty(text))
            return;
        index = Math.Clamp(index, 0, Length);
        var (runIndex, offset) = Locate(index);
        if (runIndex == Runs.Count)
        {
            Runs.Add(new TextRun(text, style));
        }
        else
        {
            var run = Runs[runIndex];
            Runs.RemoveAt(runIndex);
            Runs.InsertRange(runIndex,
            [
                run with { Text = run.Text[..offset] },
                new TextRun(text, style),
                run with { Text = run.Text[offset..] },
            ]);
        }

        Normalize();
    }

    /// <summary>Removes a range (clamped to the text).</summary>
    public void Remove(int start, int length) => Rewrite(start, length, _ => null);

    /// <summary>Gives every character of a range the style <paramref name="change"/> makes from its own.</summary>
    public void ApplyStyle(int start, int length, Func<TextRunStyle, TextRunStyle> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        Rewrite(start, length, change);
    }

    /// <summary>
    /// The style typing at <paramref name="index"/> continues: the character before it, or the
    /// first one at the start; the default style for an empty text.
    /// </summary>
    public TextRunStyle StyleAt(int index)
    {
        if (Runs.Count == 0)
            return new TextRunStyle();
        index = Math.Clamp(index, 0, Length);
        var (runIndex, offset) = Locate(index);
        if (offset == 0 && runIndex > 0)
            return Runs[runIndex - 1].Style;
        return Runs[Math.Min(runIndex, Runs.Count - 1)].Style;
    }

    /// <summary>
    /// True when every character in the range satisfies <paramref name="predicate"/>; false for an
    /// empty range or one outside the text.
    /// </summary>
    public bool RangeAllMatch(int start, int length, Func<TextRunStyle, bool> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        var from = Math.Clamp(start, 0, Length);
        var to = Math.Clamp(start + Math.Max(0, length), 0, Length);
        if (to <= from)
            return false;
        var position = 0;
        foreach (var run in Runs)
        {
            var runEnd = position + run.Text.Length;
            if (runEnd > from && position < to && !predicate(run.Style))
                return false;
            position = runEnd;
        }

        return true;
    }

    public FormattedText Clone()
    {
        var copy = new FormattedText
        {
            FontSize = FontSize,
            FontSizePx = FontSizePx,
            FontFamily = FontFamily,
            Alignment = Alignment,
        };
        copy.Runs.AddRange(Runs);
        return copy;
    }

    /// <summary>Drops empty runs and merges neighbours with equal styles.</summary>
    public void Normalize()
    {
        for (var i = Runs.Count - 1; i >= 0; i--)
        {
            if (Runs[i].Text.Length == 0)
            {
                Runs.RemoveAt(i);
            }
            else if (i + 1 < Runs.Count && Runs[i].Style == Runs[i + 1].Style)
            {
                Runs[i] = Runs[i] with { Text = Runs[i].Text + Runs[i + 1].Text };
                Runs.RemoveAt(i + 1);
            }
        }
    }

    /// <summary>Run index and offset inside it of a text offset; (Runs.Count, 0) at the very end.</summary>
    private (int RunIndex, int Offset) Locate(int index)
    {
        var position = 0;
        for (var i = 0; i < Runs.Count; i++)
        {
            var length = Runs[i].Text.Length;
            if (index < position + length)
                return (i, index - position);
            position += length;
        }

        return (Runs.Count, 0);
    }

    /// <summary>Splits the runs at the range ends and restyles (or, for a null style, drops) the runs inside.</summary>
    private void Rewrite(int start, int length, Func<TextRunStyle, TextRunStyle?> change)
    {
        var from = Math.Clamp(start, 0, Length);
        var to = Math.Clamp(start + Math.Max(0, length), 0, Length);
        if (to <= from)
            return;
        var result = new List<TextRun>(Runs.Count + 2);
        var position = 0;
        foreach (var run in Runs)
        {
            var runStart = position;
            var runEnd = position + run.Text.Length;
            position = runEnd;
            var a = Math.Clamp(from - runStart, 0, run.Text.Length);
            var b = Math.Clamp(to - runStart, 0, run.Text.Length);
            if (a == b)
            {
                result.Add(run);
                continue;
            }

            result.Add(run with { Text = run.Text[..a] });
            if (change(run.Style) is { } style)
                result.Add(new TextRun(run.Text[a..b], style));
            result.Add(run with { Text = run.Text[b..] });
        }

        Runs.Clear();
        Runs.AddRange(result);
        Normalize();
    }
}
