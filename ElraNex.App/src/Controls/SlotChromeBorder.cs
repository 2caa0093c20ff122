using Avalonia;
using Avalonia.Controls;

namespace ElraNex.App.Controls;

/// <summary>The frame of a formula slot; it passes its content's math axis on to the row it sits in.</summary>
internal sealed class SlotChromeBorder : Border
{
    protected override Type StyleKeyOverride => typeof(Border);

    protected override Size MeasureOverride(Size availableSize)
    {
        var size = base.MeasureOverride(availableSize);
        if (Child is { } child)
            MathAxis.SetFromTop(this, BorderThickness.Top + Padding.Top + MathAxis.OfMeasured(child));
        return size;
    }
}
