/*
 * Handles pointer input on the sheet's rows and on embedded graphs in the main view. A row press
 * selects the line, opens the line context menu on right click, or records a drag origin and
 * captures the pointer for non-empty formula or text rows. Separator rules become tap targets that
 * put the caret at the end of the label. Small nested classes keep per-control state for scroll
 * viewer hooks, for resizing a graph with a handle, and for marking scroll bars after a template
 * is applied. Graph resizing keeps the aspect ratio and writes the final width back to the view
 * model when the drag ends or capture is lost.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraNex.App.Controls;
using ElraNex.App.Localization;
using ElraNex.App.ViewModels;
using ElraNex.Core.Model;
using ElraNex.Core.Plotting;
using ElraNex.Core.Editing;
using System;
using System.Collections.Generic;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Extensions are compared case-insensitively, so ".PNG" and ".png" both match.
    /// </summary>
    private static readonly HashSet<string> DroppedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff"
    };

    /// <summary>
    /// Raw byte formats, keyed by MIME type, that can be read from dropped data.
    /// </summary>
    private static readonly DataFormat<byte[]>[] DroppedRasterFormats =
    {
        DataFormat.CreateBytesPlatformFormat("image/png"),
        DataFormat.CreateBytesPlatformFormat("image/jpeg"),
        DataFormat.CreateBytesPlatformFormat("image/jpg"),
        DataFormat.CreateBytesPlatformFormat("image/webp"),
        DataFormat.CreateBytesPlatformFormat("image/bmp"),
        DataFormat.CreateBytesPlatformFormat("image/gif")
    };

    private static readonly string[] DrawLabelExtraSymbols =
    {
        "°", "′", "″", "·", "×", "±", "≤", "≥", "≠", "≈", "∞", "→",
        "∠", "⊥", "∥", "∈", "∉", "⊂", "∪", "∩", "∅", "≡", "∼", "…"
    };

    /// <summary>
    /// With the touch IME enabled the soft keyboard stays open; if SetSoftKeyboardOpen is null,
    /// nothing happens.
    /// </summary>
    private void CloseSoftKeyboardUnlessTouchIme()
    {
        if (!_touchImeEnabled)
            AppHost.SetSoftKeyboardOpen?.Invoke(false);
    }

    /// <summary>
    /// The header is localized once, when the item is built, from the given key.
    /// </summary>
    internal static MenuItem MenuEntry(string headerKey, System.Windows.Input.ICommand command)
    {
        var item = new MenuItem();
        item.Header = Localizer.T(headerKey);
        item.Command = command;
        return item;
    }

    private void OnSheetLinesPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The row border is the sender; its Tag holds the row's current index.
        if (sender is Border border && border.Tag is int lineIndex)
            OnSheetGraphEditPointerPressed(border, lineIndex, e);
    }

    /// <summary>
    /// Unlike press and release, the move is forwarded without reading a row index from the sender.
    /// </summary>
    private void OnSheetLinesPointerMoved(object? sender, PointerEventArgs e)
    {
        OnSheetGraphEditPointerMoved(e);
    }

    private void OnSheetLinesPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is Border border && border.Tag is int lineIndex)
            OnSheetGraphEditPointerReleased(border, lineIndex, e);
    }

    private void OnLinePressed(object? sender, PointerPressedEventArgs e)
    {
        // The press is ignored if it was already handled, if there is no view model, or if the
        // sender is not a row border tagged with an int index.
        if (e.Handled || _vm is not { } vm || sender is not Border border || border.Tag is not int rowIndex)
            return;

        var point = e.GetCurrentPoint(border);

        if (point.Properties.IsRightButtonPressed)
        {
            // Right-clicking another row selects it and places the caret; on the active row it
            // only turns on line selection, so the menu acts on that row.
            if (vm.Editor.Document.ActiveLineIndex != rowIndex)
                vm.SelectLine(rowIndex, true);
            else if (!vm.HasLineSelection)
                vm.HasLineSelection = true;
            e.Handled = true;
            // The menu opens through the dispatcher at Loaded priority, so it runs after this
            // press has been handled and the new selection is applied.
            Dispatcher.UIThread.Post(() => OpenLineContextMenu(rowIndex), DispatcherPriority.Loaded);
            return;
        }

        // Non-left presses go on only for touch or pen pointers; other mouse buttons return
        // unhandled.
        if (!point.Properties.IsLeftButtonPressed)
        {
            var pointerType = e.Pointer.Type;
            if (pointerType != PointerType.Touch && pointerType != PointerType.Pen)
                return;
        }

        var line = vm.Editor.Document.Lines[rowIndex];
        // A touch on an editable graph whose formula renderer is not shown stays unhandled, so the
        // graph edit handlers can take it.
        if (AppHost.IsSheetTouchPointer(e.Pointer.Type)
            && IsEditableSheetGraph(line.Graph)
            && !LineVisualRules.ShouldShowFormulaRenderer(line))
            return;

        // A press left of the formula renderer or text host (negative X) selects the row without
        // placing a caret.
        bool placeCaret = true;
        if (_formulaRenderersByLine.TryGetValue(rowIndex, out var renderer) && e.GetPosition(renderer).X < 0)
            placeCaret = false;
        else if (_textHostsByLine.TryGetValue(rowIndex, out var textHost) && e.GetPosition(textHost).X < 0)
            placeCaret = false;

        vm.SelectLine(rowIndex, placeCaret);

        // A touch that starts outside a section is treated as a scroll gesture, so no row drag is
        // set up for it.
        bool touchOutsideSection = AppHost.IsSheetTouchPointer(e.Pointer.Type)
            && e.Source is Visual source
            && !SheetEmptyAreaScrollGestureRecognizer.IsInsideSection(source);

        // Touch pointers are captured by the row border and other pointers by the whole view; the
        // stored origin is in view coordinates.
        if (line.IsFormula && !line.Content.IsEmpty && !touchOutsideSection)
        {
            _formulaRowDragLine = rowIndex;
            _formulaRowDragOrigin = e.GetPosition(this);
            e.Pointer.Capture(AppHost.IsSheetTouchPointer(e.Pointer.Type) ? border : (IInputElement)this);
        }
        else if (line.IsText || line.IsSeparator)
        {
            var text = line.Text;
            if (text != null && text.Length > 0 && !touchOutsideSection)
            {
                _textRowDragLine = rowIndex;
                _textRowDragOrigin = e.GetPosition(this);
                e.Pointer.Capture(AppHost.IsSheetTouchPointer(e.Pointer.Type) ? border : (IInputElement)this);
            }
        }

        // The press is marked handled even when no drag starts.
        e.Handled = true;
    }

    /// <summary>
    /// Builds a 1-pixel rule that is not hit-testable, so presses fall through to the control under
    /// it.
    /// </summary>
    private static Border BuildRuleBorder(SolidColorBrush ruleBrush)
    {
        return new Border
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = ruleBrush,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// A press on a separator's rule puts the caret at the end of its label. The row and its label
    /// are read at press time, because inserts and removals retag the rows.
    /// </summary>
    private void WireSeparatorTap(Control target)
    {
        target.Cursor = new Cursor(StandardCursorType.Ibeam);
        target.PointerPressed += (_, e) =>
        {
            if (_vm == null || !e.GetCurrentPoint(target).Properties.IsLeftButtonPressed)
                return;
            if (e.Handled)
                return;
            if (FindSheetLineBorder(target) is not { Tag: int lineIndex }
                || SheetLineOrNull(lineIndex)?.Text is not { } label)
                return;
            // For a label "Notes" the caret goes to offset 5, just after the last character.
            _vm.FocusTextCaret(lineIndex, label.Length, false);
            e.Handled = true;
        };
    }

    private void FinishPinchZoom()
    {
        _pinching = false;
    }

    /// <summary>
    /// Holds the scroll viewer and owner so that named methods can serve as event handlers; on each
    /// template apply, empty-area drag scrolling is installed again.
    /// </summary>
    private sealed class SheetScrollHooks
    {
        public ScrollViewer sheetScroll = null!;
        public MainView owner = null!;

        internal void InstallDragScroll()
        {
            SheetScrollGestures.InstallEmptyAreaDragScroll(sheetScroll);
        }

        internal void OnTemplateApplied(object? sender, TemplateAppliedEventArgs e)
        {
            InstallDragScroll();
        }

        internal void OnPinchEnded(object? sender, PinchEndedEventArgs e)
        {
            owner._pinching = false;
        }
    }

    /// <summary>
    /// Mutable state for one embedded graph's resize handle, shared by its press, move, release and
    /// capture-lost handlers.
    /// </summary>
    private sealed class GraphResizeHandlers
    {
        public double aspect;
        public Control media = null!;
        public Border frame = null!;
        public Grid host = null!;
        public Border handle = null!;
        public bool resizing;
        public double startX;
        public double startWidth;
        public EmbeddedGraph graph = null!;
        public double naturalWidth;
        public MainView owner = null!;

        internal void ApplyWidth(double widthPx)
        {
            // Height follows width through aspect: if the width comes out as 400 and aspect is
            // 0.75, the media becomes 400 by 300.
            double width = EmbeddedGraph.NormalizeDisplayWidthPx(widthPx);
            double height = width * aspect;
            media.Width = width;
            media.Height = height;
            frame.InvalidateMeasure();
            host.InvalidateMeasure();
        }

        internal int CurrentLineIndex()
        {
            // Returns -1 when the host's Tag is not an int, and callers then skip the view model
            // update.
            return host.Tag is int taggedIndex ? taggedIndex : -1;
        }

        internal void OnHandlePressed(object? sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
                return;
            resizing = true;
            startX = e.GetPosition(host).X;
            // If no positive width is set yet (0 or NaN), the starting width comes from the graph,
            // given the natural width and 520.
            startWidth = media.Width > 0 ? media.Width : graph.ResolveDisplayWidthPx(naturalWidth, 520);
            e.Pointer.Capture(handle);
            e.Handled = true;
        }

        internal void OnHandleMoved(object? sender, PointerEventArgs e)
        {
            if (!resizing)
                return;
            // The width change is measured from the press point: with startX 100, current X 160
            // and startWidth 400, ApplyWidth gets 460.
            double delta = e.GetPosition(host).X - startX;
            ApplyWidth(startWidth + delta);
            e.Handled = true;
        }

        /// <summary>
        /// Releases capture, then writes the width the media actually has, after normalizing, to
        /// the view model.
        /// </summary>
        internal void FinishResize(PointerEventArgs e)
        {
            if (!resizing)
                return;
            resizing = false;
            e.Pointer.Capture(null);
            e.Handled = true;
            int index = CurrentLineIndex();
            if (index >= 0)
                owner._vm?.SetGraphDisplayWidth(index, media.Width);
        }

        internal void OnHandleReleased(object? sender, PointerReleasedEventArgs e)
        {
            FinishResize(e);
        }

        /// <summary>
        /// Capture was already lost, so this only ends the resize and writes the current width.
        /// </summary>
        internal void OnHandleCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            if (!resizing)
                return;
            resizing = false;
            int index = CurrentLineIndex();
            if (index >= 0)
                owner._vm?.SetGraphDisplayWidth(index, media.Width);
        }
    }

    /// <summary>
    /// The scroll bars are marked only once the template is applied, using the current
    /// UseWideSheetScrollBars value.
    /// </summary>
    private sealed class SheetScrollBarMarker
    {
        public ScrollViewer sheetForBars = null!;

        internal void OnTemplateApplied(object? sender, TemplateAppliedEventArgs e)
        {
            MarkSheetScrollBars(sheetForBars, UseWideSheetScrollBars);
        }
    }

}
