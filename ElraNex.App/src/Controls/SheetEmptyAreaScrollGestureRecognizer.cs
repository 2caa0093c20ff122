using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.GestureRecognizers;
using Avalonia.VisualTree;

namespace ElraNex.App.Controls;

/// <summary>
/// Drag-to-scroll for the sheet that starts only on empty parts of it: a press on a sheet section
/// (a line row or its reorder handle, class <c>sheetSection</c>) is left to the row.
/// </summary>
public sealed class SheetEmptyAreaScrollGestureRecognizer : ScrollGestureRecognizer
{
    public const string SectionClass = "sheetSection";

    /// <summary>True when <paramref name="source"/> lies in a sheet section.</summary>
    public static bool IsInsideSection(Visual source)
    {
        for (Visual? v = source; v is not null; v = v.GetVisualParent())
        {
            if (v is StyledElement { Classes: var classes } && classes.Contains(SectionClass))
                return true;
        }

        return false;
    }

    protected override void PointerPressed(PointerPressedEventArgs e)
    {
        if (e.Source is Visual source && IsInsideSection(source))
            return;
        base.PointerPressed(e);
    }
}
