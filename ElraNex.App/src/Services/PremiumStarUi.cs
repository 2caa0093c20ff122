using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ElraNex.App.Localization;

namespace ElraNex.App.Services;

/// <summary>Menu and tab headers of premium features, with the complimentary star when it shows.</summary>
public static class PremiumStarUi
{
    public const string Star = "★";

    /// <summary>The plain label, or the label followed by a gold star and its tooltip.</summary>
    public static object Create(string label)
    {
        if (!PremiumAccess.ShowComplimentaryStar)
            return label;

        var star = new TextBlock
        {
            Text = Star,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0xA8, 0x00)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(star, Localizer.T("Premium.ComplimentaryTip"));
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children = { new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }, star },
        };
    }
}
