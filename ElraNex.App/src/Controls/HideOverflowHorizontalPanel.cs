using Avalonia;
using Avalonia.Controls;

namespace ElraNex.App.Controls;

/// <summary>
/// One horizontal row that never wraps: children that no longer fit are put past the right edge,
/// where the panel's clip hides them.
/// </summary>
public sealed class HideOverflowHorizontalPanel : Panel
{
    private readonly List<Control> _hidden = [];

    public HideOverflowHorizontalPanel() => ClipToBounds = true;

    /// <summary>The visible children the last arrange had no room for.</summary>
    public IReadOnlyList<Control> HiddenChildren => _hidden;

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0, height = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            if (!child.IsVisible)
                continue;
            width += child.DesiredSize.Width;
            height = Math.Max(height, child.DesiredSize.Height);
        }

        return new Size(double.IsInfinity(availableSize.Width) ? width : Math.Min(width, availableSize.Width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _hidden.Clear();
        double x = 0;
        foreach (var child in Children)
        {
            if (!child.IsVisible)
                continue;
            var w = child.DesiredSize.Width;
            // Half a pixel of slack absorbs rounding in the measured widths.
            if (_hidden.Count == 0 && x + w <= finalSize.Width + 0.5)
            {
                child.Arrange(new Rect(x, 0, w, finalSize.Height));
                x += w;
            }
            else
            {
                _hidden.Add(child);
                child.Arrange(new Rect(finalSize.Width, 0, w, finalSize.Height));
            }
        }

        return finalSize;
    }
}
