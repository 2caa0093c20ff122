namespace ElraNex.Core.Model;

/// <summary>The content of a text line: styled runs plus size, font and alignment.</summary>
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
}
