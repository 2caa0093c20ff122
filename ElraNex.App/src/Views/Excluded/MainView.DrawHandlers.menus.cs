// Left out of the build (ElraNex.App.csproj: Compile Remove="src/Views/Excluded/**").
// Moved unchanged from MainView.DrawHandlers.cs: the lambda forms of the draw-style and create-angle menus call view-model members that exist nowhere
// (SetSelectedDrawStroke*, Create/RemoveAngleKeepingMenuAtSelectedPoint); the built copies in
// MainView.DrawHandlers.cs wire the MainView.MenuState state classes instead.

using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using ElraNex.App.Controls;
using ElraNex.Core.Plotting;
using ElraNex.Core.Presentation;
using ElraNex.App.ViewModels;
using ElraNex.Core.Grafted;
using ElraNex.App.Localization;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Builds and opens the style popup for one drawn element. OffersDrawGroupMenuOnSelection is
    /// asked before SelectDrawStyleTarget, so it sees the selection as it was before this call. If
    /// the target cannot be selected, no menu opens.
    /// </summary>
    private void OpenDrawStyleMenu(
        GeometryDrawControl plane,
        DrawStyleTargetKind target,
        int index,
        Point? touchAnchor)
    {
        if (_vm is null)
            return;

        var offerGroup = _vm.OffersDrawGroupMenuOnSelection(target, index);
        if (!_vm.SelectDrawStyleTarget(target, index))
            return;

        // The style is read once, only to set the initial checked state of each entry.
        var style = _vm.DrawStyleOf(target, index);
        var items = new List<Control>();
        var colorItems = new List<(MenuItem Item, GeometrySegmentColor Color)>();
        // The four colour entries appear in this fixed order.
        foreach (var color in new[]
                 {
                     GeometrySegmentColor.Blue,
                     GeometrySegmentColor.Black,
                     GeometrySegmentColor.Red,
                     GeometrySegmentColor.Green
                 })
        {
            // The segment exists only to get the hex colour for the swatch icon.
            var seg = new GeometrySegment(0, 0, 1, 0, "", color: color);
            // The shared GroupName makes the colour entries act as one radio group.
            var item = new MenuItem
            {
                Header = ElraNex.App.Localization.Localizer.T(SegmentColorKey(color)),
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "draw-stroke-color",
                IsChecked = style.Color == color,
                Icon = new Border
                {
                    Width = 14,
                    Height = 14,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(Color.Parse(seg.ColorHex))
                }
            };
            colorItems.Add((item, color));
            items.Add(item);
        }

        items.Add(new Separator());
        var dashedItem = new MenuItem
        {
            Header = ElraNex.App.Localization.Localizer.T("Draw.Menu.Dashed"),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = style.Dashed
        };
        var thinItem = new MenuItem
        {
            Header = ElraNex.App.Localization.Localizer.T("Draw.Menu.Thin"),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = style.Thin
        };
        var thickItem = new MenuItem
        {
            Header = ElraNex.App.Localization.Localizer.T("Draw.Menu.Thick"),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = style.Thick
        };
        // Each click selects the target again before changing it, and does nothing if that fails.
        // The click then acts on the element the menu was opened for, not on whatever is selected
        // by then.
        foreach (var (item, color) in colorItems)
        {
            item.Click += (_, _) =>
            {
                if (_vm.SelectDrawStyleTarget(target, index))
                    _vm.SetSelectedDrawStrokeColor(color);
            };
        }
        dashedItem.Click += (_, _) =>
        {
            if (_vm.SelectDrawStyleTarget(target, index))
                _vm.SetSelectedDrawStrokeDashed(dashedItem.IsChecked);
        };
        thinItem.Click += (_, _) =>
        {
            if (_vm.SelectDrawStyleTarget(target, index))
                _vm.SetSelectedDrawStrokeThin(thinItem.IsChecked);
        };
        thickItem.Click += (_, _) =>
        {
            if (_vm.SelectDrawStyleTarget(target, index))
                _vm.SetSelectedDrawStrokeThick(thickItem.IsChecked);
        };
        items.Add(dashedItem);
        items.Add(thinItem);
        items.Add(thickItem);
        // Final order: colours, separator, dashed/thin/thick, lock entries, then the group entries
        // when offerGroup was true.
        AppendDrawLockMenuItems(items);

        if (offerGroup)
            InsertDrawGroupMenuItems(items);

        OpenDrawMenuPopup(plane, items, touchAnchor);
    }

    /// <summary>
    /// Adds a create-angle submenu at the top of rows. Nothing is added when no angle can be made
    /// at the selected point, or when that point has no wedges.
    /// </summary>
    private void AppendDrawCreateAngleMenuItems(List<Control> rows)
    {
        if (_vm is null || !_vm.CanCreateAngleAtSelectedPoint())
            return;

        var wedges = _vm.GetAngleWedgesAtSelectedPoint();
        if (wedges.Count == 0)
            return;

        // The separator goes to index 0 first and the submenu to index 0 after, so the submenu
        // ends up above the separator, which sits above the existing rows.
        if (rows.Count > 0)
            rows.Insert(0, new Separator());

        var submenu = new MenuItem { Header = ElraNex.App.Localization.Localizer.T("Draw.Menu.CreateAngle") };
        var checkItems = new List<(MenuItem Item, AngleWedge Wedge)>();
        // Guides for every wedge are shown while the submenu is being built.
        _vm.SetDrawAngleWedgeGuides(wedges);
        foreach (var wedge in wedges)
        {
            var chosen = wedge;
            var item = new MenuItem
            {
                Header = chosen.Index.ToString(CultureInfo.InvariantCulture),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = _vm.IsAngleWedgePresent(chosen),
                StaysOpenOnClick = true
            };
            item.Click += (_, _) =>
            {
                if (item.IsChecked)
                    _vm.CreateAngleKeepingMenuAtSelectedPoint(chosen);
                else
                    _vm.RemoveAngleKeepingMenuAtSelectedPoint(chosen);
                // After each toggle, every check mark is reread from the view model and the full
                // guide set is restored. Check marks then match the angles that actually exist.
                foreach (var entry in checkItems)
                {
                    entry.Item.IsChecked = _vm.IsAngleWedgePresent(entry.Wedge);
                }
                _vm.SetDrawAngleWedgeGuides(wedges);
            };
            // Hovering an unchecked wedge narrows the guides to that single wedge.
            item.PointerEntered += (_, _) =>
            {
                if (!item.IsChecked)
                    _vm.SetDrawAngleWedgeGuides([chosen]);
            };
            item.PointerExited += OnDrawAngleWedgeMenuPointerExited;
            checkItems.Add((item, chosen));
            submenu.Items.Add(item);
        }

        rows.Insert(0, submenu);
    }
}
