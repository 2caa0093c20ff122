/*
 * Routes keyboard and text input for the main view, and runs the pointer drags that resize the two
 * panels and reorder custom formula templates. OnWindowKeyDown checks in a fixed order: modal
 * overlay, deleting draw selections, focused label fields, OCR blocking, label nudging, a
 * hardwired redo, configured shortcuts through TryExecuteShortcut, Escape, and finally sheet
 * editing and navigation keys. Text input goes first to the IME client and then to
 * TryTypeSheetText, which repeats the same guards. Each resize keeps a flag, a start X and a start
 * width, set on press, used on move and cleared on release or capture loss. The formula drag
 * shares a group of fields that ResetFormularioDragVisualState always clears together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using Avalonia.Controls.Shapes;
using ElraNex.App.ViewModels;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Maps a shortcut id to a view-model command. A true result means the id was recognised and
    /// acted on, so the caller marks the key handled; false lets the key continue through the rest
    /// of OnWindowKeyDown. Async commands are started and discarded, so this returns before they
    /// finish.
    /// </summary>
    private bool TryExecuteShortcut(string id)
    {
        // Without a view model nothing can run, so the key is reported as not consumed.
        if (_vm is null)
            return false;
        switch (id)
        {
            case "File.New":
                _ = _vm.NewDocumentCommand.ExecuteAsync(null);
                return true;
            case "File.Open":
                _ = _vm.OpenDocumentCommand.ExecuteAsync(null);
                return true;
            case "File.Save":
                _ = _vm.SaveDocumentCommand.ExecuteAsync(null);
                return true;
            case "File.SaveAs":
                _ = _vm.SaveDocumentAsCommand.ExecuteAsync(null);
                return true;
            case "File.Print":
                _ = _vm.PrintDocumentCommand.ExecuteAsync(null);
                return true;
            case "Edit.Undo":
                _vm.UndoEditCommand.Execute(null);
                return true;
            case "Edit.Redo":
                _vm.RedoEditCommand.Execute(null);
                return true;
            case "Edit.Copy":
                _ = _vm.CopyToClipboardCommand.ExecuteAsync(null);
                return true;
            case "Edit.Cut":
                _ = _vm.CutToClipboardCommand.ExecuteAsync(null);
                return true;
            case "Edit.Paste":
                _ = _vm.PasteFromClipboardCommand.ExecuteAsync(null);
                return true;
            case "Edit.SelectAll":
                // Select All works on text or on the formula, depending on which caret the editor
                // uses.
                if (_vm.Editor.UsesTextCaret)
                    _vm.SelectAllText();
                else
                    _vm.SelectAllFormula();
                return true;
            case "Edit.Duplicate":
                _vm.DuplicateExpressionCommand.Execute(null);
                return true;
            case "Edit.DeleteLine":
                _vm.DeleteActiveLineCommand.Execute(null);
                return true;
            case "Edit.MoveLineUp":
                // The move commands check CanExecute first, but the key is still consumed when the
                // move is not allowed.
                if (_vm.MoveActiveLineUpCommand.CanExecute(null))
                    _vm.MoveActiveLineUpCommand.Execute(null);
                return true;
            case "Edit.MoveLineDown":
                if (_vm.MoveActiveLineDownCommand.CanExecute(null))
                    _vm.MoveActiveLineDownCommand.Execute(null);
                return true;
            case "View.ZoomIn":
                _vm.ZoomInCommand.Execute(null);
                return true;
            case "View.ZoomOut":
                _vm.ZoomOutCommand.Execute(null);
                return true;
            case "View.ZoomReset":
                _vm.ResetZoomCommand.Execute(null);
                return true;
            case "View.TemplatePanel":
                _vm.ToggleTemplatePanelCommand.Execute(null);
                return true;
            case "Help.Graffetta":
                // When Graffetta is not supported the shortcut returns false, so the key is not
                // swallowed and continues to later handling.
                if (!_vm.IsGraffettaSupported)
                    return false;
                _vm.ToggleGraffettaCommand.Execute(null);
                return true;
            case "Text.Bold":
                _vm.ToggleBoldCommand.Execute(null);
                return true;
            case "Text.Italic":
                _vm.ToggleItalicCommand.Execute(null);
                return true;
            case "Text.Underline":
                _vm.ToggleUnderlineCommand.Execute(null);
                return true;
            case "Formula.Root":
                _vm.InsertRootCommand.Execute(null);
                return true;
            case "Formula.Abs":
                _vm.InsertAbsCommand.Execute(null);
                return true;
            case "Formula.Cancel":
                _vm.InsertCancelCommand.Execute(null);
                return true;
            case "Favorites.Slot1":
                // Favorite slots pass on the result of TryInsertFavoriteBarSlot, so a false result
                // leaves the key unhandled.
                return _vm.TryInsertFavoriteBarSlot(1);
            case "Favorites.Slot2":
                return _vm.TryInsertFavoriteBarSlot(2);
            case "Favorites.Slot3":
                return _vm.TryInsertFavoriteBarSlot(3);
            case "Favorites.Slot4":
                return _vm.TryInsertFavoriteBarSlot(4);
            case "Favorites.Slot5":
                return _vm.TryInsertFavoriteBarSlot(5);
            case "Favorites.Slot6":
                return _vm.TryInsertFavoriteBarSlot(6);
            case "Favorites.Slot7":
                return _vm.TryInsertFavoriteBarSlot(7);
            case "Favorites.Slot8":
                return _vm.TryInsertFavoriteBarSlot(8);
            case "Favorites.Slot9":
                return _vm.TryInsertFavoriteBarSlot(9);
            // Unknown ids are not consumed.
            default:
                return false;
        }
    }

    /// <summary>
    /// Uses the view model's ModalHost when there is one, and otherwise the named panel. An overlay
    /// counts as open when the host has at least one child; with no host it reports closed.
    /// </summary>
    private bool IsModalOverlayOpen()
    {
        var host = _vm?.ModalHost ?? this.FindControl<Panel>("ModalOverlayHost");
        return host?.Children is { Count: > 0 };
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // The IME composition is reset on every key down, before any other check, even when there
        // is no view model.
        _sheetImeClient?.ResetComposition();

        if (_vm == null)
            return;

        // لو modal مفتوح
        if (IsModalOverlayOpen())
            return;

        // In the browser, Backspace acts as a draw delete only when neither a draw point label nor
        // a TextBox has focus, so typing in those fields keeps Backspace.
        var browserBackKey = AppHost.IsBrowser
            && e.Key == Key.Back
            && !_vm.IsDrawPointLabelFocused
            && !(TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox);

        // Delete (or browser Backspace) without Ctrl or Shift, in draw mode or with the draw panel
        // open and something selected, deletes draw items and never reaches sheet editing.
        if ((e.Key == Key.Delete || browserBackKey)
            && !e.KeyModifiers.HasFlag(KeyModifiers.Control)
            && !e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            && !_vm.IsSignChartLabelFocused
            && (_vm.IsDrawMode || _vm.IsDrawPanelOpen) &&
            (_vm.HasDrawSelectedCurve || _vm.HasDrawSelectedStroke || _vm.HasDrawSelectedEdge || _vm.HasDrawSelectedAngle || _vm.HasDrawSelectedPoint
                || _vm.HasAnyDrawAreaSelection))
        {
            // The key is marked handled before any deletion, so it is swallowed even when nothing
            // gets removed.
            e.Handled = true;

            // A selected label is cleared first and takes priority over deleting the item it
            // belongs to.
            if (_vm.TryClearSelectedDrawLabel())
                return;

            if (_vm.HasAnyDrawAreaSelection || _vm.HasDrawMultiSelection)
            {
                // The short-circuit chain tries curve, edge, angle and point in that order and
                // stops at the first success.
                _ = _vm.TryDeleteSelectedDrawCurve()
                    || _vm.TryDeleteSelectedDrawEdge()
                    || _vm.TryDeleteSelectedDrawAngle()
                    || _vm.TryDeleteSelectedDrawPoint();
                return;
            }

            // A single edge, point or curve selection goes through a view helper; an angle is
            // deleted directly on the view model.
            if (_vm.HasDrawSelectedEdge)
            {
                DeleteSelectedDrawEdgeFromKey();
                return;
            }

            if (_vm.HasDrawSelectedAngle)
            {
                _vm.TryDeleteSelectedDrawAngle();
                return;
            }

            if (_vm.ShowDeleteDrawPointButton)
            {
                DeleteSelectedDrawPointFromKey();
                return;
            }

            // A curve is removed only when the view model allows it; otherwise the key is
            // swallowed with no effect.
            if (_vm.DeleteKeyRemovesSelectedCurve)
            {
                DeleteSelectedDrawCurveFromKey();
            }

            return;
        }

        // While a text field of the view model has focus, the key is left unhandled so the field
        // receives it.
        if (_vm.IsSignChartLabelFocused || _vm.IsDrawPointLabelFocused || _vm.IsGraffettaQuestionFocused)
            return;

        // While OCR blocks interaction, every key that gets this far is swallowed.
        if (_vm.IsOcrInteractionBlocked)
        {
            e.Handled = true;
            return;
        }

        // Draw label nudge before sheet arrow navigation.
        bool ctrl  = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        bool alt   = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        // Plain or Shift arrows with a draw label selected move the label instead of the sheet
        // caret. Ctrl or Alt turns this off.
        bool drawLabelNudge = (_vm.IsDrawMode || _vm.IsDrawPanelOpen)
            && _vm.HasDrawSelectedLabel
            && !e.KeyModifiers.HasFlag(KeyModifiers.Control)
            && !e.KeyModifiers.HasFlag(KeyModifiers.Alt)
            && e.Key is Key.Left or Key.Right or Key.Up or Key.Down;
        if (drawLabelNudge)
        {
            // The step is 0.1, or 0.5 with Shift. For example, Shift+Left gives dx = -0.5 and dy =
            // 0. Up gives a positive dy and Down a negative one.
            double step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 0.5 : 0.1;
            double dx = e.Key switch
            {
                Key.Left => -step,
                Key.Right => step,
                _ => 0.0
            };
            double dy = e.Key switch
            {
                Key.Down => -step,
                Key.Up => step,
                _ => 0.0
            };
            // If the nudge fails, the arrow falls through to the checks below.
            if (_vm.NudgeSelectedDrawLabel(dx, dy))
            {
                e.Handled = true;
                return;
            }
        }

        // Ctrl+Shift+Z — إعادة

        if (ctrl
            && shift
            && e.Key == Key.Z)
        {
            // Ctrl+Shift+Z is checked before configured shortcuts, so it always means redo,
            // whatever is bound to that chord.
            _vm.RedoEditCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // A matched shortcut counts as handled only when TryExecuteShortcut returns true;
        // otherwise the key keeps going.
        if (KeyboardShortcutsRuntime.TryMatch(e, out var shortcutId) && TryExecuteShortcut(shortcutId))
        {
            e.Handled = true;
            return;
        }
        // Escape first leaves a draw action, then exits any editing mode, then clears a line
        // selection. If none of these apply, Escape stays unhandled, because the chain below has
        // no Escape branch.
        if (e.Key == Key.Escape)
        {
            if (_vm.TryEscapeDraw())
            {
                e.Handled = true;
                return;
            }

            if (_vm.IsTextLineActive || _vm.IsOcrMode || _vm.IsGraphMode
                || _vm.IsDrawMode || _vm.IsSignChartMode)
            {
                _vm.ExitEditingMode();
                e.Handled = true;
                return;
            }

            if (_vm.HasLineSelection)
            {
                _vm.ClearLineSelection();
                e.Handled = true;
                return;
            }
        }

        // Delete reaches this point only when the draw-deletion branch above did not apply.
        if (e.Key == Key.Delete)
        {
            if (_vm.IsDrawPointLabelFocused || _vm.IsSignChartLabelFocused)
                return;

            // تحديد نطاق في الجانب: نفس سلوك زر «حذف التحديد» بدل حذف الصيغة للأسفل.
            if (_vm.ShouldDeleteSideSelectionInsteadOfFormula
                && (_vm.IsSignChartMode || _vm.IsSignChartPanelOpen)
                && _vm.DeleteSignChartSelectionCommand.CanExecute(null))
            {
                // With a side range selected in sign-chart mode or panel, Delete works like the
                // delete-selection button and does not delete formula content forward.
                _vm.DeleteSignChartSelectionCommand.Execute(null);
                e.Handled = true;
                return;
            }

            // Otherwise the sheet deletes forward, and the key is consumed.
            _vm.DeleteForward();
            e.Handled = true;
        }
        else if (e.Key == Key.Tab)
        {
            // Tab moves to the next slot and Shift+Tab to the previous one.
            if (shift) _vm.PreviousSlotCommand.Execute(null);
            else           _vm.NextSlotCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            _vm.HandleEnterKey();
            e.Handled = true;
        }
        else if (e.Key == Key.Back)
        {
            _vm.Backspace();
            e.Handled = true;
        }
        else if (e.Key == Key.Left)
        {
            // The Shift state is passed to the horizontal moves.
            _vm.MoveLeft(shift);
            e.Handled = true;
        }
        else if (e.Key == Key.Right)
        {
            _vm.MoveRight(shift);
            e.Handled = true;
        }
        else if (e.Key == Key.Up)
        {
            // Ctrl or Alt with Up or Down is left unhandled here so other handlers can use it.
            if (ctrl || alt) return;
            _vm.MoveUp(shift);
            e.Handled = true;
        }
        else if (e.Key == Key.Down)
        {
            if (ctrl || alt) return;
            _vm.MoveDown(shift);
            e.Handled = true;
        }
    }
    /// <summary>
    /// Empty text is ignored. Composed IME text is committed only when the event comes from this
    /// view itself.
    /// </summary>
    private void OnWindowTextInput(object? sender, TextInputEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text))
            return;

        if (ReferenceEquals(e.Source, this) && (_sheetImeClient?.TryCommitComposition(e.Text) == true))
        {
            e.Handled = true;
            return;
        }

        // Everything else goes to the sheet, and the event is handled only when the sheet takes
        // it.
        if (TryTypeSheetText(e.Text))
            e.Handled = true;
    }

    /// <summary>
    /// True means the text was consumed; false leaves it to whatever receives it next. It uses the
    /// same modal, focused-field and OCR guards as the key handler.
    /// </summary>
    private bool TryTypeSheetText(string text)
    {
        if (_vm is null || string.IsNullOrEmpty(text))
            return false;

        if (IsModalOverlayOpen())
            return false;

        if (_vm.IsSignChartLabelFocused
            || _vm.IsDrawPointLabelFocused
            || _vm.IsGraffettaQuestionFocused)
            return false;

        // While OCR is blocking, text is consumed without being typed.
        if (_vm.IsOcrInteractionBlocked)
            return true;

        // Carriage return, newline, tab and any text starting with a control character below 32
        // are rejected here, because their keys are handled in OnWindowKeyDown.
        if (text is "\r" or "\n" or "\t" || text[0] < 32)
            return false;

        _vm.TypeText(text);
        return true;
    }
    /// <summary>
    /// A left press on the reopen element opens the template panel; other buttons are ignored.
    /// </summary>
    private void OnTemplatePanelReopenPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null)
            return;

        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        _vm.IsTemplatePanelOpen = true;
        e.Handled = true;
    }

    private void OnTemplatePanelResizePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null || sender is not Border handle)
            return;

        var point = e.GetCurrentPoint(handle);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        _templatePanelResizing = true;
        // The start X is taken in this view's coordinates, not the handle's, so the handle moving
        // with the panel's edge does not shift the reference point.
        _templatePanelResizeStartX = e.GetPosition(this).X;
        _templatePanelResizeStartWidth = _vm.TemplatePanelWidth;
        // Capturing the pointer keeps move events going to the handle even when the pointer leaves
        // it.
        e.Pointer.Capture(handle);
        e.Handled = true;
    }

    private void OnTemplatePanelResizePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_templatePanelResizing || _vm is null)
            return;

        double x = e.GetPosition(this).X;
        double delta = x - _templatePanelResizeStartX;
        // The new width is the start width plus the horizontal travel. For example, start 280 and
        // a move 40 to the right gives 320.
        _vm.TemplatePanelWidth = _templatePanelResizeStartWidth + delta;
        e.Handled = true;
    }

    private void OnTemplatePanelResizePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_templatePanelResizing)
            return;

        _templatePanelResizing = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// On capture loss the flag is cleared without releasing capture, since capture is already
    /// gone.
    /// </summary>
    private void OnTemplatePanelResizePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        _templatePanelResizing = false;
    }

    private void OnSidePanelResizePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null || sender is not Border handle)
            return;

        var point = e.GetCurrentPoint(handle);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        _sidePanelResizing = true;
        _sidePanelResizeStartX = e.GetPosition(this).X;
        _sidePanelResizeStartWidth = _vm.SidePlotPanelWidth;
        e.Pointer.Capture(handle);
        e.Handled = true;
    }

    private void OnSidePanelResizePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_sidePanelResizing || _vm is null)
            return;

        double x = e.GetPosition(this).X;

        // الشريط على اليسار — تحريكه لليسار (X أصغر) يجب أن يزيد الغرافات.
        double delta = _sidePanelResizeStartX - x;
        // The delta is reversed because moving the left-edge handle left widens the panel. For
        // example, start width 300 and a move from X 500 to 460 gives delta 40 and width 340.
        _vm.SidePlotPanelWidth = _sidePanelResizeStartWidth + delta;
        e.Handled = true;
    }

    private void OnSidePanelResizePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_sidePanelResizing)
            return;

        _sidePanelResizing = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// As with the template panel, capture loss only ends the resize.
    /// </summary>
    private void OnSidePanelResizePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        _sidePanelResizing = false;
    }

    /// <summary>
    /// Only custom templates can be dragged. The press only arms the drag; visuals and capture wait
    /// until the pointer has moved far enough.
    /// </summary>
    private void OnFormularioDragHandlePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null || sender is not Border handle)
            return;

        if (FindFormularioItemBorder(handle) is not Border sourceBorder
            || sourceBorder.DataContext is not FormulaTemplateItemViewModel item
            || !item.IsCustom)
            return;

        if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
            return;

        _formularioDragging = true;
        _formularioMoved = false;
        _formularioDragId = item.Id;
        // An insert index of -1 means no drop target has been chosen yet.
        _formularioInsertBefore = -1;
        _formularioDragStart = e.GetPosition(this);
        _formularioSourceBorder = sourceBorder;
        _formularioDragHandle = handle;
        e.Handled = true;
    }

    private void OnFormularioDragHandlePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_formularioDragging || _vm is null || sender is not Border handle || handle != _formularioDragHandle
            || _formularioSourceBorder is null)
            return;

        var position = e.GetPosition(this);
        if (!_formularioMoved)
        {
            double dx = position.X - _formularioDragStart.X;
            double dy = position.Y - _formularioDragStart.Y;
            // 36 is the squared distance, so the drag starts after 6 units of travel. For example,
            // dx 4 and dy 4 give 32, which is still under the threshold.
            if (dx * dx + dy * dy < 36)
                return;

            _formularioMoved = true;
            // Crossing the threshold switches the cursor, marks the source item, captures the
            // pointer and shows the drag status text.
            Cursor = new Cursor(StandardCursorType.SizeAll);
            _formularioSourceBorder.Classes.Add("formularioDragging");
            e.Pointer.Capture(handle);
            _vm.StatusText = Localizer.T("Status.DragToInsertFormula");
        }

        // The drop indicator is rebuilt only when the target index changes.
        int insertBefore = ResolveFormularioInsertBefore(position);
        if (insertBefore != _formularioInsertBefore)
        {
            _formularioInsertBefore = insertBefore;
            ShowFormularioDropIndicator(insertBefore);
        }

        e.Handled = true;
    }

    private void OnFormularioDragHandlePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_formularioDragging || sender is not Border handle || handle != _formularioDragHandle)
            return;

        // These values are copied before the reset clears the fields they come from.
        string? id = _formularioDragId;
        int insertBefore = _formularioInsertBefore;
        bool moved = _formularioMoved;
        ResetFormularioDragVisualState(releaseCapture: true, e.Pointer);
        e.Handled = true;

        // A click without enough movement, or a release with no target, reorders nothing.
        if (_vm is null || string.IsNullOrEmpty(id) || !moved || insertBefore < 0)
            return;

        _vm.TryReorderCustomFormulaTemplate(id, insertBefore);
    }

    private void OnFormularioDragHandlePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        if (!_formularioDragging || sender is not Border handle || handle != _formularioDragHandle)
            return;

        // Capture is already lost here, so the reset does not release it again.
        ResetFormularioDragVisualState(releaseCapture: false);
    }

    /// <summary>
    /// Clears every drag field and restores the source item's look and the cursor. Capture is
    /// released only when requested and when the pointer is still held by the drag handle.
    /// </summary>
    private void ResetFormularioDragVisualState(bool releaseCapture, IPointer? pointer = null)
    {
        if (_formularioSourceBorder is not null)
        {
            _formularioSourceBorder.Classes.Remove("formularioDragging");
            _formularioSourceBorder.Opacity = 1;
        }

        ClearFormularioDropIndicator();
        _formularioDragging = false;
        _formularioMoved = false;
        _formularioDragId = null;
        _formularioInsertBefore = -1;
        Cursor = Cursor.Default;
        if (releaseCapture && pointer is not null && pointer.Captured == _formularioDragHandle)
            pointer.Capture(null);
        _formularioSourceBorder = null;
        _formularioDragHandle = null;
    }

    /// <summary>
    /// Returns the index of the first item whose vertical centre is below the pointer, Count when
    /// the pointer is below every item, and 0 when there are no items. For example, with centres at
    /// 20, 60 and 100, a pointer at Y 70 gives 2.
    /// </summary>
    private int ResolveFormularioInsertBefore(Point windowPos)
    {
        IReadOnlyList<Border> borders = EnumerateFormularioItemBorders();
        if (borders.Count == 0)
            return 0;

        for (int i = 0; i < borders.Count; i++)
        {
            Border border = borders[i];
            // If the point cannot be translated, the item is treated as if it sat at (0,0).
            Point topLeft = border.TranslatePoint(new Point(0, 0), this) ?? default;
            double centerY = topLeft.Y + border.Bounds.Height / 2;
            if (windowPos.Y < centerY)
                return i;
        }

        return borders.Count;
    }

    /// <summary>
    /// Draws a line on the overlay canvas just above the target item, or just below the last item
    /// when inserting at the end.
    /// </summary>
    private void ShowFormularioDropIndicator(int insertBefore)
    {
        ClearFormularioDropIndicator();
        if (this.FindControl<Canvas>("FormularioDropOverlay") is not Canvas overlay)
            return;

        IReadOnlyList<Border> borders = EnumerateFormularioItemBorders();
        if (borders.Count == 0)
            return;

        Border anchor;
        bool afterLast = false;
        if (insertBefore < borders.Count)
        {
            anchor = borders[insertBefore];
        }
        else
        {
            anchor = borders[^1];
            afterLast = true;
        }

        if (anchor.TranslatePoint(new Point(0, 0), overlay) is not { } anchorTopLeft)
            return;

        double left = anchorTopLeft.X;
        // The line sits 3 above the anchor's top, or 2 below the bottom of the last item.
        double top = afterLast
            ? anchorTopLeft.Y + anchor.Bounds.Height + 2
            : anchorTopLeft.Y - 3;
        // The line is at least 120 wide, even for narrower items.
        double width = Math.Max(120, anchor.Bounds.Width);

        var line = new Border
        {
            Height = 4,
            Width = width,
            Background = new SolidColorBrush(Color.Parse("#2F6FED")),
            CornerRadius = new CornerRadius(2),
            IsHitTestVisible = false,
            BoxShadow = new BoxShadows(new BoxShadow
            {
                Blur = 6,
                Color = Color.FromArgb(0x90, 0x2F, 0x6F, 0xED)
            })
        };

        var leftDot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = new SolidColorBrush(Color.Parse("#2F6FED")),
            IsHitTestVisible = false
        };
        var rightDot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = new SolidColorBrush(Color.Parse("#2F6FED")),
            IsHitTestVisible = false
        };

        Canvas.SetLeft(line, left);
        Canvas.SetTop(line, top);
        Canvas.SetLeft(leftDot, left - 3);
        Canvas.SetTop(leftDot, top - 3);
        Canvas.SetLeft(rightDot, left + width - 7);
        Canvas.SetTop(rightDot, top - 3);

        overlay.Children.Add(line);
        overlay.Children.Add(leftDot);
        overlay.Children.Add(rightDot);
        // Only the line is kept in the field; all three shapes go away when the overlay is
        // cleared.
        _formularioDropIndicator = line;
    }

    private void ClearFormularioDropIndicator()
    {
        // This removes every child of the overlay canvas, not only the indicator shapes.
        this.FindControl<Canvas>("FormularioDropOverlay")?.Children.Clear();
        _formularioDropIndicator = null;
    }
}
