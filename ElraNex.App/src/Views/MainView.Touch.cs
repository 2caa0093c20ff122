/*
 * Handles touch and pointer input on the sheet and the touch-specific layout around it. The symbol
 * panel is moved into a popup that fits between the tab strip and the math keyboard, and it is put
 * back when the popup closes. On touch tablets the sheet gets wide scroll bars, and pinch gestures
 * change the zoom. A press records its position, line index, graph-media flag and picked formula
 * slot in fields. The matching release reads those fields and resets them. It then places a
 * formula or text caret, zooms in on small or ambiguous slots, and opens or closes the on-screen
 * keyboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraNex.App.Controls;
using ElraNex.App.ViewModels;
using ElraNex.Core.Editing;
using ElraNex.Core.Model;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Moves the shared symbol panel into the popup's ScrollViewer while the view model says the
    /// popup is open, and back out when it closes. Its parent and child index are remembered so it
    /// returns to the same place. If any of the three named controls is missing, nothing happens.
    /// </summary>
    void SyncFormulaSymbolPopup()
    {
        var panel = this.FindControl<Panel>("FormulaSymbolPanel");
        var scroll = this.FindControl<ScrollViewer>("FormulaSymbolPopupScroll");
        var chrome = this.FindControl<Border>("FormulaSymbolPopupChrome");
        if (panel is null || scroll is null || chrome is null)
            return;

        if (_vm?.IsFormulaSymbolPopupOpen == true)
        {
            // A control can have only one parent, so the panel is removed from its home before it
            // becomes the scroll content; this reparenting happens only on the first sync while
            // open.
            if (scroll.Content != panel)
            {
                // If the panel's parent is not a Panel, it is left where it is and no home is
                // recorded.
                if (panel.Parent is Panel home)
                {
                    _formulaSymbolHome = home;
                    _formulaSymbolHomeIndex = home.Children.IndexOf(panel);
                    home.Children.Remove(panel);
                    scroll.Content = panel;
                }
            }

            // The tab strip's overflow menu is closed on every sync while the symbol popup is
            // open.
            this.FindControl<OverflowModeTabStrip>("ModeTabStrip")?.CloseOverflowMenu();

            // Before layout has given this view a size, 360 by 640 is assumed.
            var width = Bounds.Width > 0 ? Bounds.Width : 360;
            var height = Bounds.Height > 0 ? Bounds.Height : 640;
            // The popup's top limit is 4 px below the bottom edge of the tab strip, mapped into
            // this view; it stays 0 if the strip cannot be mapped.
            var top = 0d;
            if (this.FindControl<Control>("ModeTabStrip") is { } tabs
                && tabs.TranslatePoint(new Point(0, tabs.Bounds.Height), this) is { } tabsBottom)
            {
                top = tabsBottom.Y + 4;
            }

            // The keyboard's top edge becomes the lower limit only when the keyboard is visible
            // and lies below the top limit; for example, top 52 and keyboard at 400 give MaxHeight
            // 400 - 52 - 8 = 340.
            var bottom = height;
            var keyboardHost = this.FindControl<Border>("MathKeyboardHost");
            if (keyboardHost?.IsVisible == true
                && keyboardHost.TranslatePoint(default, this) is { } keyboardTop
                && keyboardTop.Y > top)
            {
                bottom = keyboardTop.Y;
            }

            // The sizes have floors of 160 wide and 96 high, so a very small view still gets a
            // usable popup; a width of 300 gives MaxWidth 284.
            chrome.MaxWidth = Math.Max(160, width - 16);
            chrome.MaxHeight = Math.Max(96, bottom - top - 8);
            return;
        }

        // The saved index is clamped because the home panel's child count may have changed while
        // the panel was away; index 5 with 3 children inserts at 3, the end.
        if (scroll.Content == panel)
        {
            scroll.Content = null;
            if (_formulaSymbolHome is not null)
            {
                var insertAt = Math.Clamp(_formulaSymbolHomeIndex, 0, _formulaSymbolHome.Children.Count);
                _formulaSymbolHome.Children.Insert(insertAt, panel);
            }
        }
    }

    /// <summary>
    /// Device-info changes can arrive off the UI thread, and classes and resources must be changed
    /// on it, so the work is posted when needed.
    /// </summary>
    void OnDeviceInfoChangedForScrollBars()
    {
        if (Dispatcher.UIThread.CheckAccess())
            ApplyTouchScrollBars();
        else
            Dispatcher.UIThread.Post(ApplyTouchScrollBars);
    }

    /// <summary>
    /// Wide sheet scroll bars apply only when the host is both touch-oriented and in tablet layout.
    /// </summary>
    static bool UseWideSheetScrollBars =>
        AppHost.IsTouchOriented && AppHost.IsTabletLayout;

    /// <summary>
    /// The resource overrides sit on the sheet ScrollViewer, so they reach only its descendants.
    /// Removing the keys lets lookup fall back to the inherited theme values.
    /// </summary>
    void ApplyTouchScrollBars()
    {
        var wide = UseWideSheetScrollBars;
        Classes.Set("wideSheetBars", wide);

        if (this.FindControl<ScrollViewer>("SheetScrollViewer") is not { } sheet)
            return;

        if (wide)
        {
            // One brush instance serves both the panning-thumb and the thumb-background keys.
            var thumbBrush = new SolidColorBrush(Color.Parse("#1B4F82"));
            sheet.Resources["ScrollBarSize"] = TouchScrollBarSize;
            sheet.Resources["ScrollBarPanningThumbBackground"] = thumbBrush;
            sheet.Resources["ScrollBarThumbBackgroundColor"] = thumbBrush;
            sheet.Resources["ScrollBarThumbFillPointerOver"] =
                new SolidColorBrush(Color.Parse("#163E68"));
            sheet.Resources["ScrollBarThumbFillPressed"] =
                new SolidColorBrush(Color.Parse("#102C4A"));
            sheet.Resources["ScrollBarTrackFill"] =
                new SolidColorBrush(Color.Parse("#D5DEE8"));
            sheet.Resources["ScrollBarTrackFillPointerOver"] =
                new SolidColorBrush(Color.Parse("#C5D0DC"));
        }
        else
        {
            sheet.Resources.Remove("ScrollBarSize");
            sheet.Resources.Remove("ScrollBarPanningThumbBackground");
            sheet.Resources.Remove("ScrollBarThumbBackgroundColor");
            sheet.Resources.Remove("ScrollBarThumbFillPointerOver");
            sheet.Resources.Remove("ScrollBarThumbFillPressed");
            sheet.Resources.Remove("ScrollBarTrackFill");
            sheet.Resources.Remove("ScrollBarTrackFillPointerOver");
        }

        // Only scroll bars that exist now get the class; bars made later by a new template are not
        // marked here.
        MarkSheetScrollBars(sheet, wide);
    }

    static void MarkSheetScrollBars(ScrollViewer sheet, bool wide)
    {
        // Walks the current visual tree, so the sheet's template must already be applied for any
        // bars to be found.
        foreach (var bar in sheet.GetVisualDescendants().OfType<ScrollBar>())
            bar.Classes.Set("sheetTouch", wide);
    }

    /// <summary>
    /// The AppHost events are static, so they would keep this view reachable and keep calling its
    /// handlers after it leaves the tree unless unsubscribed here.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        AppHost.DeviceInfoChanged -= OnDeviceInfoChangedForScrollBars;
        AppHost.DeviceInfoChanged -= OnAndroidDrawLayoutMetricsChanged;
        AppHost.HostDeactivated -= OnAndroidHostDeactivated;
        DetachTouchRecovery();
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>
    /// Reports scroll-bar thumb drags to the view model and installs the pinch recognizer. Both
    /// pinch handlers use handledEventsToo, so they still run when a descendant has already handled
    /// the event.
    /// </summary>
    void AttachSheetPinchZoom()
    {
        if (this.FindControl<ScrollViewer>("SheetScrollViewer") is not { } sheetScroll)
            return;

        // Bars are looked up again after every template apply, because a new template creates new
        // ScrollBar instances. Dragging is active from a thumb's drag start to its drag end.
        void HookBars()
        {
            foreach (var bar in sheetScroll.GetVisualDescendants().OfType<ScrollBar>())
            {
                bar.AddHandler(Thumb.DragStartedEvent, (_, _) => _vm?.SetSheetScrollBarDragging(true));
                bar.AddHandler(Thumb.DragCompletedEvent, (_, _) => _vm?.SetSheetScrollBarDragging(false));
            }
        }

        // New ScrollBar instances appear after each template apply, so hooking runs then as well
        // as once right away.
        sheetScroll.TemplateApplied += (_, _) => HookBars();
        HookBars();

        _sheetPinch = new SheetPinchGestureRecognizer();
        sheetScroll.GestureRecognizers.Add(_sheetPinch);
        sheetScroll.AddHandler(
            InputElement.PinchEvent,
            OnSheetPinch,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
        sheetScroll.AddHandler(
            InputElement.PinchEndedEvent,
            (_, _) => FinishPinchZoom(),
            RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

    /// <summary>
    /// Treats e.Scale as relative to the gesture's start, so the zoom is start zoom × scale; start
    /// 1.5 with scale 1.4 gives 2.1 before SheetZoom.Clamp.
    /// </summary>
    void OnSheetPinch(object? sender, PinchEventArgs e)
    {
        if (_vm is null || e.Scale <= 0)
            return;

        // On the first event of a pinch, the start zoom is captured and any formula pointer
        // selection or row/text drag is abandoned, so the second finger does not extend a
        // selection.
        if (!_pinching)
        {
            _pinching = true;
            _pinchStartZoom = _vm.ZoomLevel;
            if (_vm.Editor.IsFormulaPointerSelecting)
                _vm.Editor.EndFormulaPointerSelection();
            _formulaRowDragLine = -1;
            _textRowDragLine = -1;
            _textDragSelecting = false;
            _textDragLineIndex = -1;
            _textDragPendingEdge = false;
        }

        var scale = SheetZoom.Clamp(_pinchStartZoom * e.Scale);
        // Changes under 0.001 are ignored so ZoomLevel is not set again for tiny changes.
        if (Math.Abs(scale - _vm.ZoomLevel) > 0.001)
            _vm.ZoomLevel = scale;
        e.Handled = true;
    }

    /// <summary>
    /// A one-shot handler: it ignores zero-width sizes, then unsubscribes. If the first real width
    /// is below NarrowBrowserWidth, it closes the template panel.
    /// </summary>
    void OnBrowserFirstSizeChanged(object? sender, Avalonia.Controls.SizeChangedEventArgs e)
    {
        if (e.NewSize.Width <= 0 || _vm is null)
            return;
        SizeChanged -= OnBrowserFirstSizeChanged;
        if (e.NewSize.Width < NarrowBrowserWidth)
            _vm.IsTemplatePanelOpen = false;
    }

    // --- touch entry helper ---

    static bool IsFromMathKeyboard(object? source)
    {
        // Walks up the visual parents from the event source, so a press on any descendant of the
        // keyboard counts.
        for (Visual? v = source as Visual; v is not null; v = v.GetVisualParent())
        {
            if (v is MathKeyboardControl)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Records press state for OnTouchPointerReleased; non-touch pointers are ignored.
    /// </summary>
    void OnTouchPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!AppHost.IsSheetTouchPointer(e.Pointer.Type))
            return;

        if (e.Pointer.IsPrimary)
            ResetStaleTouchState();

        // Presses on the math keyboard clear the line markers so nothing from an earlier press is
        // read as a sheet tap.
        if (IsFromMathKeyboard(e.Source))
        {
            _touchTapOnSheetLine = false;
            _touchPressLineIndex = -1;
            _touchPressOnGraphMedia = false;
            return;
        }

        _touchPressPosition = e.GetPosition(this);
        var border = (e.Source as Visual) is { } src ? FindSheetLineBorder(src) : null;
        _touchTapOnSheetLine = border is not null;
        // The line index comes from the line border's int Tag, and is -1 when the press is not on
        // a registered line.
        _touchPressLineIndex = border?.Tag is int i ? i : -1;
        _touchPressOnGraphMedia = IsPointerOverSheetGraphMedia(e.Source);
        // Presses on images or plots skip slot picking entirely and leave all slot fields reset.
        if (_touchPressOnGraphMedia)
        {
            _touchSlotTarget = null;
            _touchSlotAmbiguous = false;
            _touchSlotScreenHeight = 0;
            _touchSlotsMinScreenHeight = 0;
            return;
        }

        FindTouchSlotTarget(border, _touchPressPosition);
    }

    /// <summary>
    /// The nearest matching ancestor decides: a formula renderer or keyboard met first means false,
    /// and an image or plot met first means true.
    /// </summary>
    static bool IsPointerOverSheetGraphMedia(object? source)
    {
        for (Visual? v = source as Visual; v is not null; v = v.GetVisualParent())
        {
            if (v is FormulaRenderer or MathKeyboardControl)
                return false;
            if (v is Image or CartesianPlotControl)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Picks the slot of the formula under the press from the math rows
    /// on the line.  <see cref="TouchSlotPicker"/> does the decision;
    /// the rows' boxes are mapped into this view, so the press point is
    /// compared against unclipped geometry.
    /// </summary>
    void FindTouchSlotTarget(Border? line, Point position)
    {
        // The fields are reset first, so a press that picks nothing never keeps a target from an
        // earlier press.
        _touchSlotTarget = null;
        _touchSlotAmbiguous = false;
        _touchSlotScreenHeight = 0;
        _touchSlotsMinScreenHeight = 0;
        if (line is null)
            return;

        var candidates = new List<TouchSlotPicker.Candidate<RowNode>>();
        foreach (var panel in line.GetVisualDescendants().OfType<MathRowPanel>())
        {
            if (panel.Tag is not RowNode slot || !panel.IsEffectivelyVisible)
                continue;
            // Skip the row that is the renderer's own root.
            var renderer = panel.FindAncestorOfType<FormulaRenderer>();
            if (renderer is not null && ReferenceEquals(renderer.Node, slot))
                continue;

            // The hit box is the panel's parent Border when there is one, otherwise the panel
            // itself. Its bounds are mapped into this view as an axis-aligned box, which matches
            // the press point's coordinates.
            Visual hit = (Visual?)(panel.GetVisualParent() as Border) ?? panel;
            if (hit.TransformToVisual(this) is { } hitToLine)
                candidates.Add(new TouchSlotPicker.Candidate<RowNode>(
                    slot, new Rect(hit.Bounds.Size).TransformToAABB(hitToLine), slot.IsEmpty));
        }

        // Zoom below 2.0 counts as zoomed out; 1.999 leaves room for floating-point error at
        // exactly 2.
        var zoomedOut = _vm is not null && _vm.ZoomLevel < 1.999;
        var picked = TouchSlotPicker.Pick(
            candidates, position,
            TouchSlotTolerance,
            TouchFilledSlotTolerance,
            TouchSlotMinScreenHeight,
            TouchSlotAmbiguityMargin,
            zoomedOut);
        // With no pick, the four fields keep the reset values from the top of the method.
        if (picked.Slot is null)
            return;
        _touchSlotTarget = picked.Slot;
        _touchSlotAmbiguous = picked.Ambiguous;
        _touchSlotScreenHeight = picked.SlotHeight;
        _touchSlotsMinScreenHeight = picked.MinHeight;
    }

    /// <summary>
    /// Zooms the sheet so the given slot reaches the touch target height,
    /// then brings the slot into view.
    /// </summary>
    void ZoomToTouchSlot(RowNode slot, double slotScreenHeight)
    {
        // Scales the current zoom by target height over slot height, rounds up to a 0.1 step and
        // clamps it. For example, zoom 1.3 with a ratio of 1.5 gives 1.95, which rounds up to 2.0.
        // The zoom only ever increases.
        if (_vm is null || slotScreenHeight <= 0)
            return;

        var from = _vm.ZoomLevel;
        var target = SheetZoom.Clamp(
            Math.Ceiling(from * TouchSlotTargetScreenHeight / slotScreenHeight / 0.1) * 0.1);
        if (target > from)
            _vm.ZoomLevel = target;

        // Posted at background priority so layout at the new zoom is done before the panel is
        // looked up and scrolled into view.
        Dispatcher.UIThread.Post(() =>
        {
            // Find by tag, not by object: FormulaRenderer.Node may be rebound to a
            // different model after edits, which would leave a reference-captured panel unscrollable.
            var panel = this.FindControl<Border>("SheetBorder")?.GetVisualDescendants()
                .OfType<MathRowPanel>().FirstOrDefault(p => ReferenceEquals(p.Tag, slot));
            if (panel is null)
                return;

            // Bring the row into view with some headroom around it, then the caret.
            var size = panel.Bounds.Size;
            // The rectangle is in the panel's own coordinates and adds a margin of 120 px on each
            // side and 60 px above and below.
            panel.BringIntoView(new Rect(
                -120, -60,
                size.Width + 240,
                size.Height + 120));
            ScrollCaretIntoView();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Maps the touch release to a caret slot: the picked slot under the
    /// point, falling back to the renderer's own caret hit-test.  Returns
    /// false when nothing maps.
    /// </summary>
    bool TryTouchFormulaCaret(out RowNode? slot, out int index)
    {
        slot = null;
        index = 0;

        // Only formula lines produce a formula caret; an out-of-range index also fails.
        if (_vm is null || _touchPressLineIndex < 0 || _touchPressLineIndex >= _vm.Lines.Count
            || !_vm.Lines[_touchPressLineIndex].IsFormula)
            return false;

        if (_touchSlotTarget is { } target)
        {
            // An empty slot has only one caret position, so index 0 is used without hit-testing.
            if (target.IsEmpty)
            {
                slot = target;
                index = 0;
                return true;
            }

            // For a filled target, the press point is shifted into the renderer's coordinates and
            // resolved to a caret index within that slot only.
            if (_formulaRenderersByLine.TryGetValue(_touchPressLineIndex, out var targetRenderer)
                && targetRenderer.TranslatePoint(default, this) is { } targetOrigin
                && targetRenderer.TryCaretIndexInSlot(target,
                    new Point(_touchPressPosition.X - targetOrigin.X,
                              _touchPressPosition.Y - targetOrigin.Y), out var targetIndex))
            {
                slot = target;
                index = targetIndex;
                return true;
            }
        }

        // The fallback lets the renderer hit-test freely, so it may return a different slot than
        // the picked target.
        if (_formulaRenderersByLine.TryGetValue(_touchPressLineIndex, out var renderer)
            && renderer.TranslatePoint(default, this) is { } origin
            && renderer.TryHitCaret(
                new Point(_touchPressPosition.X - origin.X, _touchPressPosition.Y - origin.Y),
                out slot, out index))
            return true;

        return false;
    }

    /// <summary>
    /// Completes a tap started by OnTouchPointerPressed, using and then clearing the fields that
    /// the press filled in.
    /// </summary>
    void OnTouchPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!AppHost.IsSheetTouchPointer(e.Pointer.Type) || IsFromMathKeyboard(e.Source))
            return;

        // Not a sheet tap: close the writing keyboard unless a pinch is running.
        if (!_touchTapOnSheetLine)
        {
            if (!_pinching)
            {
                _touchWritingArmedLine = -1;
                CloseTouchWritingKeyboard();
            }

            return;
        }

        // The tap flag is consumed here so a later release without a matching sheet press is not
        // treated as a tap.
        _touchTapOnSheetLine = false;
        if (IsModalOverlayOpen() || _vm is null || _pinching)
        {
            _touchSlotTarget = null;
            return;
        }

        var editor = _vm.Editor;
        var delta = e.GetPosition(this) - _touchPressPosition;
        // Movement beyond the slop while a selection exists or is being made counts as a drag
        // selection, so the selection is kept and no caret is placed.
        if ((Math.Abs(delta.X) > TouchGestureSlop || Math.Abs(delta.Y) > TouchGestureSlop)
            && (editor.HasFormulaSelection || editor.IsFormulaPointerSelecting
                || _textDragSelecting || editor.HasTextSelection))
        {
            _touchSlotTarget = null;
            return;
        }

        // A real tap clears any formula or text selection before the caret moves.
        if (editor.IsFormulaPointerSelecting || editor.HasFormulaSelection)
            editor.CancelFormulaPointerSelection();
        if (editor.HasTextSelection)
            editor.ClearTextSelection();

        var tappedLine = _touchPressLineIndex >= 0 && _touchPressLineIndex < _vm.Lines.Count
            ? _vm.Lines[_touchPressLineIndex]
            : null;
        // A graph line whose formula renderer is hidden is treated like a tap on graph media, so
        // it gets no caret.
        var graphLineWithoutFormula = tappedLine is { HasGraph: true }
            && !LineVisualRules.ShouldShowFormulaRenderer(tappedLine);
        var graphMediaTap = _touchPressOnGraphMedia || graphLineWithoutFormula;
        var ambiguousSlot = !graphMediaTap && _touchSlotAmbiguous && _touchSlotTarget is { } ambiguous
            ? ambiguous
            : (RowNode?)null;
        // For an ambiguous pick, the smallest competing slot height is used, so zooming brings
        // that slot up to the target size.
        if (ambiguousSlot is not null)
            ZoomToTouchSlot(ambiguousSlot, _touchSlotsMinScreenHeight);
        if (!graphMediaTap && TryTouchFormulaCaret(out var slot, out var caretIndex))
        {
            _vm.Editor.FocusSlot(slot!, caretIndex, false);
            // Ambiguous picks answer by zooming (above); a clear pick on a
            // small slot zooms in as well.
            if (!_touchSlotAmbiguous
                && ReferenceEquals(slot, _touchSlotTarget)
                && _touchSlotScreenHeight > 0
                && _touchSlotScreenHeight < TouchSlotMinScreenHeight)
            {
                ZoomToTouchSlot(slot!, _touchSlotScreenHeight);
            }
        }
        else if (!graphMediaTap && TryTouchTextCaret(out var textLine, out var textCaret))
            _vm.FocusTextCaret(textLine, textCaret, false);
        // Per-press slot and media state is cleared whichever branch ran above.
        _touchSlotTarget = null;
        _touchPressOnGraphMedia = false;
        FocusEditor(true);

        // Open the on-screen keyboard immediately on a tap on a formula or text line.
        if (!graphMediaTap && tappedLine is { } armedLine && (armedLine.IsFormula || armedLine.IsText))
        {
            OpenKeyboardForTouchedLine();
            _touchWritingArmedLine = _touchPressLineIndex;
            return;
        }

        // Press on any other line — close the keyboard.
        CloseTouchWritingKeyboard();

        // On other lines the keyboard closes, but the tapped index is still recorded as armed.
        _touchWritingArmedLine = _touchPressLineIndex;
    }

    /// <summary>
    /// Caret position for a tap on a text line, computed from the press
    /// point relative to the line's text block.
    /// </summary>
    bool TryTouchTextCaret(out int lineIndex, out int caret)
    {
        // Fails for non-text lines, a null text, or a line without a registered text block; the
        // press point is then mapped into the block's coordinates.
        lineIndex = _touchPressLineIndex;
        caret = 0;
        if (_vm is null || lineIndex < 0 || lineIndex >= _vm.Lines.Count
            || !_vm.Lines[lineIndex].IsText || _vm.Lines[lineIndex].Text is null
            || !_textBlocksByLine.TryGetValue(lineIndex, out var block)
            || block.TranslatePoint(default, this) is not { } origin)
            return false;

        caret = CaretIndexAtPointer(
            block, _vm.Lines[lineIndex].Text!,
            new Point(_touchPressPosition.X - origin.X, _touchPressPosition.Y - origin.Y));
        return true;
    }

    // --- click-away deselect ---

    void AttachSheetBackgroundClearSelection()
    {
        // The flag keeps the handler from being attached more than once across repeated calls.
        if (_sheetBackgroundClearAttached)
            return;

        if (this.FindControl<Border>("SheetBorder") is not { } sheetBorder)
            return;

        sheetBorder.PointerPressed += OnSheetBackgroundPointerPressed;
        _sheetBackgroundClearAttached = true;
    }

    /// <summary>
    /// Left press on the sheet: a press on a line keeps the line selection,
    /// a press on the background clears it.
    /// </summary>
    void OnSheetBackgroundPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null)
            return;

        // Only presses with the left button down change the line selection.
        if (!e.GetCurrentPoint(sender as Visual).Properties.IsLeftButtonPressed)
            return;

        // A press on a line only makes sure HasLineSelection is true; it does not change which
        // lines are selected.
        if (e.Source is Visual src && IsInsideSheetLine(src))
        {
            if (!_vm.HasLineSelection)
                _vm.HasLineSelection = true;
            return;
        }

        // Press on the sheet background clears the block selection.
        _vm.ClearLineSelection();
    }

    /// <summary>
    /// A border counts only if it is the one registered in _lineBordersByIndex under its own Tag;
    /// the walk stops at SheetBorder so nothing outside the sheet matches.
    /// </summary>
    Border? FindSheetLineBorder(Visual source)
    {
        for (Visual? v = source; v is not null; v = v.GetVisualParent())
        {
            if (v is Border b && b.Tag is int idx && _lineBordersByIndex.TryGetValue(idx, out var cached) && ReferenceEquals(cached, b))
                return cached;

            if (v is Border border && border.Name == "SheetBorder")
                return null;
        }

        return null;
    }

    /// <summary>
    /// True when the press landed on a registered line border or one of its
    /// descendants.
    /// </summary>
    bool IsInsideSheetLine(Visual source)
    {
        // Uses the same walk and stop rule as FindSheetLineBorder, but returns only whether a
        // registered line was found.
        for (Visual? v = source; v is not null; v = v.GetVisualParent())
        {
            if (v is Border b && b.Tag is int idx
                && _lineBordersByIndex.TryGetValue(idx, out var cached) && ReferenceEquals(cached, v))
                return true;

            if (v is Border border && border.Name == "SheetBorder")
                return false;
        }

        return false;
    }
}
