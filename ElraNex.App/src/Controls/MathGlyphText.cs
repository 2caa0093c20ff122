using Avalonia;
using Avalonia.Controls;

namespace ElraNex.App.Controls;

/// <summary>
/// A formula glyph or run of symbols. It publishes its math axis a quarter em above the text's
/// baseline, so letters, operators and large operators line up with fraction bars.
/// </summary>
internal sealed class MathGlyphText : TextBlock
{
    private const double AxisHeightEm = 0.25;

    protected override Type StyleKeyOverride => typeof(TextBlock);

    protected override Size MeasureOverride(Size availableSize)
    {
        var size = base.MeasureOverride(availableSize);
        var baseline = Padding.Top + TextLayout.Baseline;
        MathAxis.SetFromTop(this, Math.Clamp(baseline - FontSize * AxisHeightEm, 0, size.Height));
        return size;
    }
}
