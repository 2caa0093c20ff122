/*
 * Backs several MainView interactions: finding custom formula-template item borders and giving
 * them a delete context menu, switching touch input between the math keyboard and the system IME,
 * scrolling the caret's slot into view, building the compact overflow menu, routing soft-keyboard
 * input to editable TextBoxes in overlay-dialog hosts, and a symbol flyout that edits draw-label
 * TextBoxes. Shared flags such as _touchImeEnabled, _textBoxKeyboard and _mathKeyboardHooked tie
 * these paths together. DisableSystemIme posts PollInputMethodAvailability, which re-checks the
 * input method once pending work has run. OnDrawLabelSymbolsClick records the target box and its
 * selection, and the flyout keys later edit that box through ApplyDrawLabelEdit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ElraNex.App.Controls;
using ElraNex.App.Localization;
using ElraNex.App.ViewModels;
using ElraNex.Core.Model;
using ElraNex.Core.Plotting;

namespace ElraNex.App.Views;

public partial class MainView
{
    /// <summary>
    /// Returns only borders with class formularioItem whose DataContext is a custom
    /// FormulaTemplateItemViewModel, or an empty array when the items control is not found;
    /// built-in template items never appear in the result.
    /// </summary>
    private IReadOnlyList<Border> EnumerateFormularioItemBorders()
    {
        ItemsControl? itemsControl = this.FindControl<ItemsControl>("TemplateItemsControl");
        if (itemsControl is null)
            return Array.Empty<Border>();

        // Applying the templates first makes ItemsPanelRoot exist before it is read; without the
        // panel, the method falls back to searching the whole visual tree.
        itemsControl.ApplyTemplate();
        itemsControl.ItemsPanelRoot?.ApplyTemplate();

        Panel? panel = itemsControl.ItemsPanelRoot;
        if (panel is null)
        {
            return itemsControl.GetVisualDescendants().OfType<Border>()
                .Where(b => b.Classes.Contains("formularioItem")
                    && b.DataContext is FormulaTemplateItemViewModel { IsCustom: true })
                .ToList();
        }

        var items = new List<Border>();
        foreach (Control child in panel.Children)
        {
            // A panel child can be the item border itself, a ContentPresenter whose direct child
            // is that border, or a presenter holding it deeper in its visual tree; any other child
            // yields null and is skipped.
            Border? border = child switch
            {
                Border b when b.Classes.Contains("formularioItem") => b,
                ContentPresenter { Child: Border b } when b.Classes.Contains("formularioItem") => b,
                ContentPresenter p => p.GetVisualDescendants().OfType<Border>()
                    .FirstOrDefault(b => b.Classes.Contains("formularioItem")),
                _ => null,
            };
            if (border?.DataContext is FormulaTemplateItemViewModel { IsCustom: true })
                items.Add(border);
        }

        return items;
    }

    /// <summary>
    /// Walks from start up through visual parents, start included, and returns the first
    /// formularioItem border; it returns null when start is null or no ancestor matches.
    /// </summary>
    private static Border? FindFormularioItemBorder(Visual? start)
    {
        for (Visual? current = start; current is not null; current = current.GetVisualParent())
        {
            if (current is Border border && border.Classes.Contains("formularioItem"))
                return border;
        }

        return null;
    }

    /// <summary>
    /// A new menu is built on every request and assigned to the border before opening; only custom
    /// items get one, and marking the event handled keeps it from bubbling further.
    /// </summary>
    private void OnFormularioItemContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (sender is not Border border
            || border.DataContext is not FormulaTemplateItemViewModel { IsCustom: true } vm)
            return;

        // A context request on the dragged border or on the drag handle ends the drag visuals, but
        // pointer capture is left in place.
        if (_formularioDragging)
        {
            if (ReferenceEquals(border, _formularioSourceBorder)
                || ReferenceEquals(e.Source as Visual, _formularioDragHandle))
                ResetFormularioDragVisualState(releaseCapture: false);
        }
        var menu = new global::Avalonia.Controls.ContextMenu();
        menu.Items.Add(new MenuItem
        {
            Header = Localizer.T("Ctx.Clear"),
            Command = vm.DeleteCommand,
        });
        border.ContextMenu = menu;
        menu.Open(border);
        e.Handled = true;
    }

    /// <summary>
    /// The hooked flag stays false when the keyboard control is not found, so a later call can
    /// retry the subscription; once set, the handler is never added twice.
    /// </summary>
    private void HookMathKeyboard()
    {
        if (_mathKeyboardHooked)
            return;

        var kb = this.FindControl<MathKeyboardControl>("MathKeyboard");
        if (kb is not null)
        {
            kb.KeyActivated += OnMathKeyActivated;
            _mathKeyboardHooked = true;
        }
    }

    /// <summary>
    /// Ignored until a view model is attached; otherwise the key is applied first and scrolling is
    /// queued afterwards.
    /// </summary>
    private void OnMathKeyActivated(MathKeySpec key)
    {
        if (_vm is null)
            return;

        _vm.ExecuteMathKey(key);
        // Binding may update panel tags after this key event; wait for layout.
        global::Avalonia.Threading.Dispatcher.UIThread.Post(
            ScrollCaretIntoView,
            global::Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Acts only on touch-oriented hosts and only when some keyboard is showing; the math keyboard
    /// is hidden with its handle kept, and the system IME is switched off.
    /// </summary>
    private void CloseTouchWritingKeyboard()
    {
        if (_vm is null || !AppHost.IsTouchOriented)
            return;

        if (_vm.MathKeyboardOpen || _vm.MathKeyboardSystemBar || _touchImeEnabled)
        {
            _vm.HideMathKeyboard(keepHandle: true);
            DisableSystemIme();
        }
    }

    /// <summary>
    /// On non-touch hosts this only re-shows the input pane, and only if the touch IME is already
    /// on. On touch hosts the pressed line decides the keyboard when _touchPressLineIndex is a
    /// valid index; otherwise the document's active line decides.
    /// </summary>
    private void OpenKeyboardForTouchedLine()
    {
        if (_vm is null || !AppHost.IsTouchOriented)
        {
            if (_touchImeEnabled)
                _sheetImeClient?.ShowInputPane();
            return;
        }

        bool textLine = _touchPressLineIndex >= 0 && _touchPressLineIndex < _vm.Lines.Count
            ? _vm.Lines[_touchPressLineIndex].IsText
            : _vm.Editor.Document.ActiveLine.IsText;

        if (textLine)
        {
            // Text lines get the system keyboard: the view model is told first, then the IME is
            // enabled, the pane shown and the host notified.
            _vm.OpenSystemKeyboardForText(true);
            EnableSystemIme();
            _sheetImeClient?.ShowInputPane();
            AppHost.SetSoftKeyboardOpen?.Invoke(true);
        }
        else
        {
            // Formula lines turn the system IME off before the math keyboard opens, then scroll
            // once layout has caught up.
            DisableSystemIme();
            _vm.OpenMathKeyboardForFormula();
            global::Avalonia.Threading.Dispatcher.UIThread.Post(
                ScrollCaretIntoView,
                global::Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Brings the IME in line with the current keyboard mode: the system bar means the IME is on,
    /// and the math keyboard or its handle means it is off; when none of these holds, nothing
    /// changes.
    /// </summary>
    private void ApplyMathKeyboardInputState()
    {
        if (_vm is null)
            return;

        if (_vm.MathKeyboardSystemBar)
        {
            EnableSystemIme();
            _sheetImeClient?.ShowInputPane();
            AppHost.SetSoftKeyboardOpen?.Invoke(true);
            return;
        }

        if (_vm.MathKeyboardOpen || _vm.MathKeyboardHandleVisible)
            DisableSystemIme();
    }

    /// <summary>
    /// Returns at once when already enabled, so the off-then-on toggle runs only on a change from
    /// disabled to enabled.
    /// </summary>
    private void EnableSystemIme()
    {
        if (_touchImeEnabled)
            return;

        _touchImeEnabled = true;
        InputMethod.SetIsInputMethodEnabled(this, false);
        InputMethod.SetIsInputMethodEnabled(this, true);
    }

    /// <summary>
    /// Unlike EnableSystemIme this runs every time: it clears the flag, disables input, closes the
    /// host keyboard, drops any pending composition and queues a background re-check.
    /// </summary>
    private void DisableSystemIme()
    {
        _touchImeEnabled = false;
        InputMethod.SetIsInputMethodEnabled(this, false);
        AppHost.SetSoftKeyboardOpen?.Invoke(false);
        _sheetImeClient?.ResetComposition();
        global::Avalonia.Threading.Dispatcher.UIThread.Post(
            PollInputMethodAvailability,
            global::Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs after the pending work that follows DisableSystemIme: unless the touch IME was turned on
    /// again or an editable TextBox took focus meanwhile, the view's input method stays off.
    /// </summary>
    private void PollInputMethodAvailability()
    {
        if (_touchImeEnabled || FocusedEditableTextBox() is not null)
            return;
        InputMethod.SetIsInputMethodEnabled(this, false);
    }

    /// <summary>
    /// Aims to put the centre of the caret's slot in the horizontal middle of the viewport and 45%
    /// of the way down it. The target is the MathRowPanel tagged with the caret slot, or the active
    /// line's border when no such panel exists.
    /// </summary>
    private void ScrollCaretIntoView()
    {
        if (_vm is null)
            return;

        ScrollViewer? viewer = this.FindControl<ScrollViewer>("SheetScrollViewer");
        Border? sheetBorder = this.FindControl<Border>("SheetBorder");
        if (viewer is null || sheetBorder is null)
            return;

        // Layout is forced first so bounds, extent and offset reflect the edit that triggered the
        // scroll.
        viewer.UpdateLayout();

        RowNode slot = _vm.Editor.Caret.Slot;
        Control? target = sheetBorder.GetVisualDescendants()
            .OfType<MathRowPanel>()
            .FirstOrDefault(p => ReferenceEquals(p.Tag, slot));

        if (target is null
            && _lineBordersByIndex.TryGetValue(_vm.Editor.Document.ActiveLineIndex, out Border? lineBorder))
            target = lineBorder;

        if (target is null)
            return;

        target.UpdateLayout();

        Size slotSize = target.Bounds.Size;
        Point? slotCenter = target.TranslatePoint(
            new Point(slotSize.Width / 2, slotSize.Height / 2), viewer);

        // TranslatePoint yields null when the target and viewer share no visual ancestor;
        // BringIntoView is used instead.
        if (slotCenter is null)
        {
            target.BringIntoView();
            return;
        }

        Size viewport = viewer.Viewport;
        if (viewport.Width <= 0 || viewport.Height <= 0)
            return;

        Vector offset = viewer.Offset;
        // Example: offset Y 100, slot centre Y 500 in viewer coordinates and viewport height 600
        // give 100 + (500 - 270) = 330; with extent height 800, maxY is 200, so the clamp gives
        // 200.
        double targetX = offset.X + (slotCenter.Value.X - viewport.Width / 2);
        double targetY = offset.Y + (slotCenter.Value.Y - viewport.Height * 0.45);

        double maxX = Math.Max(0, viewer.Extent.Width - viewport.Width);
        double maxY = Math.Max(0, viewer.Extent.Height - viewport.Height);
        targetX = Math.Clamp(targetX, 0, maxX);
        targetY = Math.Clamp(targetY, 0, maxY);

        // Offsets within half a pixel of the current one are not written back.
        if (Math.Abs(targetX - offset.X) > 0.5 || Math.Abs(targetY - offset.Y) > 0.5)
            viewer.Offset = new Vector(targetX, targetY);
    }

    /// <summary>
    /// The menu is rebuilt on each click, so it shows the current export header and exit-item
    /// setting; it is kept in _compactMenu.
    /// </summary>
    private void OnCompactMenuClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || _vm is null)
            return;
        _compactMenu = BuildCompactMenu();
        _compactMenu.Open(button);
    }

    /// <summary>
    /// _vm is dereferenced without a check; the click handler returns early when it is null. Export
    /// takes its header straight from the view model, and Exit uses a Click handler instead of a
    /// command.
    /// </summary>
    private ContextMenu BuildCompactMenu()
    {
        var menu = new ContextMenu();

        menu.Items.Add(MenuEntry("Ui.Hdr.Nuovo", _vm!.NewDocumentCommand));
        menu.Items.Add(MenuEntry("Ui.Hdr.Apri", _vm.OpenDocumentCommand));
        menu.Items.Add(MenuEntry("Ui.Hdr.Salva", _vm.SaveDocumentCommand));
        menu.Items.Add(new MenuItem
        {
            Header = _vm.ExportPdfHeader,
            Command = _vm.ExportPdfCommand,
        });
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("Ui.Hdr.Annulla", _vm.UndoEditCommand));
        menu.Items.Add(MenuEntry("Ui.Hdr.Ripristina", _vm.RedoEditCommand));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("Ui.Hdr.Zoom", _vm.ZoomInCommand));
        menu.Items.Add(MenuEntry("Ui.Hdr.Zoom_2", _vm.ZoomOutCommand));
        menu.Items.Add(MenuEntry("Ui.Hdr.Zoom_100", _vm.ResetZoomCommand));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("Ui.Hdr.Preferenze", _vm.OpenSettingsCommand));
        menu.Items.Add(MenuEntry("Ui.Hdr.Manuale_utente", _vm.OpenUserManualCommand));
        menu.Items.Add(MenuEntry("Ui.Hdr.Aggiorna", _vm.CheckForAppUpdateCommand));
        menu.Items.Add(MenuEntry("Ui.Hdr.Informazioni_su_Stone_Mate", _vm.ShowAboutCommand));
        if (_vm.ShowExitMenuItem)
        {
            menu.Items.Add(new Separator());
            var exit = new MenuItem { Header = Localizer.T("Ui.Hdr.Esci") };
            exit.Click += OnExitClick;
            menu.Items.Add(exit);
        }

        return menu;
    }

    /// <summary>
    /// Runs once, and only on overlay-dialog hosts. On the browser, soft-keyboard text is routed
    /// through this view, and the host's close request is wrapped so it is ignored while an
    /// editable TextBox has focus.
    /// </summary>
    private void AttachTextBoxSystemKeyboard()
    {
        if (!AppHost.UsesOverlayDialogs || _textBoxKeyboardAttached)
            return;
        _textBoxKeyboardAttached = true;

        if (AppHost.IsBrowser)
        {
            AppHost.BrowserSoftKeyboardText = RouteBrowserSoftKeyboardText;
            // The unwrapped host delegate is kept so the focus handler can open and close the
            // keyboard directly, bypassing the wrapper.
            _hostSoftKeyboardOpen = AppHost.SetSoftKeyboardOpen;
            Action<bool>? host = _hostSoftKeyboardOpen;
            if (host is not null)
            {
                AppHost.SetSoftKeyboardOpen = open =>
                {
                    if (!open && FocusedEditableTextBox() is not null)
                        return;
                    host(open);
                };
            }
        }

        // Tunnel routing with handledEventsToo turns on the IME for a pressed TextBox even when a
        // child element handles the press first.
        AddHandler(InputElement.PointerPressedEvent, OnTextBoxPointerPressedForIme,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        // Runs on every attach; removing the GotFocus handler before adding it keeps repeated
        // attachments from registering it twice.
        AttachedToVisualTree += (_, _) =>
        {
            if (this.FindControl<Panel>("ModalOverlayHost") is { } overlayHost)
                InputMethod.SetIsInputMethodEnabled(overlayHost, true);

            if (TopLevel.GetTopLevel(this) is { } topLevel)
            {
                topLevel.RemoveHandler(InputElement.GotFocusEvent, OnTopLevelGotFocusForTextBox);
                topLevel.AddHandler(InputElement.GotFocusEvent, OnTopLevelGotFocusForTextBox,
                    RoutingStrategies.Bubble, handledEventsToo: true);
            }
        };
    }

    /// <summary>
    /// Uses the nearest TextBox at or above the source; a read-only or disabled box yields null,
    /// and the search does not continue past it.
    /// </summary>
    private static TextBox? EditableTextBoxOf(object? source)
    {
        for (Visual? visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is not TextBox textBox)
                continue;
            return textBox.IsReadOnly || !textBox.IsEnabled ? null : textBox;
        }

        return null;
    }

    private TextBox? FocusedEditableTextBox()
        => EditableTextBoxOf(TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement());

    private void OnTextBoxPointerPressedForIme(object? sender, PointerPressedEventArgs e)
    {
        if (EditableTextBoxOf(e.Source) is { } textBox)
            InputMethod.SetIsInputMethodEnabled(textBox, true);
    }

    /// <summary>
    /// Focus entering an editable box enables its IME and opens the host keyboard. Focus moving
    /// elsewhere after a box had it closes the keyboard, unless the sheet's touch IME is on.
    /// </summary>
    private void OnTopLevelGotFocusForTextBox(object? sender, RoutedEventArgs e)
    {
        if (EditableTextBoxOf(e.Source) is { } textBox)
        {
            InputMethod.SetIsInputMethodEnabled(textBox, true);
            _textBoxKeyboard = true;
            _hostSoftKeyboardOpen?.Invoke(true);
        }
        else if (_textBoxKeyboard)
        {
            _textBoxKeyboard = false;
            if (!_touchImeEnabled)
                _hostSoftKeyboardOpen?.Invoke(false);
        }
    }

    /// <summary>
    /// Browser keyboard text becomes a TextInput event on the focused editable box; with no such
    /// box, it goes to the sheet's own handler.
    /// </summary>
    private void RouteBrowserSoftKeyboardText(string text)
    {
        if (FocusedEditableTextBox() is { } textBox)
            textBox.RaiseEvent(new TextInputEventArgs
            {
                RoutedEvent = InputElement.TextInputEvent,
                Text = text,
            });
        else
            OnBrowserSoftKeyboardText(text);
    }

    /// <summary>
    /// The button's Tag names the target TextBox. The selection is stored as ordered bounds clamped
    /// to the text length, and an empty selection collapses to the caret. Example: start 7 and end
    /// 3 on a 5-character text give 3 and 5.
    /// </summary>
    private void OnDrawLabelSymbolsClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string targetName } button
            || this.FindControl<TextBox>(targetName) is not TextBox target)
            return;

        _drawLabelSymbolsTarget = target;
        string text = target.Text ?? string.Empty;
        _drawLabelSymbolsSelStart = Math.Clamp(Math.Min(target.SelectionStart, target.SelectionEnd), 0, text.Length);
        _drawLabelSymbolsSelEnd = Math.Clamp(Math.Max(target.SelectionStart, target.SelectionEnd), 0, text.Length);
        if (_drawLabelSymbolsSelStart == _drawLabelSymbolsSelEnd)
            _drawLabelSymbolsSelStart = _drawLabelSymbolsSelEnd = Math.Clamp(target.CaretIndex, 0, text.Length);

        var flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            Content = BuildDrawLabelSymbolsPanel(),
        };
        // Closing the flyout hands focus back to the draw-label box.
        flyout.Closed += (_, _) => RestoreDrawLabelFocus();
        flyout.ShowAt(button);
        e.Handled = true;
    }

    /// <summary>
    /// The Greek row reuses the math keyboard's Greek page, taking only InsertSymbol keys that have
    /// data; all other key kinds are skipped.
    /// </summary>
    private Control BuildDrawLabelSymbolsPanel()
    {
        var root = new StackPanel { Spacing = 4, MaxWidth = 340 };
        root.Children.Add(Caption(Localizer.T("Ui.Txt.Etichetta_formula")));

        var structures = new WrapPanel();
        structures.Children.Add(StructureKey("xⁿ", GeometryLabelStructure.Power));
        structures.Children.Add(StructureKey("xₙ", GeometryLabelStructure.Subscript));
        structures.Children.Add(StructureKey("a/b", GeometryLabelStructure.Fraction));
        structures.Children.Add(StructureKey("√", GeometryLabelStructure.Root));
        root.Children.Add(structures);

        root.Children.Add(Caption(Localizer.T("Ui.Txt.Etichetta_greche")));
        var greek = new WrapPanel();
        foreach (MathKeySpec key in MathKeyboardLayout.Content(MathKeyboardPage.Greek))
            if (key.Action == MathKeyAction.InsertSymbol && key.Data is { } symbol)
                greek.Children.Add(SymbolKey(symbol));
        root.Children.Add(greek);

        root.Children.Add(Caption(Localizer.T("Ui.Txt.Etichetta_simboli")));
        var symbols = new WrapPanel();
        foreach (string symbol in DrawLabelExtraSymbols)
            symbols.Children.Add(SymbolKey(symbol));
        root.Children.Add(symbols);

        root.Children.Add(new TextBlock
        {
            Text = Localizer.T("Ui.Txt.Etichetta_formula_hint"),
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            FontSize = 11,
            Opacity = 0.75,
            Margin = new Thickness(0, 4, 0, 0),
        });
        return root;
    }

    private static TextBlock Caption(string text)
        => new()
        {
            Text = text,
            FontSize = 11,
            Opacity = 0.75,
            Margin = new Thickness(0, 2, 0, 0),
        };

    /// <summary>
    /// Inserts the symbol at the stored selection; GeometryLabelText returns the new text together
    /// with the caret position to use.
    /// </summary>
    private Button SymbolKey(string symbol)
    {
        Button button = NewDrawLabelKey(symbol);
        button.Click += (_, e) =>
        {
            ApplyDrawLabelEdit(text => (GeometryLabelText.InsertSymbol(
                text, _drawLabelSymbolsSelStart, _drawLabelSymbolsSelEnd, symbol, out int caret), caret));
            e.Handled = true;
        };
        return button;
    }

    /// <summary>
    /// Wraps or inserts the chosen structure at the stored selection, returning the new text and
    /// caret the same way as symbol keys.
    /// </summary>
    private Button StructureKey(string label, GeometryLabelStructure structure)
    {
        Button button = NewDrawLabelKey(label);
        button.Click += (_, e) =>
        {
            ApplyDrawLabelEdit(text => (GeometryLabelText.InsertStructure(
                text, _drawLabelSymbolsSelStart, _drawLabelSymbolsSelEnd, structure, out int caret), caret));
            e.Handled = true;
        };
        return button;
    }

    /// <summary>
    /// Non-focusable keys leave keyboard focus where it is, so the target box can keep its own
    /// selection while keys are tapped.
    /// </summary>
    private static Button NewDrawLabelKey(string label)
        => new()
        {
            Content = label,
            MinWidth = 34,
            MinHeight = TouchSlotTargetScreenHeight,
            Margin = new Thickness(0, 0, 4, 4),
            Padding = new Thickness(6, 2),
            FontSize = 15,
            Focusable = false,
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
        };

    /// <summary>
    /// The stored selection is refreshed from the box only while it has keyboard focus; otherwise
    /// the last stored bounds are used. After the edit, the selection collapses to the clamped
    /// caret so that successive taps insert one after another.
    /// </summary>
    private void ApplyDrawLabelEdit(Func<string, (string Text, int Caret)> edit)
    {
        TextBox? target = _drawLabelSymbolsTarget;
        if (target is null)
            return;

        if (target.IsKeyboardFocusWithin)
        {
            string current = target.Text ?? string.Empty;
            _drawLabelSymbolsSelStart = Math.Clamp(Math.Min(target.SelectionStart, target.SelectionEnd), 0, current.Length);
            _drawLabelSymbolsSelEnd = Math.Clamp(Math.Max(target.SelectionStart, target.SelectionEnd), 0, current.Length);
            if (_drawLabelSymbolsSelStart == _drawLabelSymbolsSelEnd)
                _drawLabelSymbolsSelStart = _drawLabelSymbolsSelEnd = Math.Clamp(target.CaretIndex, 0, current.Length);
        }

        (string text, int caret) = edit(target.Text ?? string.Empty);
        // Text is assigned before the selection so the caret index is set against the new, edited
        // text.
        target.Text = text;
        _drawLabelSymbolsSelStart = _drawLabelSymbolsSelEnd = Math.Clamp(caret, 0, text.Length);
        target.SelectionStart = target.SelectionEnd = target.CaretIndex = _drawLabelSymbolsSelEnd;
    }
}
