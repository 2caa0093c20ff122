/*
 * Turns pointer input on sheet graph rows into a double-tap gesture and builds the line context
 * menu. A press and release on the same row, with no move beyond the gesture slop, arms that row.
 * A second press on the armed row within the double-tap window posts an edit request. Press, move
 * and release share the press line, origin, moved flag, arm line and arm timestamp, and -1 in a
 * line field means nothing is pending. The context menu is rebuilt from the active line and view
 * model state, and closing it returns focus to the editor.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ElraNex.App.ViewModels;
using ElraNex.Core.Editing;
using ElraNex.Core.Settings;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// A left-button press counts, and so does any touch or pen contact. A press with the right
    /// button down is ignored, so right-clicks never start a tap.
    /// </summary>
    private void OnSheetGraphEditPointerPressed(Border border, int fallbackLineIndex, PointerPressedEventArgs e)
    {
        if (_vm is null)
            return;
        var point = e.GetCurrentPoint(border);
        var leftPress = point.Properties.IsLeftButtonPressed
            || (e.Pointer.Type is PointerType.Touch or PointerType.Pen);
        if (!leftPress || point.Properties.IsRightButtonPressed)
            return;
        // An uneditable row clears both pending states, so a tap on one row and a later tap on
        // another row can never pair into a double tap.
        if (!TryGetEditableSheetGraphLine(border, fallbackLineIndex, out var row))
        {
            _sheetGraphEditArmLine = -1;
            _sheetGraphEditPressLine = -1;
            return;
        }
        // Double tap: if row 3 is armed and row 3 is pressed again within
        // SheetGraphEditDoubleTapMs, the edit is requested. Clearing the press line makes the
        // matching release return early, so it does not re-arm the row.
        if (_sheetGraphEditArmLine == row
            && System.Diagnostics.Stopwatch.GetElapsedTime(_sheetGraphEditArmTimestamp).TotalMilliseconds <= SheetGraphEditDoubleTapMs)
        {
            _sheetGraphEditArmLine = -1;
            _sheetGraphEditPressLine = -1;
            e.Handled = true;
            RequestSheetGraphEdit(row);
            return;
        }
        // Otherwise a new press starts. The origin is taken relative to this view so the move
        // handler compares positions in the same space.
        _sheetGraphEditPressLine = row;
        _sheetGraphEditPressOrigin = e.GetPosition(this);
        _sheetGraphEditPressMoved = false;
    }

    private void OnSheetGraphEditPointerMoved(PointerEventArgs e)
    {
        // Moves only matter while a press is pending.
        if (_sheetGraphEditPressLine < 0)
            return;
        var position = e.GetPosition(this);
        // Each axis is checked on its own against TouchGestureSlop. With a slop of 10, a drift of
        // 12 px on X alone marks a pan. A pan also disarms the row, so dragging between taps
        // cancels the double tap.
        if (Math.Abs(position.X - _sheetGraphEditPressOrigin.X) > TouchGestureSlop
            || Math.Abs(position.Y - _sheetGraphEditPressOrigin.Y) > TouchGestureSlop)
        {
            _sheetGraphEditPressMoved = true;
            _sheetGraphEditArmLine = -1;
        }
    }

    private void OnSheetGraphEditPointerReleased(Border border, int fallbackLineIndex, PointerReleasedEventArgs e)
    {
        // The release is ignored when the press never started, was rejected, or was consumed as a
        // double tap.
        if (_sheetGraphEditPressLine < 0)
            return;
        // The state is read first and the press line is cleared before any check, so every exit
        // path leaves no press pending.
        var pressedLine = _sheetGraphEditPressLine;
        var panned = _sheetGraphEditPressMoved;
        _sheetGraphEditPressLine = -1;
        // The release completes a tap only if there was no pan and it lands on the same editable
        // row as the press.
        if (panned
            || !TryGetEditableSheetGraphLine(border, fallbackLineIndex, out var releasedLine)
            || releasedLine != pressedLine)
        {
            return;
        }
        // On touch pointers, a row that does not show the formula renderer is also selected by a
        // single tap.
        if (AppHost.IsSheetTouchPointer(e.Pointer.Type) && !ElraNex.Core.Editing.LineVisualRules.ShouldShowFormulaRenderer(_vm.Editor.Document.Lines[releasedLine]))
            _vm.SelectLine(releasedLine);
        // Arming stores the row and a Stopwatch timestamp, which the next press reads to measure
        // the double-tap interval.
        _sheetGraphEditArmLine = releasedLine;
        _sheetGraphEditArmTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
    }

    private void RequestSheetGraphEdit(int rowIndex)
    {
        // Posting at background priority runs the edit after the current input event has finished.
        // The null-conditional re-checks the view model when the callback actually runs.
        Dispatcher.UIThread.Post(() => _vm?.EditSheetGraphAtLine(rowIndex), DispatcherPriority.Background);
    }

    /// <summary>
    /// A new menu is built on each call, so item visibility and headers reflect the state at the
    /// moment it opens.
    /// </summary>
    private ContextMenu CreateLineContextMenu()
    {
        var vm = _vm;
        var menu = new ContextMenu();

        var active = vm.Editor.Document.ActiveLine;
        // The strike item appears only for lines that are neither text nor separators. Its header
        // changes when there is a formula selection, but it uses the same command either way.
        if (!active.IsText && !active.IsSeparator)
        {
            var strikeHeader = vm.Editor.HasFormulaSelection
                ? Localization.Localizer.T("Ctx.StrikeSelection")
                : Localization.Localizer.T("Ctx.StrikeTerm");
            menu.Items.Add(new MenuItem
            {
                Header = strikeHeader,
                Command = vm.InsertCancelCommand,
                InputGesture = Services.KeyboardShortcutsRuntime.ToAvaloniaGesture("Formula.Cancel"),
            });
            menu.Items.Add(new Separator());
        }
        // The drawing and sign chart items are each added with their own trailing separator, only
        // when the view model allows that edit.
        if (vm.CanEditActiveDrawing)
        {
            menu.Items.Add(new MenuItem
            {
                Header = Localization.Localizer.T("Ctx.EditDrawing"),
                Command = vm.EditDrawingCommand,
            });
            menu.Items.Add(new Separator());
        }
        if (vm.CanEditActiveSignChart)
        {
            menu.Items.Add(new MenuItem
            {
                Header = Localization.Localizer.T("Ctx.EditSignChart"),
                Command = vm.EditSignChartCommand,
            });
            menu.Items.Add(new Separator());
        }
        // Inside an equation system the same new-line command is labelled as adding an equation
        // instead of a row.
        menu.Items.Add(new MenuItem
        {
            Header = Localization.Localizer.T(
                vm.Editor.IsCaretInsideEquationSystem ? "Ctx.AddEquation" : "Ctx.AddRow"),
            Command = vm.NewLineCommand,
        });
        // The column item is hidden inside an equation system even when the view model would
        // otherwise show it.
        if (vm.ShowNewColumnCommand && !vm.Editor.IsCaretInsideEquationSystem)
        {
            menu.Items.Add(new MenuItem
            {
                Header = Localization.Localizer.T("Ctx.AddColumn"),
                Command = vm.NewColumnCommand,
            });
        }
        menu.Items.Add(new MenuItem
        {
            Header = Localization.Localizer.T("Ctx.InsertSeparator"),
            Command = vm.InsertSeparatorLineCommand,
        });
        menu.Items.Add(new MenuItem
        {
            Header = Localization.Localizer.T("Ctx.Copy"),
            Command = vm.CopyToClipboardCommand,
            InputGesture = Services.KeyboardShortcutsRuntime.ToAvaloniaGesture("Edit.Copy"),
        });
        menu.Items.Add(new MenuItem
        {
            Header = Localization.Localizer.T("Ctx.Cut"),
            Command = vm.CutToClipboardCommand,
            InputGesture = Services.KeyboardShortcutsRuntime.ToAvaloniaGesture("Edit.Cut"),
        });
        menu.Items.Add(new MenuItem
        {
            Header = Localization.Localizer.T("Ctx.Paste"),
            Command = vm.PasteFromClipboardCommand,
            InputGesture = Services.KeyboardShortcutsRuntime.ToAvaloniaGesture("Edit.Paste"),
        });
        menu.Items.Add(new MenuItem
        {
            Header = Localization.Localizer.T("Ui.Txt.Duplica"),
            Command = vm.DuplicateExpressionCommand,
            InputGesture = Services.KeyboardShortcutsRuntime.ToAvaloniaGesture("Edit.Duplicate"),
        });
        menu.Items.Add(new MenuItem
        {
            Header = Localization.Localizer.T("Ui.Txt.Cancella_riga"),
            Command = vm.DeleteActiveLineCommand,
            InputGesture = Services.KeyboardShortcutsRuntime.ToAvaloniaGesture("Edit.DeleteLine"),
        });

        // Saving to the formulary is offered only for non-empty formula lines. Each custom topic
        // becomes a subitem that passes its topic id to the command.
        if (active.IsFormula && !active.Content.IsEmpty)
        {
            var custom = new MenuItem
            {
                Header = Localization.Localizer.T("Ui.Cnt.Aggiungi_al_formulario"),
            };
            foreach (var topic in FormulaTemplateCatalog.CustomTopics)
            {
                custom.Items.Add(new MenuItem
                {
                    Header = Localization.FormulaTemplateUi.TopicTitle(topic),
                    Command = vm.AddCustomFormulaTemplateCommand,
                    CommandParameter = topic.Id,
                });
            }
            menu.Items.Add(custom);
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(CreateInsertTemplateMenu(vm));
        menu.Items.Add(CreateInsertMathMenu(vm));
        // Closing the menu by any means returns focus to the editor.
        menu.Closed += (_, _) => FocusEditor(false);

        return menu;
    }

    /// <summary>
    /// Custom topics are always listed, with user entries filtered by topic id and a disabled
    /// placeholder when none exist. A built-in topic with no entries is left out entirely.
    /// </summary>
    private static MenuItem CreateInsertTemplateMenu(MainViewModel vm)
    {
        var root = new MenuItem { Header = Localization.Localizer.T("Ctx.InsertTemplate") };
        foreach (var topic in FormulaTemplateCatalog.Topics)
        {
            var topicItem = new MenuItem
            {
                Header = Localization.FormulaTemplateUi.TopicTitle(topic),
            };
            if (FormulaTemplateCatalog.IsCustomTopic(topic.Id))
            {
                foreach (var entry in CustomFormulaTemplates.ForTopic(vm.CustomFormulaTemplateEntries, topic.Id))
                {
                    topicItem.Items.Add(new MenuItem
                    {
                        Header = entry.Title,
                        Command = vm.InsertFormulaTemplateCommand,
                        CommandParameter = entry.Id,
                    });
                }
                if (topicItem.Items.Count == 0)
                {
                    topicItem.Items.Add(new MenuItem
                    {
                        Header = Localization.Localizer.T("Ctx.FormularyEmpty"),
                        IsEnabled = false,
                    });
                }
                root.Items.Add(topicItem);
                continue;
            }
            var entries = FormulaTemplateCatalog.ForTopic(topic.Id);
            if (entries.Count == 0)
                continue;
            foreach (var entry in entries)
            {
                // Each built-in entry shows its localized title and its preview, joined by a
                // middle dot. The entry id is passed as the insert command's parameter.
                topicItem.Items.Add(new MenuItem
                {
                    Header = $"{Localization.FormulaTemplateUi.TemplateTitle(entry)}  ·  {entry.Preview}",
                    Command = vm.InsertFormulaTemplateCommand,
                    CommandParameter = entry.Id,
                });
            }
            root.Items.Add(topicItem);
        }
        return root;
    }
}
