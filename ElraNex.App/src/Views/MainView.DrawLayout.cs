/*
 * Sizes the drawing side panel's tool rail, routes close requests and builds the draw-plane
 * context menus. SyncDrawToolRailWrapCore measures the largest tool slot and estimates the rail
 * height. The height comes from layout when the panel already has the candidate width, and
 * otherwise from the parent height minus the command bar. From that height it picks a column
 * count, lets FitDrawPanelToWindow divide the window width with the template panel, and then sizes
 * the scroll viewer. The side and template panels' Min/MaxWidth are shared state written here and
 * reset to defaults by the two Restore methods. Closing asks the view model first, then
 * ShutdownHost ends the app through the desktop lifetime, the Android host or the window. Context
 * requests on the plane are hit-tested against labels, angles, points, style targets and geometry,
 * and menus open through one popup helper.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ElraNex.App.Controls;
using ElraNex.App.ViewModels;
using ElraNex.App.Services;
using ElraNex.Core.Plotting;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    // Fits the draw-tool rail into the side panel: chooses a column count that
    // fits the available rail height, widens the panel within the window when
    // needed, and falls back to a vertical scroll bar when the tools still overflow.
    private void SyncDrawToolRailWrapCore()
    {
        // With no view model or a closed draw panel, both panels get their default width limits
        // back, so a template panel shrunk for the tools is not left narrow.
        if (_vm is null || !_vm.IsDrawPanelOpen)
        {
            RestoreDrawPanelWidthLimits();
            return;
        }

        var scroll = this.FindControl<ScrollViewer>("DrawToolRailScroll");
        var rail = this.FindControl<WrapPanel>("DrawToolRail");
        var panel = this.FindControl<Border>("SidePlotPanel");
        // If any named part cannot be found, no limits or sizes are changed.
        if (scroll is null || rail is null || panel is null)
        {
            return;
        }

        // Pitch is the largest visible tool slot, and the count is at least 1, so the divisions
        // below never divide by a zero count.
        var (pitchWidth, pitchHeight, count) = MeasureDrawRailPitch(rail);
        double chrome = DrawPanelChrome(scroll, _vm.IsDrawFullscreen);
        bool fullscreen = _vm.IsDrawFullscreen;
        double windowWidth = DrawToolWindowWidth();
        // A width of 0 means neither the view nor the host viewport has been measured yet. The
        // only change then is a 900 cap on an unbounded non-fullscreen panel.
        if (windowWidth <= 1.0)
        {
            if (!fullscreen && double.IsInfinity(panel.MaxWidth))
            {
                panel.MaxWidth = 900.0;
            }
            return;
        }

        // Fullscreen uses the whole window width: template limits return to defaults and the side
        // panel is unbounded.
        if (fullscreen)
        {
            RestoreTemplatePanelWidthLimits();
            panel.MinWidth = 0.0;
            panel.MaxWidth = double.PositiveInfinity;
        }

        // The starting width is the view model's width clipped to the panel's MaxWidth, or to the
        // window width while MaxWidth is still infinite.
        double panelWidth = fullscreen
            ? windowWidth
            : Math.Min(_vm.SidePlotPanelWidth, double.IsInfinity(panel.MaxWidth) ? windowWidth : panel.MaxWidth);
        double railHeight = RailHeightFor(scroll, panel, panelWidth);
        // Example: 10 tools, pitch height 40 and rail height 150 give floor(150.5 / 40) = 3 per
        // column, so ceil(10 / 3) = 4 columns.
        int columns = ColumnsForHeight(count, pitchHeight, railHeight);
        double fittedWidth = fullscreen
            ? windowWidth
            : FitDrawPanelToWindow(panel, windowWidth, columns * pitchWidth + chrome);
        if (!fullscreen)
        {
            // Re-measure at the fitted width: a different rail height can change
            // the number of columns the tools need.
            int fittedColumns = ColumnsForHeight(count, pitchHeight, RailHeightFor(scroll, panel, fittedWidth));
            // The larger of the two column counts is used, so a column needed at either height is
            // not lost when the width changes.
            double toolsNeed = Math.Max(columns, fittedColumns) * pitchWidth + chrome;
            fittedWidth = FitDrawPanelToWindow(panel, windowWidth, toolsNeed);
            railHeight = RailHeightFor(scroll, panel, fittedWidth);
            columns = ColumnsForHeight(count, pitchHeight, railHeight);
        }

        // Only the width left after chrome can hold tool columns, and it never goes below 0.
        double available = Math.Max(0.0, fittedWidth - chrome);
        // The 0.5 tolerance lets a width just short of a whole pitch still count. For example,
        // 119.6 with pitch 40 gives floor(120.1 / 40) = 3 columns.
        int fitColumns = Math.Max(1, (int)Math.Floor((available + 0.5) / pitchWidth));
        int usedColumns = Math.Min(columns, fitColumns);
        // Rows follow from the columns that actually fit, which can be fewer than the height-based
        // count.
        int rows = Math.Max(1, (int)Math.Ceiling((double)count / usedColumns));
        // Overflow means the stacked rows exceed the rail height by more than 1 pixel.
        bool overflows = rows * pitchHeight > railHeight + 1.0;
        double scrollBarAllowance = 0.0;
        if (overflows)
        {
            // Leave room for the vertical scroll bar and check again.
            scrollBarAllowance = TouchFilledSlotTolerance;
            double narrowed = Math.Max(0.0, available - scrollBarAllowance);
            fitColumns = Math.Max(1, (int)Math.Floor((narrowed + 0.5) / pitchWidth));
            usedColumns = Math.Min(columns, fitColumns);
            rows = Math.Max(1, (int)Math.Ceiling((double)count / usedColumns));
            overflows = rows * pitchHeight > railHeight + 1.0;
            if (!overflows)
            {
                scrollBarAllowance = 0.0;
            }
        }

        // The rail is as wide as its used columns plus any scroll-bar allowance, but never wider
        // than the available width.
        double railWidth = Math.Min(available, usedColumns * pitchWidth + scrollBarAllowance);
        // When overflowing, the cap is the full content height so the scroll viewer can scroll
        // every row. Otherwise it is the rail height, but at least one pitch.
        double railMaxHeight = overflows ? rows * pitchHeight + 0.5 : Math.Max(pitchHeight, railHeight);
        // Only vertical scrolling is possible, and only when the tools overflow.
        scroll.VerticalScrollBarVisibility = overflows ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        scroll.ClipToBounds = true;
        rail.ClipToBounds = true;
        // MaxHeight is written only on a change of more than 0.5 pixels, so repeated syncs do not
        // keep invalidating measure.
        if (double.IsNaN(rail.MaxHeight) || double.IsInfinity(rail.MaxHeight)
            || Math.Abs(rail.MaxHeight - railMaxHeight) > 0.5)
        {
            rail.MaxHeight = railMaxHeight;
        }

        // Measuring with unbounded width at the capped height reports the width the rail really
        // wants. That width replaces the computed one when it is larger but still fits the
        // available width, so the last column is not clipped.
        rail.Measure(new Size(double.PositiveInfinity, railMaxHeight));
        double desiredWidth = Math.Ceiling(rail.DesiredSize.Width);
        if (desiredWidth > railWidth + 0.5 && desiredWidth <= available + 0.5)
        {
            railWidth = desiredWidth;
        }

        // Width and MinWidth are set together, and only when either has drifted by more than 0.5
        // pixels.
        if (double.IsNaN(scroll.Width) || Math.Abs(scroll.Width - railWidth) > 0.5
            || Math.Abs(scroll.MinWidth - railWidth) > 0.5)
        {
            scroll.Width = railWidth;
            scroll.MinWidth = railWidth;
        }
    }

    private static int ColumnsForHeight(int count, double pitchH, double height)
    {
        // Slots per column come from the height with a 0.5 tolerance and are at least 1. A height
        // below one pitch therefore gives one slot per column, which makes the column count equal
        // to the tool count.
        int perColumn = Math.Max(1, (int)Math.Floor((height + 0.5) / pitchH));
        return Math.Max(1, (int)Math.Ceiling((double)count / perColumn));
    }

    // Shares the window width between the template panel and the draw panel,
    // shrinking the template panel first when the tools need the room.
    private double FitDrawPanelToWindow(Border panel, double windowWidth, double toolsNeed)
    {
        // A closed template panel is counted as 28 wide.
        bool templateOpen = _vm?.IsTemplatePanelOpen ?? false;
        double templateWidth = templateOpen ? _vm!.TemplatePanelWidth : 28.0;
        var template = templateOpen ? this.FindControl<Border>("TemplatePanel") : null;
        if (template is not null)
        {
            // Room is what the template panel may keep after the tools and a fixed 36 reserve.
            double room = windowWidth - toolsNeed - 36.0;
            // Example: window 1000, tools 700 and template 400 give room 264. The template is
            // capped at 264, and the side panel below gets 1000 - 264 - 36 = 700. A negative room
            // drops the 36 reserve, clamped at 0.
            if (room < templateWidth)
            {
                template.MinWidth = 0.0;
                template.MaxWidth = room >= 0.0 ? room : Math.Max(0.0, windowWidth - toolsNeed);
                templateWidth = template.MaxWidth;
            }
            else
            {
                // Enough room: the template keeps its default 200 to 560 range.
                RestoreTemplatePanelWidthLimits();
            }
        }
        else
        {
            RestoreTemplatePanelWidthLimits();
        }

        double maxWidth = windowWidth - templateWidth - 36.0;
        // If the tools do not fit after the reserve, the 36 is given back to the side panel.
        if (maxWidth < toolsNeed)
        {
            maxWidth = Math.Max(0.0, windowWidth - templateWidth);
        }
        // The side panel's maximum is kept within 0 and the window width, then capped at 900.
        maxWidth = Math.Min(windowWidth, Math.Max(0.0, maxWidth));
        maxWidth = Math.Min(900.0, maxWidth);
        // The minimum is 280 unless the maximum is smaller, and MaxWidth is set to at least
        // MinWidth so the pair stays ordered.
        double minWidth = Math.Min(280.0, maxWidth);
        if (Math.Abs(panel.MinWidth - minWidth) > 0.5)
        {
            panel.MinWidth = minWidth;
        }
        if (double.IsInfinity(panel.MaxWidth) || Math.Abs(panel.MaxWidth - maxWidth) > 0.5)
        {
            panel.MaxWidth = Math.Max(minWidth, maxWidth);
        }
        // Returns the width the panel will actually get: the view model's width clipped to the new
        // MaxWidth, or that maximum when there is no view model.
        return Math.Min(_vm?.SidePlotPanelWidth ?? maxWidth, panel.MaxWidth);
    }

    private double DrawToolWindowWidth()
    {
        // The view's own width is preferred. The host viewport is the fallback, and 0 is returned
        // when neither is known.
        if (Bounds.Width > 1.0)
        {
            return Bounds.Width;
        }
        return AppHost.ViewportWidth > 1.0 ? AppHost.ViewportWidth : 0.0;
    }

    // Horizontal space around the rail that the tools cannot use.
    private double DrawPanelChrome(ScrollViewer scroll, bool fullscreen)
    {
        // The gutter applies only outside fullscreen. Content margin and panel border are skipped
        // when those parts cannot be found.
        double gutter = fullscreen ? 0.0 : 6.0;
        double contentMargin = 0.0;
        var content = this.FindControl<Panel>("SidePlotContent");
        if (content is not null)
        {
            contentMargin = content.Margin.Left + content.Margin.Right;
        }
        double border = 0.0;
        var panel = this.FindControl<Border>("SidePlotPanel");
        if (panel is not null)
        {
            border = panel.BorderThickness.Left + panel.BorderThickness.Right;
        }
        return gutter + border + contentMargin + scroll.Margin.Left + scroll.Margin.Right
            + scroll.Padding.Left + scroll.Padding.Right;
    }

    private double RailHeightFor(ScrollViewer scroll, Border panel, double panelWidth)
    {
        // The laid-out height is only trustworthy when the panel already has this width.
        if (scroll.Bounds.Height > TouchSlotTargetScreenHeight
            && panel.Bounds.Width > 1.0
            && Math.Abs(panel.Bounds.Width - panelWidth) < 1.5)
        {
            // The laid-out height is also rejected when it is below one touch slot.
            return scroll.Bounds.Height;
        }
        return PredictDrawRailHeight(scroll, panelWidth);
    }

    private double PredictDrawRailHeight(ScrollViewer scroll, double panelWidth)
    {
        double available = 0.0;
        // Height comes from the scroll viewer's parent, else from this view, and stays 0 when
        // neither has been laid out.
        if (scroll.Parent is Layoutable parent && parent.Bounds.Height > 1.0)
        {
            available = parent.Bounds.Height;
        }
        else if (Bounds.Height > 1.0)
        {
            available = Bounds.Height;
        }

        double barHeight = 0.0;
        var bar = DrawCommandBar(scroll);
        if (bar is not null)
        {
            double chrome = DrawPanelChrome(scroll, _vm?.IsDrawFullscreen ?? false);
            // Adding the scroll margins and padding back removes them from the chrome, because the
            // bar sits beside the scroll viewer and does not get its margins. The width is at
            // least 1.
            double barWidth = Math.Max(1.0, panelWidth - chrome + scroll.Margin.Left + scroll.Margin.Right
                + scroll.Padding.Left + scroll.Padding.Right);
            // The bar is measured at the candidate width, so a bar whose height depends on its
            // width is predicted for the width being tried.
            bar.Measure(new Size(barWidth, double.PositiveInfinity));
            barHeight = bar.DesiredSize.Height + bar.Margin.Top + bar.Margin.Bottom;
        }

        double height = available - barHeight - scroll.Margin.Top - scroll.Margin.Bottom;
        // A predicted height below one touch slot falls back to the scroll viewer's laid-out
        // height, and the result never goes below one touch slot.
        if (height < TouchSlotTargetScreenHeight && scroll.Bounds.Height > 1.0)
        {
            height = scroll.Bounds.Height;
        }
        return Math.Max(TouchSlotTargetScreenHeight, height);
    }

    // The command bar docked above the rail in the same dock panel.
    private static Border? DrawCommandBar(ScrollViewer scroll)
    {
        if (scroll.Parent is not DockPanel dock)
        {
            return null;
        }
        // Returns the first Border docked to the top. It returns null when the parent is not a
        // DockPanel or no such child exists.
        foreach (var child in dock.Children)
        {
            if (child is Border border && DockPanel.GetDock(border) == Dock.Top)
            {
                return border;
            }
        }
        return null;
    }

    // Largest slot size among the visible tools and how many there are.
    private static (double Width, double Height, int Count) MeasureDrawRailPitch(WrapPanel rail)
    {
        int count = 0;
        // The 36 width and one-touch-slot height are floors, so tiny or unmeasured tools cannot
        // shrink the pitch.
        double width = 36.0;
        double height = TouchSlotTargetScreenHeight;
        foreach (var child in rail.Children)
        {
            if (child is null || !child.IsVisible)
            {
                continue;
            }
            count++;
            // Each visible child is measured unconstrained to get its natural size. Sizes of 1
            // pixel or less are ignored.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (child.DesiredSize.Width > 1.0)
            {
                width = Math.Max(width, child.DesiredSize.Width);
            }
            if (child.DesiredSize.Height > 1.0)
            {
                height = Math.Max(height, child.DesiredSize.Height);
            }
        }
        return (width, height, Math.Max(1, count));
    }

    private void RestoreDrawPanelWidthLimits()
    {
        RestoreTemplatePanelWidthLimits();
        var panel = this.FindControl<Border>("SidePlotPanel");
        // In fullscreen the side panel keeps the unbounded width set by the sync, and only the
        // template limits are reset.
        if (panel is null || _vm?.IsDrawFullscreen == true)
        {
            return;
        }
        panel.MinWidth = 280.0;
        panel.MaxWidth = 900.0;
    }

    private void RestoreTemplatePanelWidthLimits()
    {
        var template = this.FindControl<Border>("TemplatePanel");
        if (template is null)
        {
            return;
        }
        // Values are compared before writing, so setting defaults that are already in place does
        // not invalidate layout.
        if (Math.Abs(template.MinWidth - 200.0) > 0.5)
        {
            template.MinWidth = 200.0;
        }
        if (Math.Abs(template.MaxWidth - 560.0) > 0.5)
        {
            template.MaxWidth = 560.0;
        }
    }

    private async Task RequestCloseAsync()
    {
        // Once set, every later close request returns at once without asking the view model.
        if (_closeWithoutPrompt)
        { 
            return;
        }

        // The view model may veto closing (for example over unsaved changes).
        if (_vm is not null && !await _vm.TryCloseApplicationAsync().ConfigureAwait(true))
        {
            return;
        }
        // The flag is set before shutdown so a close request raised during shutdown returns
        // without a second prompt.
        _closeWithoutPrompt = true;
        ShutdownHost();
    }

    private void ShutdownHost()
    {
        // Desktop path: close the window and ask Avalonia's classic desktop lifetime to exit.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // The window is closed before the lifetime is told to shut down.
            HostWindow?.Close();
            lifetime.Shutdown();
            return;
        }

        // Android has no desktop lifetime; the host ends the app.
        if (AppHost.IsAndroid) { AppHost.TryShutdownHost?.Invoke(); return; }
        // Any other window host: HandleHostClosing cancelled the window's own close, so it is closed here.
        HostWindow?.Close();
    }

    private void OnAnyButtonClick(object? sender, RoutedEventArgs e)
    {
        // A pending sign-chart label edit takes focus instead of the editor.
        if (_vm?.ConsumeSignChartLabelFocusRequest() == true)
        {
            // On touch-oriented hosts the label box is not focused. Posting at Input priority
            // defers focus until the click has finished routing.
            if (!AppHost.IsTouchOriented)
            { 
                Avalonia.Threading.Dispatcher.UIThread.Post(FocusSignChartLabelBox,
                    Avalonia.Threading.DispatcherPriority.Input); 
            }
            // Returning early keeps FocusEditor from taking focus away from the label box.
            return;
        }

        if (ConsumeDrawLabelFocusRequest())
        {
            if (!AppHost.IsTouchOriented)
            { 
                Avalonia.Threading.Dispatcher.UIThread.Post(FocusDrawLabelBox,
                Avalonia.Threading.DispatcherPriority.Input); 
            }
            return;
        }

        // Otherwise return focus to the text editor after any panel interaction.
        FocusEditor(false);
    }

    private void OnDrawPointClicked(object? sender, GeometryPointClickedEventArgs e)
    {
        // After a point is placed, focus moves to the label box when it can.
        _vm?.PlaceDrawPoint(e.X, e.Y);
        TryFocusDrawLabelBox();
    }

    private void OnDrawAngleClicked(object? sender, GeometryDrawAngleEventArgs e)
    {
        _vm?.SelectDrawAngle(e.AngleIndex);
        TryFocusDrawLabelBox();
    }

    private void OnDrawEndpointHover(object? sender, GeometryPointClickedEventArgs e)
        => _vm?.UpdateDrawEndpointPreview(e.X, e.Y, e.HitTolerancePlot, e.InsidePlot);

    private void OnDrawContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Without a view model, or when the sender is not a draw plane, the event is left
        // unhandled.
        if (_vm is null || sender is not GeometryDrawControl plane) return;
        // A long-press supplies its own anchor point; otherwise use the event position.
        bool hasPoint = plane.TryConsumeTouchContextPoint(out var point);
        // With neither a long-press point nor a position, no hit test runs and the blank-canvas
        // menu opens at default placement.
        if (hasPoint || e.TryGetPosition(plane, out point))
        {
            var label = plane.HitTestLabel(point, out int labelIndex, out double labelDistance);
            // A label yields to a point that lies closer to the press.
            bool pointWins = plane.TryMeasureNearestPointDistancePx(point, out var pointDist)
                           && label != GeometryLabelTargetKind.None
                           && GeometryDrawHitRules.PreferFirstWhenCloser(pointDist, labelDistance);
            if (label != GeometryLabelTargetKind.None && !pointWins)
            {
                // Only a long-press passes an anchor point. Mouse requests open at the menu's
                // default placement.
                OpenDrawLabelMenu(plane, label, labelIndex, hasPoint ? point : null);
                e.Handled = true;
                return;
            }
            // A hit angle is weighed against the nearest point and edge, but only when the press
            // maps to plot coordinates.
            int angleIndex = plane.HitTestAngleIndex(point, out double angleLabelDist);
            if (angleIndex >= 0
                 && plane.TryGetMathPoint(point, out _, out _, out var mathTolerance))
            {
                plane.TryMeasureNearestPointDistanceMath(point, out var pointMathDist, out _);
                // An angle wins over a nearby point, and over an edge when one is hit.
                bool hasEdgeDist = plane.TryMeasureNearestEdgeDistanceMath(
                    point, out var edgeDist, out _, out _);
                if (GeometryDrawHitRules.PreferAngleOverPoint(angleLabelDist, pointMathDist, mathTolerance)
                    && (!hasEdgeDist
                        || GeometryDrawHitRules.PreferAngleOverEdge(
                            angleLabelDist, edgeDist)))
                {
                    OpenDrawAngleMenu(plane, angleIndex, hasPoint ? point : null);
                    e.Handled = true;
                    return;
                }
            }
            int pointIndex = plane.HitTestPointIndex(point);
            if (pointIndex >= 0)
            {
                OpenDrawPointLockMenu(plane, pointIndex, hasPoint ? point : null);
                e.Handled = true;
                return;
            }
            var styleTarget = plane.HitTestStyleTarget(point, out int styleIndex);
            if (styleTarget != DrawStyleTargetKind.None)
            {
                OpenDrawStyleMenu(plane, styleTarget, styleIndex, hasPoint ? point : null);
                e.Handled = true;
                return;
            }
            // An angle that lost to a point or edge still gets its menu when no point lock or
            // style target claimed the press.
            if (angleIndex >= 0)
            {
                OpenDrawAngleMenu(plane, angleIndex, hasPoint ? point : null);
                e.Handled = true;
                return;
            }
            if (plane.HitTestGeometry(point))
            {
                // Drawable geometry owns its gesture; suppress the plane menu.
                plane.ContextMenu = null;
                e.Handled = true;
                return;
            }
        }

        // Blank canvas: plane and axis-number toggles.
        var planeItem = new Avalonia.Controls.MenuItem
        {
            Header = Localization.Localizer.T("Draw.Menu.CartesianPlane"),
            ToggleType = Avalonia.Controls.MenuItemToggleType.CheckBox,
            IsChecked = _vm.DrawShowCartesianPlane
        };
        // Each toggle flips the view model flag rather than reading the item's checked state.
        planeItem.Click += (_, _) =>
        {
            // Clicking a checked item unchecks it.
            _vm.DrawShowCartesianPlane = !_vm.DrawShowCartesianPlane;
        };
        var numbersItem = new Avalonia.Controls.MenuItem
        {
            Header = Localization.Localizer.T("Draw.Menu.AxisNumbers"),
            ToggleType = Avalonia.Controls.MenuItemToggleType.CheckBox,
            IsChecked = _vm.DrawShowAxisNumbers
        };
        numbersItem.Click += (_, _) =>
        {
            _vm.DrawShowAxisNumbers = !_vm.DrawShowAxisNumbers;
        };
        // Both items go through the shared popup, so they stay open on click.
        OpenDrawMenuPopup(plane, [planeItem, numbersItem], hasPoint ? point : null);
        e.Handled = true;
    }

    private void InsertDrawGroupMenuItems(System.Collections.Generic.List<Avalonia.Controls.Control> rows)
    {
        if (_vm is null) return;
        // Group and Divide are placed first. A separator goes at index 2 only when other rows
        // already existed, so a menu with just these two has no stray separator.
        bool hadExistingRows = rows.Count > 0;
        var groupItem = new Avalonia.Controls.MenuItem
        {
            Header = Localization.Localizer.T("Draw.Menu.Group"),
            IsEnabled = _vm.CanGroupSelectedDrawCurves
        };
        var divideItem = new Avalonia.Controls.MenuItem
        {
            Header = Localization.Localizer.T("Draw.Menu.Divide"),
            IsEnabled = _vm.CanDivideSelectedDrawCurves
        };
        // After acting, both enable states are re-read, so the items match the new selection while
        // the menu is shown.
        groupItem.Click += (_, _) =>
        {
            _vm.GroupSelectedDrawCurves();
            groupItem.IsEnabled = _vm.CanGroupSelectedDrawCurves;
            divideItem.IsEnabled = _vm.CanDivideSelectedDrawCurves;
        };
        divideItem.Click += (_, _) =>
        {
            _vm.DivideSelectedDrawCurves();
            groupItem.IsEnabled = _vm.CanGroupSelectedDrawCurves;
            divideItem.IsEnabled = _vm.CanDivideSelectedDrawCurves;
        };
        rows.Insert(0, divideItem);
        rows.Insert(0, groupItem);
        if (hadExistingRows)
        {
            rows.Insert(2, new Avalonia.Controls.Separator());
        }
    }

    // Shared popup for the point lock, style and blank-canvas menus. Items keep
    // the menu open on click; a press inside the menu is recorded in the tunnel
    // phase so the following Closing can be cancelled, and the mark is cleared
    // on the next dispatcher turn (a stale mark would swallow later dismissals).
    // Outside presses and Escape still close the menu normally.
    private void OpenDrawMenuPopup(GeometryDrawControl plane,
        System.Collections.Generic.IReadOnlyList<Avalonia.Controls.Control> rows,
        Avalonia.Point? touchAnchor)
    {
        var menu = new Avalonia.Controls.ContextMenu();
        foreach (var row in rows)
        {
            // Only MenuItems stay open on click; separators and other rows are added as they are.
            if (row is Avalonia.Controls.MenuItem item) item.StaysOpenOnClick = true;
            menu.Items.Add(row);
        }
        bool pressInside = false;
        // Each inside press takes a new ticket, and a posted reset clears the flag only if no
        // later press happened. For example, press A gets ticket 1 and press B ticket 2; reset 1
        // then sees generation 2 and leaves the flag set.
        int generation = 0;
        Avalonia.Controls.TopLevel? top = null;
        EventHandler<PointerPressedEventArgs>? preview = null;
        preview = (_, e) =>
        {
            // The top level is looked up lazily in case the press arrives before Opened has run.
            top ??= Avalonia.Controls.TopLevel.GetTopLevel(plane);
            if (top is null) return;
            // Hit-test past the light-dismiss overlay so a press on the menu
            // surface itself is recognised.
            if (Avalonia.Input.InputExtensions.InputHitTest(top, e.GetPosition(top),
                    v => v.GetType().Name != "LightDismissOverlayLayer")
                is not Avalonia.Visual visual
                || (!ReferenceEquals(visual, menu)
                    && !Avalonia.VisualTree.VisualExtensions.IsVisualAncestorOf(menu, visual)))
                return;
            int ticket = ++generation;
            pressInside = true;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (ticket == generation) pressInside = false;
            }, Avalonia.Threading.DispatcherPriority.Background);
        };
        menu.Closing += (_, e) =>
        {
            if (pressInside) e.Cancel = true;
        };
        menu.Opened += (_, _) =>
        {
            top = Avalonia.Controls.TopLevel.GetTopLevel(plane);
            // The tunnel handler also receives presses already marked handled, so presses on menu
            // items are still recorded.
            top?.AddHandler(InputElement.PointerPressedEvent, preview,
                Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
            // Plane gestures are blocked while the menu is open and unblocked in Closed.
            plane.SetDrawMenuBlocksGestures(true);
        };
        menu.Closed += (_, _) =>
        {
            plane.SetDrawMenuBlocksGestures(false);
            // Any angle wedge preview or guides shown for the menu end with it.
            _vm?.ClearDrawAngleWedgePreview();
            _vm?.ClearDrawAngleWedgeGuides();
            // The handler is removed so the top level does not keep a closed menu's press handler.
            if (top is not null && preview is not null)
            {
                top.RemoveHandler(InputElement.PointerPressedEvent, preview);
            }
        };
        // Assigning ContextMenu makes this menu the plane's current one, replacing any earlier
        // popup.
        plane.ContextMenu = menu;
        if (touchAnchor is { } touchPoint)
        {
            // Touch: anchor the menu to a one-pixel rectangle at the long-press
            // point, offset so it does not sit under the finger.
            menu.PlacementTarget = plane;
            menu.Placement = PlacementMode.AnchorAndGravity;
            menu.PlacementAnchor = PopupAnchor.BottomLeft;
            menu.PlacementGravity = PopupGravity.TopLeft;
            // Gravity toward the top-left places the menu above and left of the 1x1 anchor before
            // the positive offsets shift it.
            menu.PlacementRect = new Avalonia.Rect(touchPoint, new Avalonia.Size(1.0, 1.0));
            menu.HorizontalOffset = TouchFilledSlotTolerance;
            menu.VerticalOffset = TouchFilledSlotTolerance;
            menu.Open(plane);
            return;
        }
        // Without a touch anchor the menu opens with its default placement on the plane.
        menu.Open(plane);
    }
}
