/*
 * Lays out toolbar tab buttons in one clipped row. When their full width exceeds the space given,
 * the row shrinks by a fixed width and a "⋯" button appears beside it. The row panel decides
 * during arrange which tabs are pushed out of sight. The button's flyout reads that list each time
 * it opens, so its menu matches the last arrange. Tabs is the source, and the row's children are
 * rebuilt from it on every change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Metadata;

namespace ElraNex.App.Controls;

/// <summary>
/// The row of toolbar mode tabs. Tabs that don't fit are hidden at the right end and offered in
/// the menu of a "more" button that appears only then.
/// </summary>
public sealed class OverflowModeTabStrip : Control
{
    /// <summary>
    /// Reserved for the button in both measure and arrange; it must equal the button's Width, or
    /// the row and the button would overlap or leave a gap.
    /// </summary>
    private const double MoreButtonWidth = 36;

    private readonly HideOverflowHorizontalPanel _row = new();
    private readonly Button _more;
    private readonly MenuFlyout _menu = new() { Placement = PlacementMode.BottomEdgeAlignedRight };

    public OverflowModeTabStrip()
    {
        _more = new Button { Content = "⋯", Width = MoreButtonWidth, IsVisible = false, Flyout = _menu };
        _menu.Opening += (_, _) => FillMenu();
        Tabs.CollectionChanged += (_, _) =>
        {
            _row.Children.Clear();
            _row.Children.AddRange(Tabs);
        };
        LogicalChildren.Add(_row);
        VisualChildren.Add(_row);
        LogicalChildren.Add(_more);
        VisualChildren.Add(_more);
    }

    /// <summary>The tab buttons, in order.</summary>
    [Content]
    public Avalonia.Controls.Controls Tabs { get; } = [];

    public void CloseOverflowMenu() => _menu.Hide();

    /// <summary>
    /// Measures twice: first with unbounded width to learn the full width, then within what is
    /// left. Example: tabs 400 wide in 300 give overflow, a 264-wide row and a 300-wide total.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        _row.Measure(new Size(double.PositiveInfinity, availableSize.Height));
        var total = _row.DesiredSize.Width;
        var overflow = !double.IsInfinity(availableSize.Width) && total > availableSize.Width;
        _more.IsVisible = overflow;
        _more.Measure(availableSize);
        var rowWidth = overflow ? Math.Max(0, availableSize.Width - MoreButtonWidth) : availableSize.Width;
        _row.Measure(new Size(rowWidth, availableSize.Height));
        var width = _row.DesiredSize.Width + (overflow ? MoreButtonWidth : 0);
        return new Size(width, Math.Max(_row.DesiredSize.Height, overflow ? _more.DesiredSize.Height : 0));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var rowWidth = _more.IsVisible ? Math.Max(0, finalSize.Width - MoreButtonWidth) : finalSize.Width;
        _row.Arrange(new Rect(0, 0, rowWidth, finalSize.Height));
        _more.Arrange(new Rect(rowWidth, 0, _more.IsVisible ? MoreButtonWidth : 0, finalSize.Height));
        return finalSize;
    }

    /// <summary>
    /// Only Button tabs get entries; each entry reuses the tab's command and parameter, so choosing
    /// it acts like clicking the hidden tab.
    /// </summary>
    private void FillMenu()
    {
        _menu.Items.Clear();
        foreach (var tab in _row.HiddenChildren.OfType<Button>())
        {
            _menu.Items.Add(new MenuItem
            {
                Header = LabelOf(tab.Content),
                Command = tab.Command,
                CommandParameter = tab.CommandParameter,
            });
        }
    }

    /// <summary>The text of a tab's content (a label, or a label with a star beside it).</summary>
    private static string LabelOf(object? content) => content switch
    {
        string text => text,
        TextBlock block => block.Text ?? string.Empty,
        Panel panel => string.Join(" ", panel.Children.Select(LabelOf).Where(s => s.Length > 0)),
        _ => content?.ToString() ?? string.Empty,
    };
}
