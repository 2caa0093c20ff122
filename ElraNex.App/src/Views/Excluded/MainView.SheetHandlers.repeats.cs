// Left out of the build (ElraNex.App.csproj: Compile Remove="src/Views/Excluded/**").
// Moved unchanged from MainView.SheetHandlers.cs: decompiler closure forms of lambdas that other pieces
// already wire, and small methods that repeat them.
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
    /// Both this and RefocusEditor just return focus to the editor with the caret scrolled into
    /// view.
    /// </summary>
    private void OnCloseFormulaSymbolPopupClick()
    {
        FocusEditor(revealCaret: true);
    }

    private void RefocusEditor()
    {
        FocusEditor(revealCaret: true);
    }

    /// <summary>
    /// Only clicks whose source is a Button close the popup. The close is posted, so the click
    /// finishes first.
    /// </summary>
    private void OnFormulaSymbolPopupButtonClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is Button)
            Dispatcher.UIThread.Post(() => _vm?.CloseFormulaSymbolPopup());
    }

    private void CloseFormulaSymbolPopup()
    {
        _vm?.CloseFormulaSymbolPopup();
    }

    /// <summary>
    /// Enables IME input on the modal overlay host. Removing the focus handler before adding it
    /// keeps one registration when the view attaches again. Passing true for handledEventsToo lets
    /// it see focus events that were already handled.
    /// </summary>
    private void OnAttachedToVisualTreeForIme(object? sender, VisualTreeAttachmentEventArgs e)
    {
        var overlayHost = this.FindControl<Panel>("ModalOverlayHost");
        if (overlayHost != null)
            InputMethod.SetIsInputMethodEnabled(overlayHost, true);

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel != null)
        {
            topLevel.RemoveHandler(InputElement.GotFocusEvent, OnTopLevelGotFocusForTextBox);
            topLevel.AddHandler(InputElement.GotFocusEvent, OnTopLevelGotFocusForTextBox, RoutingStrategies.Bubble, true);
        }
    }

    private void OnRestoreDrawLabelFocus(object? sender, EventArgs e)
    {
        RestoreDrawLabelFocus();
    }

    /// <summary>
    /// Per-row state for sheet pointer handling: the view, the row border, the index the row was
    /// built with, and the view model. The graph-edit methods forward to the view with that border
    /// and index.
    /// </summary>
    private sealed class SheetRowPointerHandlers
    {
        public MainView owner = null!;
        public Border border = null!;
        public int lineIndex;
        public MainViewModel vm = null!;

        internal void OnGraphEditPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            owner.OnSheetGraphEditPointerPressed(border, lineIndex, e);
        }

        internal void OnGraphEditPointerMoved(object? sender, PointerEventArgs e)
        {
            owner.OnSheetGraphEditPointerMoved(e);
        }

        internal void OnGraphEditPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            owner.OnSheetGraphEditPointerReleased(border, lineIndex, e);
        }

        internal void OnRowPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // A press another handler already consumed is left alone.
            if (e.Handled)
                return;

            var point = e.GetCurrentPoint(border);
            // An int Tag on the border overrides the captured index, so a reused row acts on the
            // line it currently shows.
            int rowIndex = border.Tag is int taggedIndex ? taggedIndex : lineIndex;

            // A right press selects the row if it is not active, or else turns on line selection.
            // It then marks the event handled and opens the row context menu after layout, at
            // Loaded priority.
            if (point.Properties.IsRightButtonPressed)
            {
                if (vm.Editor.Document.ActiveLineIndex != rowIndex)
                    vm.SelectLine(rowIndex, true);
                else if (!vm.HasLineSelection)
                    vm.HasLineSelection = true;
                e.Handled = true;
                Dispatcher.UIThread.Post(() => owner.OpenLineContextMenu(rowIndex), DispatcherPriority.Loaded);
                return;
            }

            // Apart from left presses, only touch and pen presses go on. Other buttons return
            // unhandled.
            if (!point.Properties.IsLeftButtonPressed)
            {
                var pointerType = e.Pointer.Type;
                if (pointerType != PointerType.Touch && pointerType != PointerType.Pen)
                    return;
            }

            var line = vm.Editor.Document.Lines[rowIndex];
            // A touch on an editable graph whose row shows no formula renderer returns unhandled,
            // leaving the press to the graph handlers.
            if (AppHost.IsSheetTouchPointer(e.Pointer.Type)
                && IsEditableSheetGraph(line.Graph)
                && !LineVisualRules.ShouldShowFormulaRenderer(line))
                return;

            // A press left of the formula renderer or text host (negative X, in the margin)
            // selects the line without placing the caret.
            bool placeCaret = true;
            if (owner._formulaRenderersByLine.TryGetValue(rowIndex, out var renderer) && e.GetPosition(renderer).X < 0)
                placeCaret = false;
            else if (owner._textHostsByLine.TryGetValue(rowIndex, out var textHost) && e.GetPosition(textHost).X < 0)
                placeCaret = false;

            vm.SelectLine(rowIndex, placeCaret);

            // True only for a touch-type pointer whose source visual lies outside a section. Such
            // touches select the line but do not start a row drag.
            bool touchOutsideSection = AppHost.IsSheetTouchPointer(e.Pointer.Type)
                && e.Source is Visual source
                && !SheetEmptyAreaScrollGestureRecognizer.IsInsideSection(source);

            // A non-empty formula row records a possible drag. The pointer is captured by the row
            // border for touch and by the whole view otherwise.
            if (line.IsFormula && !line.Content.IsEmpty && !touchOutsideSection)
            {
                owner._formulaRowDragLine = rowIndex;
                owner._formulaRowDragOrigin = e.GetPosition(owner);
                e.Pointer.Capture(AppHost.IsSheetTouchPointer(e.Pointer.Type) ? border : (IInputElement)owner);
            }
            else if (line.IsText || line.IsSeparator)
            {
                // Text and separator rows arm the drag only when their text is non-empty.
                var text = line.Text;
                if (text != null && text.Length > 0 && !touchOutsideSection)
                {
                    owner._textRowDragLine = rowIndex;
                    owner._textRowDragOrigin = e.GetPosition(owner);
                    e.Pointer.Capture(AppHost.IsSheetTouchPointer(e.Pointer.Type) ? border : (IInputElement)owner);
                }
            }

            // Every press that gets this far is marked handled, whether or not a drag was armed.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Builds the thin rule beside a text label and lets a click on a target put the caret at the
    /// end of that label.
    /// </summary>
    private sealed class LabeledRuleBuilder
    {
        public SolidColorBrush ruleBrush = null!;
        public MainView owner = null!;
        public int lineIndex;
        public ElraNex.Core.Model.FormattedText label = null!;

        internal Border CreateRule()
        {
            // One-pixel line stretched across the space. Because it ignores hit testing, clicks go
            // through to what lies beneath.
            return new Border
            {
                Height = 1,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = ruleBrush,
                IsHitTestVisible = false
            };
        }

        internal void AttachCaretAtLabelEnd(Control target)
        {
            target.Cursor = new Cursor(StandardCursorType.Ibeam);
            // A left press puts the text caret at label.Length on the line, without extending a
            // selection. It is ignored when there is no view model or the event is already
            // handled.
            target.PointerPressed += (_, e) =>
            {
                if (owner._vm == null || !e.GetCurrentPoint(target).Properties.IsLeftButtonPressed)
                    return;
                if (e.Handled)
                    return;
                owner._vm.FocusTextCaret(lineIndex, label.Length, false);
                e.Handled = true;
            };
        }
    }

    /// <summary>
    /// Starts caret placement and drag selection when a text block on the sheet is pressed.
    /// </summary>
    private sealed class TextBlockPointerHandler
    {
        public MainView owner = null!;
        public Panel host = null!;
        public int lineIndex;
        public ElraNex.Core.Model.FormattedText text = null!;
        public TextBlock block = null!;

        internal void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (owner._vm == null || !e.GetCurrentPoint(host).Properties.IsLeftButtonPressed)
                return;

            int index = host.Tag is int taggedIndex ? taggedIndex : lineIndex;
            var lines = owner._vm.Editor.Document.Lines;
            // The text comes from the document when the index is in range, and falls back to the
            // text captured when the row was built.
            var currentText = (index >= 0 && index < lines.Count ? lines[index].Text : null) ?? text;

            var position = e.GetPosition(block);
            // Shift extends the selection only on the active line. Extending uses the exact
            // pointer position, while a plain click uses the click rule.
            bool extend = e.KeyModifiers.HasFlag(KeyModifiers.Shift) && index == owner._vm.Editor.Document.ActiveLineIndex;
            int caret = extend
                ? CaretIndexAtPointer(block, currentText, position)
                : CaretIndexForTextClick(block, currentText, position);

            owner._textDragSelecting = true;
            owner._textDragLineIndex = index;
            owner._textDragOrigin = e.GetPosition(owner);
            // The row drag is reset to -1, so a text drag selection does not also move the row.
            owner._textRowDragLine = -1;
            // A pending soft edge is only considered for plain clicks. TrySoftTextEdge also writes
            // which side was hit.
            owner._textDragPendingEdge = !extend && TrySoftTextEdge(block, currentText, position, out owner._textDragEdgeFromLeft);

            // Browser touch captures the text host, and every other case captures the whole view.
            e.Pointer.Capture(AppHost.IsBrowser && e.Pointer.Type == PointerType.Touch ? host : (IInputElement)owner);
            owner._vm.FocusTextCaret(index, caret, extend);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Repositions the live text caret visual for a block. Both entry points use the Tag index when
    /// it is set, as the row handlers do.
    /// </summary>
    private sealed class LiveCaretPositioner
    {
        public Panel host = null!;
        public int lineIndex;
        public MainView owner = null!;
        public TextBlock block = null!;

        internal void OnLayoutUpdated(object? sender, EventArgs e)
        {
            int index = host.Tag is int taggedIndex ? taggedIndex : lineIndex;
            owner.PositionLiveTextCaretVisual(block, index);
        }

        internal void Reposition()
        {
            int index = host.Tag is int taggedIndex ? taggedIndex : lineIndex;
            owner.PositionLiveTextCaretVisual(block, index);
        }
    }

    /// <summary>
    /// Drag handle logic for reordering lines. The press records the source index, an insert
    /// position equal to it, the start point and the capture element, and dims the source border to
    /// 0.55 opacity.
    /// </summary>
    private sealed class LineReorderHandlers
    {
        public MainView owner = null!;
        public Control chrome = null!;

        internal void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (owner._vm == null || !e.GetCurrentPoint(chrome).Properties.IsLeftButtonPressed)
                return;

            int index = chrome.Tag is int taggedIndex ? taggedIndex : -1;
            // A handle without an int Tag, or with a negative one, cannot start a drag.
            if (index < 0)
                return;

            owner._lineReorderDragging = true;
            owner._lineReorderMoved = false;
            owner._lineReorderFromIndex = index;
            owner._lineReorderInsertBefore = index;
            owner._lineReorderStart = e.GetPosition(owner);
            owner._lineReorderCapture = chrome;
            owner._lineBordersByIndex.TryGetValue(index, out owner._lineReorderSourceBorder);
            if (owner._lineReorderSourceBorder != null)
                owner._lineReorderSourceBorder.Opacity = 0.55;
            e.Pointer.Capture(chrome);
            e.Handled = true;
        }

        internal void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            int index = chrome.Tag is int taggedIndex ? taggedIndex : -1;
            // Move, release and capture-lost act only while a drag is running that started from
            // this handle's index.
            if (!owner._lineReorderDragging || owner._lineReorderFromIndex != index)
                return;
            owner.UpdateLineReorderDrag(e);
            e.Handled = true;
        }

        internal void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            int index = chrome.Tag is int taggedIndex ? taggedIndex : -1;
            if (!owner._lineReorderDragging || owner._lineReorderFromIndex != index)
                return;
            owner.FinishLineReorderDrag(e);
            e.Handled = true;
        }

        internal void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            int index = chrome.Tag is int taggedIndex ? taggedIndex : -1;
            if (!owner._lineReorderDragging || owner._lineReorderFromIndex != index)
                return;
            // Losing capture cancels the reorder instead of finishing it.
            owner.CancelLineReorderDrag();
        }
    }

    private sealed class SoftKeyboardGate
    {
        public Action<bool> host = null!;
        public MainView owner = null!;

        /// <summary>
        /// A close request is ignored while an editable text box has focus, and open requests
        /// always pass through.
        /// </summary>
        internal void SetOpen(bool open)
        {
            if (!open && owner.FocusedEditableTextBox() != null)
                return;
            host(open);
        }
    }

    private sealed class DrawLabelSymbolInserter
    {
        public MainView owner = null!;
        public string symbol = null!;

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            // Inserts the symbol over the stored label selection range. The lambda returns the new
            // text with the caret position the insert reports.
            owner.ApplyDrawLabelEdit(text =>
                (GeometryLabelText.InsertSymbol(text, owner._drawLabelSymbolsSelStart, owner._drawLabelSymbolsSelEnd, symbol, out int caret), caret));
            e.Handled = true;
        }
    }

    private sealed class DrawLabelStructureInserter
    {
        public MainView owner = null!;
        public GeometryLabelStructure structure;

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            // Same as the symbol inserter, but inserts a label structure.
            owner.ApplyDrawLabelEdit(text =>
                (GeometryLabelText.InsertStructure(text, owner._drawLabelSymbolsSelStart, owner._drawLabelSymbolsSelEnd, structure, out int caret), caret));
            e.Handled = true;
        }
    }

    private sealed class DrawAxesMenuHandlers
    {
        public MainView owner = null!;
        public MenuItem planeItem = null!;
        public MenuItem numbersItem = null!;

        internal void OnTogglePlaneClick(object? sender, RoutedEventArgs e)
        {
            // Each toggle flips the view model flag, then copies the result back to the menu check
            // mark.
            owner._vm!.DrawShowCartesianPlane = !owner._vm.DrawShowCartesianPlane;
            planeItem.IsChecked = owner._vm.DrawShowCartesianPlane;
        }

        internal void OnToggleNumbersClick(object? sender, RoutedEventArgs e)
        {
            owner._vm!.DrawShowAxisNumbers = !owner._vm.DrawShowAxisNumbers;
            numbersItem.IsChecked = owner._vm.DrawShowAxisNumbers;
        }
    }

    private sealed class DrawCurveGroupMenuHandlers
    {
        public MainView owner = null!;
        public MenuItem groupItem = null!;
        public MenuItem divideItem = null!;

        internal void OnGroupClick(object? sender, RoutedEventArgs e)
        {
            // After grouping or dividing, both menu entries are re-enabled from the view model's
            // current can-group and can-divide answers.
            owner._vm!.GroupSelectedDrawCurves();
            groupItem.IsEnabled = owner._vm.CanGroupSelectedDrawCurves;
            divideItem.IsEnabled = owner._vm.CanDivideSelectedDrawCurves;
        }

        internal void OnDivideClick(object? sender, RoutedEventArgs e)
        {
            owner._vm!.DivideSelectedDrawCurves();
            groupItem.IsEnabled = owner._vm.CanGroupSelectedDrawCurves;
            divideItem.IsEnabled = owner._vm.CanDivideSelectedDrawCurves;
        }
    }

    /// <summary>
    /// Keeps a draw context menu open while a press lands inside it. A tunnel handler on the top
    /// level sees the press before the menu can close.
    /// </summary>
    private sealed class DrawMenuDismissGuard
    {
        public TopLevel? top;
        public GeometryDrawControl plane = null!;
        public ContextMenu menu = null!;
        public int generation;
        public bool pressInside;
        public EventHandler<PointerPressedEventArgs>? preview;
        public MainView owner = null!;

        internal void OnPreviewPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            top ??= TopLevel.GetTopLevel(plane);
            if (top == null)
                return;

            // Hit testing skips the light-dismiss overlay layer, so the press resolves to the menu
            // or its content underneath.
            var hit = top.InputHitTest(e.GetPosition(top),
                visual => visual.GetType().Name != "LightDismissOverlayLayer") as Visual;
            if (hit == null || (hit != menu && !menu.IsVisualAncestorOf(hit)))
                return;

            // Each inside press takes a new ticket, and the posted reset clears pressInside only
            // if no later press came. For example, press 1 takes ticket 1 and press 2 takes ticket
            // 2 before reset 1 runs. Reset 1 sees generation 2, so the flag stays set until reset
            // 2 clears it.
            int ticket = ++generation;
            pressInside = true;
            Dispatcher.UIThread.Post(() =>
            {
                if (ticket == generation)
                    pressInside = false;
            }, DispatcherPriority.Background);
        }

        internal void OnMenuClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // While an inside press is pending, a close is cancelled.
            if (pressInside)
                e.Cancel = true;
        }

        internal void OnMenuOpened(object? sender, RoutedEventArgs e)
        {
            top = TopLevel.GetTopLevel(plane);
            // The tunnel handler is registered with handledEventsToo, and preview must be assigned
            // before the menu opens. Gestures on the plane are blocked while the menu is open.
            top?.AddHandler(InputElement.PointerPressedEvent, preview!, RoutingStrategies.Tunnel, true);
            plane.SetDrawMenuBlocksGestures(true);
        }

        internal void OnMenuClosed(object? sender, RoutedEventArgs e)
        {
            // On close the plane gestures are restored, the angle previews and guides are cleared,
            // and the tunnel handler is removed.
            plane.SetDrawMenuBlocksGestures(false);
            owner._vm?.ClearDrawAngleWedgePreview();
            owner._vm?.ClearDrawAngleWedgeGuides();
            if (top != null && preview != null)
                top.RemoveHandler(InputElement.PointerPressedEvent, preview);
        }
    }
}
