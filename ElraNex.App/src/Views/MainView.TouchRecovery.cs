/*
 * Restores focus to a draw-label text box after symbol entry, and clears stuck touch, drag and
 * resize state when the host raises a browser input reset. AttachTouchRecovery and
 * DetachTouchRecovery add and remove OnBrowserInputReset on that event, guarded by a flag. The
 * handler resets gesture fields, then cancels any pending math keyboard press.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using ElraNex.App.Controls;
using ElraNex.App.ViewModels;
using ElraNex.Core.Model;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    private void RestoreDrawLabelFocus()
    {
        var tb = _drawLabelSymbolsTarget;
        if (tb == null || !tb.IsVisible)
        {
            _drawLabelSymbolsTarget = null;
            return;
        }

        // The saved selection end is read before the target is cleared. The target is cleared on
        // every path, so a repeated call does nothing.
        int sel = _drawLabelSymbolsSelEnd;
        _drawLabelSymbolsTarget = null;
        // Touch-oriented hosts skip refocusing entirely.
        if (AppHost.IsTouchOriented)
            return;
        tb.Focus();
        // Clamping keeps the caret inside the text. For example, a saved 12 with 5 characters
        // gives 5, and null text counts as length 0.
        tb.SelectionStart = tb.SelectionEnd = tb.CaretIndex = Math.Clamp(sel, 0, (tb.Text ?? string.Empty).Length);
    }

    private void AttachTouchRecovery()
    {
        // Without the flag, a second attach would subscribe twice and run every reset twice.
        if (_touchRecoveryAttached)
            return;
        _touchRecoveryAttached = true;
        AppHost.BrowserInputReset += OnBrowserInputReset;
    }

    private void DetachTouchRecovery()
    {
        if (!_touchRecoveryAttached)
            return;
        _touchRecoveryAttached = false;
        AppHost.BrowserInputReset -= OnBrowserInputReset;
    }

    private void OnBrowserInputReset()
    {
        ResetStaleTouchState();
        var keyboard = this.FindControl<MathKeyboardControl>("MathKeyboard");
        keyboard?.CancelPress();
    }

    private void ResetStaleTouchState()
    {
        _sheetPinch?.Reset();
        _pinching = false;
        // A value of -1 marks that no line is being dragged.
        _formulaRowDragLine = -1;
        if (_vm?.Editor.IsFormulaPointerSelecting == true)
            _vm.Editor.EndFormulaPointerSelection();
        _textDragSelecting = false;
        _textDragLineIndex = -1;
        if (_lineReorderDragging)
            CancelLineReorderDrag();
        if (_formularioDragging)
            ResetFormularioDragVisualState(releaseCapture: false);
        _sidePanelResizing = false;
        _templatePanelResizing = false;
        this.FindControl<GeometryDrawControl>("DrawPlane")?.CancelTouchContextHold();
        _touchTapOnSheetLine = false;
        _touchPressOnGraphMedia = false;
        _touchSlotTarget = null;
    }

}
