using SkiaSharp;

namespace ElraNex.Core.Export;

/// <summary>
/// One laid-out piece of a formula: its advance width, its extent above and below the baseline,
/// its own ink and its children placed relative to its origin (left end of the baseline).
/// </summary>
internal sealed class FormulaBox
{
    public float Width { get; set; }
    public float Ascent { get; set; }
    public float Descent { get; set; }

    /// <summary>A phantom keeps its room but draws nothing.</summary>
    public bool Hidden { get; set; }

    /// <summary>Draws this box's own ink with its origin at (x, baseline).</summary>
    public Action<SKCanvas, float, float, SKPaint>? Ink { get; set; }

    public List<(FormulaBox Box, float Dx, float Dy)> Children { get; } = [];

    public float Height => Ascent + Descent;

    public void Add(FormulaBox child, float dx, float dy)
    {
        Children.Add((child, dx, dy));
        Ascent = Math.Max(Ascent, child.Ascent - dy);
        Descent = Math.Max(Descent, child.Descent + dy);
    }

    public void Draw(SKCanvas canvas, float x, float baseline, SKColor color)
    {
        using var paint = new SKPaint { IsAntialias = true, Color = color };
        Draw(canvas, x, baseline, paint);
    }

    private void Draw(SKCanvas canvas, float x, float baseline, SKPaint paint)
    {
        if (Hidden)
        {
            return;
        }

        Ink?.Invoke(canvas, x, baseline, paint);
        foreach (var (box, dx, dy) in Children)
        {
            box.Draw(canvas, x + dx, baseline + dy, paint);
        }
    }
}
