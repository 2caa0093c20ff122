/*
 * Routes the main view model's toolbar, keyboard and menu actions to the formula editor in _editor
 * and keeps the view state that follows from them: line selection, toolbar mode, open side panels,
 * status text and the scroll request. Most insert commands make one editor call and then record a
 * favourites key through TrackBarSymbolIfNeeded, and a few first pass the DenyPremiumIfLocked
 * gate. Line commands close OCR and side panels, call the editor, and then reselect the line and
 * reset the toolbar so that typing reaches the new line. Export commands build a suggested file
 * name and write Word or PDF through a save picker or, in the browser, a direct download. Undo,
 * redo and Esc choose between the drawing stack and the editor stack depending on whether drawing
 * is active and no formula line is selected.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElraNex.App.Controls;
using ElraNex.App.Localization;
using ElraNex.Core.Editing;
using ElraNex.Core.Export;
using ElraNex.Core.Model;
using ElraNex.Core.Persistence;
using ElraNex.App.Services;
using CommunityToolkit.Mvvm.Input;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    // ─── Document commands: toolbar formula e tastiera matematica ─────────

    [RelayCommand]
    private void InsertCancel()
    {
        _editor.InsertCancel();
        // The favourites key is recorded whatever the editor did. InsertOrbital, by contrast,
        // tracks only when the editor reports success.
        TrackBarSymbolIfNeeded("x̸");
    }

    [RelayCommand]
    private void InsertOrbital(string? kind)
    {
        // A null or blank kind is dropped before the premium gate, so DenyPremiumIfLocked is
        // consulted only for a real orbital kind.
        if (string.IsNullOrWhiteSpace(kind))
        {
            return;
        }
        // When DenyPremiumIfLocked returns true, the command ends before anything reaches the
        // editor.
        if (DenyPremiumIfLocked())
        {
            return;
        }

        // The editor's bool decides whether to track. The key comes from OrbitalFavoriteKey rather
        // than from kind itself, so differently cased kinds share one favourites entry.
        if (_editor.InsertOrbital(kind))
        {
            // Il tracking favoriti è parte del comando principale, così vale anche da tap/click.
            TrackBarSymbolIfNeeded(OrbitalFavoriteKey(kind));
        }
    }

    [RelayCommand]
    private void InsertChemistrySymbol(string? symbol)
    {
        // The empty check comes first through short-circuiting, so an empty symbol never reaches
        // the premium gate.
        if (string.IsNullOrEmpty(symbol) || DenyPremiumIfLocked())
        {
            return;
        }

        // The command reuses InsertSymbol, so favourites tracking happens there. InsertSymbol also
        // runs its own premium check for symbols that ChemistryPremium marks as exclusive.
        InsertSymbol(symbol);
    }

    /// <summary>
    /// Chiave dei preferiti per il tipo di orbitale inserito.
    /// </summary>
    private static string OrbitalFavoriteKey(string kind)
    {
        // All comparisons ignore case, so "Empty" and "EMPTY" both give "orb□". Any kind not
        // matched here, including an unknown one, falls through to the single-arrow key "orb↑".
        if (string.Equals(kind, "pair", StringComparison.OrdinalIgnoreCase))
        {
            return "orb↑↓";
        }
        if (string.Equals(kind, "empty", StringComparison.OrdinalIgnoreCase))
        {
            return "orb□";
        }
        if (string.Equals(kind, "label", StringComparison.OrdinalIgnoreCase))
        {
            return "orb1s";
        }
        return "orb↑";
    }

    [RelayCommand]
    private void InsertPower()
    {
        // Power, subscript, parentheses and brackets go straight to the editor without
        // TrackBarSymbolIfNeeded, so these commands never add favourites.
        _editor.InsertPower();
    }

    [RelayCommand]
    private void InsertSubscript()
    {
        _editor.InsertSubscript();
    }

    [RelayCommand]
    private void InsertParens()
    {
        // InsertFence receives the opening and closing characters, so parentheses and brackets
        // share one editor path.
        _editor.InsertFence('(', ')');
    }

    [RelayCommand]
    private void InsertBrackets()
    {
        _editor.InsertFence('[', ']');
    }

    /// <summary>
    /// Graffa: inserisce un sistema di equazioni con 2 righe.
    /// </summary>
    [RelayCommand]
    private void InsertBraces()
    {
        // Unlike parentheses and brackets, the braces button inserts a two-line equation system,
        // not a fence.
        _editor.InsertSystem(2);
    }

    /// <summary>
    /// Sistema di equazioni con graffa esterna;
    /// size = numero di righe (default 2).
    /// </summary>
    [RelayCommand]
    private void InsertSystem(string? size)
    {
        // The fallback is two lines. The parameter is trimmed and must parse to a positive int: "
        // 4 " gives 4, while "0", "-1" or "abc" keep 2. No upper bound is applied here.
        var lines = 2;
        if (!string.IsNullOrWhiteSpace(size)
            && int.TryParse(size.Trim(), out var parsed)
            && parsed > 0)
        {
            lines = parsed;
        }

        _editor.InsertSystem(lines);
    }

    [RelayCommand]
    private void InsertMultiply()
    {
        // The editor is called directly instead of through InsertSymbol, so the "·" symbol is
        // neither checked against the premium gate nor tracked as a favourite.
        _editor.InsertSymbol("·");
    }

    [RelayCommand]
    private void InsertSymbol(string? symbol)
    {
        if (string.IsNullOrEmpty(symbol))
        {
            return;
        }

        // Only symbols that ChemistryPremium reports as exclusive consult the premium gate. All
        // other symbols go straight to the editor.
        if (ChemistryPremium.IsExclusiveSymbol(symbol) && DenyPremiumIfLocked())
        {
            return;
        }

        _editor.InsertSymbol(symbol);
        // Tracking happens after the insert and uses the symbol text itself as the favourites key.
        TrackBarSymbolIfNeeded(symbol);
    }

    [RelayCommand]
    private void InsertFunction(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        // The same unmodified name is both inserted and used as the favourites key.
        _editor.InsertFunction(name);
        TrackBarSymbolIfNeeded(name);
    }

    [RelayCommand]
    private void InsertLogBase()
    {
        _editor.InsertLogBase();
        // Structural inserts record a fixed display key such as "logₙ" instead of what the editor
        // actually produced.
        TrackBarSymbolIfNeeded("logₙ");
    }

    [RelayCommand]
    private void InsertFSubscript(string? index)
    {
        if (string.IsNullOrWhiteSpace(index))
        {
            return;
        }

        // The editor receives the trimmed index. The favourites key uses subscript digits only for
        // "1" and "2": "1" gives "f₁", while "3" gives "f_3".
        var trimmed = index.Trim();
        _editor.InsertFSubscript(trimmed);
        var symbol = trimmed switch
        {
            "1" => "f₁",
            "2" => "f₂",
            _ => "f_" + trimmed,
        };
        TrackBarSymbolIfNeeded(symbol);
    }

    [RelayCommand]
    private void InsertExp()
    {
        _editor.InsertExp();
        TrackBarSymbolIfNeeded("eˣ");
    }

    [RelayCommand]
    private void InsertAbs()
    {
        _editor.InsertAbs();
        TrackBarSymbolIfNeeded("| |");
    }

    [RelayCommand]
    private void InsertSum()
    {
        _editor.InsertSum();
        TrackBarSymbolIfNeeded("Σ…");
    }

    [RelayCommand]
    private void InsertProduct()
    {
        _editor.InsertProduct();
        TrackBarSymbolIfNeeded("Π…");
    }

    [RelayCommand]
    private void InsertIntegral()
    {
        _editor.InsertIntegral();
        TrackBarSymbolIfNeeded("∫…");
    }

    [RelayCommand]
    private void InsertLimit()
    {
        _editor.InsertLimit();
        TrackBarSymbolIfNeeded("lim");
    }

    [RelayCommand]
    private void InsertDerivative()
    {
        _editor.InsertDerivative();
        TrackBarSymbolIfNeeded("d/dx");
    }

    [RelayCommand]
    private void InsertMatrix(string? size)
    {
        if (string.IsNullOrWhiteSpace(size))
        {
            // A null or blank size gives a 2×2 matrix in round parentheses.
            _editor.InsertMatrix(2, 2, '(', ')');
            return;
        }

        var value = size.Trim();
        // Prefisso c: sistema con n righe (es. "c3").
        if (value.StartsWith('c') || value.StartsWith('C'))
        {
            // A "c" or "C" prefix followed by a positive count inserts a system, so "c3" gives
            // three lines. "c0" or "cx" fall through to matrix parsing. "cx" splits into "c" and
            // an empty part, which fails to parse and ends in the 2×2 fallback.
            if (int.TryParse(value[1..], out var lines) && lines > 0)
            {
                _editor.InsertSystem(lines);
                return;
            }
        }

        var open = '(';
        var close = ')';
        // A "b" or "B" prefix switches to square brackets and strips the letter, so "b2x3" is
        // parsed as "2x3".
        if (value.StartsWith('b') || value.StartsWith('B'))
        {
            open = '[';
            close = ']';
            value = value[1..];
        }

        // "x", "X" and "×" all separate rows from columns, so "3×4" gives 3 rows and 4 columns.
        // "2x3x4" yields three parts and is rejected.
        var parts = value.Split(['x', 'X', '×']);
        if (parts is { Length: 2 } &&
            int.TryParse(parts[0], out var rows) &&
            int.TryParse(parts[1], out var columns) &&
            rows > 0 &&
            columns > 0)
        {
            _editor.InsertMatrix(rows, columns, open, close);
            return;
        }

        // Any unparsable size, including a bracketed one such as "b2", ends here with a 2×2 matrix
        // in round parentheses. The bracket choice is not carried into this fallback.
        _editor.InsertMatrix(2, 2, '(', ')');
    }

    /// <summary>
    /// Senza selezione → nuova riga in fondo; con riga selezionata → nuova riga sotto;
    /// con il cursore dentro un sistema → nuova equazione nel sistema.
    /// </summary>
    [RelayCommand]
    private void NewLine()
    {
        // The system case requires a selected line. Without a selection, the caret position inside
        // a system is ignored and a sheet line is appended at the end.
        if (HasLineSelection && _editor.IsCaretInsideEquationSystem)
        {
            AddEquationToSystem();
            return;
        }

        // The selection state is read before PrepareSheetLineInsert runs. It decides between
        // inserting below the active line and appending at the end of the document.
        var selectedBeforeAdd = HasLineSelection;
        PrepareSheetLineInsert();
        if (selectedBeforeAdd)
        {
            _editor.NewLine();
        }
        else
        {
            _editor.NewLineAtEnd();
        }

        // After either insert, the new line is marked selected and the toolbar returns to basic
        // formula mode, so the next keystrokes edit that line.
        HasLineSelection = true;
        ToolbarMode = EditorToolbarMode.FormulaBase;
        StatusText = Localizer.T("Msg.Nuova_riga_di_inserimento");
    }

    /// <summary>
    /// Nuova colonna nella riga selezionata; non disponibile dentro un sistema di equazioni.
    /// </summary>
    [RelayCommand]
    private void NewColumn()
    {
        // The guards run in this order: a selected line, a caret outside any system, and room for
        // another cell. Each failure sets its own status message and changes nothing else.
        if (!HasLineSelection)
        {
            StatusText = Localizer.T("Msg.Seleziona_una_riga_per_la_colonna");
            return;
        }

        if (_editor.IsCaretInsideEquationSystem)
        {
            StatusText = Localizer.T("Msg.Colonna_non_disponibile_nel_sistema");
            return;
        }

        // With no argument, ShowColumnLimitIfReached checks the active line and reports the limit
        // itself.
        if (ShowColumnLimitIfReached())
        {
            return;
        }

        PrepareSheetLineInsert();
        // If the editor refuses the column, the panels have already been closed by
        // PrepareSheetLineInsert, but selection, toolbar and status are left as they were.
        if (!_editor.NewColumn())
        {
            return;
        }
        HasLineSelection = true;
        ToolbarMode = EditorToolbarMode.FormulaBase;
        StatusText = Localizer.T("Msg.Nuova_colonna_di_inserimento");
    }

    /// <summary>
    /// Aggiunge una riga/equazione a un sistema esistente dal bottone "riga".
    /// </summary>
    private void AddEquationToSystem()
    {
        // Both NewLine and HandleEnterKey reach this path. When the editor cannot add an equation,
        // nothing after the panel cleanup changes.
        PrepareSheetLineInsert();
        if (!_editor.TryInsertEquationInSystem())
        {
            return;
        }
        HasLineSelection = true;
        ToolbarMode = EditorToolbarMode.FormulaBase;
        StatusText = Localizer.T("Msg.Equazione_aggiunta_al_sistema");
    }

    /// <summary>
    /// Prima di inserire una riga chiude OCR e i pannelli grafico/disegno/segni.
    /// </summary>
    private void PrepareSheetLineInsert()
    {
        // Any OCR wait is cancelled and the OCR pin is released. Then the graph, drawing and
        // sign-chart panels are closed and graph focus is cleared, so none of those toolbar modes
        // stays active over the new line.
        CancelOcrEnsure();
        _ocrModePinned = false;
        IsGraphPanelOpen = false;
        IsDrawPanelOpen = false;
        IsSignChartPanelOpen = false;
        IsGraphUiFocused = false;
    }

    public void ClearLineSelection()
    {
        // The dismissed flag is set even when no line was selected. TypeText, SelectLine,
        // FocusTextCaret and InsertSoftNewline clear it again.
        _lineSelectionDismissed = true;
        if (!HasLineSelection)
        {
            return;
        }

        HasLineSelection = false;
    }

    /// <summary>
    /// False quando un'altra superficie in edit (etichette, casella Grafetta, UI grafico) ha il focus.
    /// </summary>
    private bool CanRestoreLineSelectionHighlight =>
        !IsSignChartLabelFocused &&
        !IsDrawPointLabelFocused &&
        !IsGraffettaQuestionFocused &&
        !IsGraphUiFocused;

    /// <summary>
    /// Tocco su un oggetto laterale: toglie la selezione di riga.
    /// </summary>
    private void FocusSideObject()
    {
        // Goes through ClearLineSelection, so the dismissed flag is set as well.
        ClearLineSelection();
    }

    /// <summary>
    /// Inserisce un a capo morbido nella riga corrente e passa alla modalità Testo.
    /// </summary>
    public void InsertSoftNewline()
    {
        // After the break, the dismissed flag is cleared, the line is reselected and the toolbar
        // is forced to Text. RequestEditorFocus then returns keyboard focus to the editor.
        _editor.InsertSoftNewline();
        _lineSelectionDismissed = false;
        HasLineSelection = true;
        if (ToolbarMode != EditorToolbarMode.Text)
        {
            ToolbarMode = EditorToolbarMode.Text;
        }

        RequestEditorFocus();
    }

    public void HandleEnterKey()
    {
        // Enter does nothing without a selected line. The cases below are tried in order, and the
        // first match wins.
        if (!HasLineSelection)
        {
            return;
        }

        // A text line with content gets a soft break instead of a new sheet line. An empty text
        // line falls through and, when it is outside a system, stops at the empty-line check
        // further down.
        if (_editor.Document.ActiveLine.IsText &&
            !FormulaEditor.IsEmptyForOcrInsert(_editor.Document.ActiveLine))
        {
            InsertSoftNewline();
            return;
        }

        if (_editor.Document.ActiveLine.IsSeparator)
        {
            // On a separator line, Enter always creates a new line, even though a separator has no
            // content.
            NewLine();
            return;
        }

        // Inside a system, Enter on an empty equation does nothing. Moving to the equation below,
        // or already sitting on an empty last equation, only reselects the line. Otherwise a new
        // equation is appended to the system.
        if (_editor.IsCaretInsideEquationSystem)
        {
            // Riga vuota → niente; altrimenti equazione sotto o nuova equazione nel sistema.
            if (FormulaEditor.IsEmptyForOcrInsert(_editor.Document.ActiveLine))
            {
                return;
            }

            // TryMoveToEquationBelow runs first and moves the caret when it succeeds. The
            // empty-last-equation test is only reached when that move fails.
            if (_editor.TryMoveToEquationBelow() || _editor.IsCaretOnEmptyLastEquation())
            {
                HasLineSelection = true;
                ToolbarMode = EditorToolbarMode.FormulaBase;
                return;
            }
            AddEquationToSystem();
            return;
        }

        // Riga formula vuota: nessuna nuova riga.
        if (FormulaEditor.IsEmptyForOcrInsert(_editor.Document.ActiveLine))
        {
            return;
        }

        // This is set before NewLine so that the view scrolls the new line into view. The NewLine
        // toolbar command on its own does not set this flag.
        PendingScrollActiveLineIntoView = true;
        NewLine();
    }

    /// <summary>
    /// Copia la riga corrente sulla riga successiva.
    /// </summary>
    [RelayCommand]
    private void DuplicateExpression()
    {
        if (_editor.DuplicateLine())
        {
            StatusText = Localizer.T("Msg.Espressione_copiata_sulla_riga_successiva");
        }
    }

    /// <summary>
    /// Elimina la riga attiva, chiedendo conferma quando la riga non è vuota.
    /// </summary>
    [RelayCommand]
    private async Task DeleteActiveLineAsync()
    {
        // An empty line is deleted without confirmation. A non-empty line needs a Yes answer.
        if (!FormulaEditor.IsEmptyForOcrInsert(_editor.Document.ActiveLine))
        {
            // A window dialog is used when DialogOwner exists. Otherwise an overlay dialog is used
            // when the host supports overlays and ModalHost is set. With neither, the result is
            // false and no dialog is shown. ConfigureAwait(true) resumes on the captured context
            // before StatusText is assigned.
            var confirmed = DialogOwner is not null
                ? await ConfirmDialog.ShowYesNoAsync(DialogOwner, Localizer.T("Dialog.DeleteLine"))
                    .ConfigureAwait(true)
                : AppHost.UsesOverlayDialogs && ModalHost is not null
                    ? await ConfirmDialog.ShowYesNoOverlayAsync(ModalHost, Localizer.T("Dialog.DeleteLine"))
                        .ConfigureAwait(true)
                    : false;
            // The same condition is tested again, so that when no dialog could be shown the user
            // gets an explanatory status instead of a silent cancel.
            if (DialogOwner is null &&
                !(AppHost.UsesOverlayDialogs && ModalHost is not null))
            {
                StatusText = Localizer.T("Msg.Elimina_riga_dialogo_non_disponibile");
                return;
            }

            if (!confirmed)
            {
                return;
            }
        }

        // The editor's bool selects the success or failure status message.
        if (_editor.DeleteActiveLine())
        {
            StatusText = Localizer.T("Msg.Riga_eliminata");
        }
        else
        {
            StatusText = Localizer.T("Msg.Eliminazione_riga_non_riuscita");
        }
    }

    /// <summary>
    /// Whether the command is enabled comes from _editor.CanMoveActiveLineUp. The status changes
    /// only when the move actually succeeds.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveActiveLineUp))]
    private void MoveActiveLineUp()
    {
        if (_editor.MoveActiveLineUp())
        {
            StatusText = Localizer.T("Msg.Riga_spostata_in_alto");
        }
    }

    private bool CanMoveActiveLineUp() => _editor.CanMoveActiveLineUp;

    /// <summary>
    /// Mirrors MoveActiveLineUp, using the editor's downward move and its CanMoveActiveLineDown
    /// flag.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveActiveLineDown))]
    private void MoveActiveLineDown()
    {
        if (_editor.MoveActiveLineDown())
        {
            StatusText = Localizer.T("Msg.Riga_spostata_in_basso");
        }
    }

    private bool CanMoveActiveLineDown() => _editor.CanMoveActiveLineDown;

    /// <summary>Duplica la riga con l'indice dato sulla riga successiva.</summary>
    public void DuplicateLineAt(int lineIndex)
    {
        // Shows the same message as DuplicateExpression, but targets a line chosen by index
        // instead of the active one.
        if (_editor.DuplicateLine(lineIndex))
        {
            StatusText = Localizer.T("Msg.Espressione_copiata_sulla_riga_successiva");
        }
    }

    /// <summary>
    /// Sposta la riga <paramref name="fromIndex"/> prima di <paramref name="insertBefore"/>.
    /// </summary>
    public bool MoveLineAt(int fromIndex, int insertBefore)
    {
        // Returns the editor's result so the caller can react to a refused move. The status
        // message is set only on success.
        if (!_editor.MoveLine(fromIndex, insertBefore))
        {
            return false;
        }

        StatusText = Localizer.T("Msg.Riga_spostata");
        return true;
    }

    [RelayCommand]
    private void NextSlot()
    {
        // When Tab cannot advance, the column-limit message may appear. The line is marked
        // selected either way.
        if (!_editor.TabForward())
        {
            ShowColumnLimitIfReached();
        }

        HasLineSelection = true;
    }

    /// <summary>
    /// Mostra il messaggio di limite colonne quando la riga (attiva o <paramref name="flatIndex"/>)
    /// non può ricevere altre celle.
    /// </summary>
    private bool ShowColumnLimitIfReached(int? flatIndex = null)
    {
        var document = _editor.Document;
        // A null flatIndex means the active line.
        var index = flatIndex ?? document.ActiveLineIndex;
        // An index outside the list or a separator line returns false without a message. With
        // three lines, flatIndex 5 returns false.
        if (index < 0 ||
            index >= document.Lines.Count ||
            document.Lines[index].IsSeparator)
        {
            return false;
        }

        // The message appears only when the document reports that no cell can be inserted after
        // this line. True tells callers that the limit was shown.
        if (document.CanInsertCellAfter(index))
        {
            return false;
        }

        StatusText = Localizer.T("Msg.Massimo_tre_colonne_per_riga");
        return true;
    }

    [RelayCommand]
    private void PreviousSlot()
    {
        // Unlike NextSlot, the line is marked selected only when the backward move succeeds.
        if (_editor.TabBackward())
        {
            HasLineSelection = true;
        }
    }

    private string BuildExportSuggestedFileName(string extension)
    {
        // An unsaved document takes its name from metadata. A saved one reuses its file name, so
        // "Notes.smate" with "docx" gives "Notes.docx". A leading dot on the extension is removed to
        // avoid "Notes..docx".
        var baseName = string.IsNullOrWhiteSpace(_documentPath)
            ? DocumentFileNames.BuildBaseName(_editor.Document.Metadata)
            : System.IO.Path.GetFileNameWithoutExtension(_documentPath);
        return baseName + "." + extension.TrimStart('.');
    }

    [RelayCommand]
    private async Task ExportWordAsync()
    {
        // Checks run in order: premium lock, limited host, then a missing StorageProvider. The
        // last two show the same unavailable-dialog message.
        if (DenyPremiumIfLocked())
        {
            return;
        }

        if (AppHost.IsLimitedHost)
        {
            StatusText = Localizer.T("Msg.Esporta_Word_dialogo_file_non_disponibile");
            return;
        }

        if (StorageProvider is null)
        {
            StatusText = Localizer.T("Msg.Esporta_Word_dialogo_file_non_disponibile");
            return;
        }

        try
        {
            // The save picker offers a single .docx choice and suggests a name built from the
            // document path or its metadata.
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Localizer.T("Msg.Esporta_Word"),
                SuggestedFileName = BuildExportSuggestedFileName("docx"),
                DefaultExtension = "docx",
                FileTypeChoices =
                [
                    new FilePickerFileType(Localizer.T("File.WordDocument"))
                    {
                        Patterns = ["*.docx"],
                        MimeTypes = ["application/vnd.openxmlformats-officedocument.wordprocessingml.document"],
                    },
                ],
            });

            // A null file means the picker closed without a choice, which is reported as a
            // cancelled export.
            if (file is null)
            {
                StatusText = Localizer.T("Msg.Esporta_Word_annullato");
                return;
            }

            // WriteViaMemoryAsync receives a callback that renders the document into the stream,
            // using the renderer's current font size cast to float.
            await WriteViaMemoryAsync(file, ms => WordExporter.Export(_editor.Document, ms,
                (float)FormulaRenderer.CurrentFontSize));
            StatusText = Localizer.Tf("Status.ExportedWord", file.Name);
        }
        catch (Exception ex)
        {
            // Any exception from the picker, the exporter or the write is turned into a status
            // text by UserFacingErrors, with a separate key for cancellation.
            StatusText = UserFacingErrors.Failed("Status.ExportWordFailed", ex, "Status.ExportCancelled");
        }
    }

    /// <summary>
    /// Esporta il documento in PDF; nel browser il file viene scaricato direttamente.
    /// </summary>
    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        if (DenyPremiumIfLocked())
        {
            return;
        }

        // The premium check runs before the browser branch, so browser exports are gated as well.
        // The browser path is chosen before StorageProvider is consulted.
        if (AppHost.IsBrowser)
        {
            await ExportPdfBrowserAsync().ConfigureAwait(true);
            return;
        }

        if (StorageProvider is null)
        {
            StatusText = Localizer.T("Msg.Esporta_PDF_dialogo_file_non_disponibile");
            return;
        }

        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Localizer.T("Msg.Esporta_PDF"),
                SuggestedFileName = BuildExportSuggestedFileName("pdf"),
                DefaultExtension = "pdf",
                FileTypeChoices =
                [
                    new FilePickerFileType(Localizer.T("File.PdfDocument"))
                    {
                        // The picker offers only *.pdf, with the standard application/pdf MIME
                        // type.
                        Patterns = ["*.pdf"],
                        MimeTypes = ["application/pdf"],
                    },
                ],
            });

            if (file is null)
            {
                StatusText = Localizer.T("Msg.Esporta_PDF_annullato");
                return;
            }

            // Writes through the same memory-stream helper and font-size argument as the Word
            // export, using PdfExporter instead.
            await WriteViaMemoryAsync(file, ms => PdfExporter.Export(_editor.Document, ms,
                (float)FormulaRenderer.CurrentFontSize));
            StatusText = Localizer.Tf("Status.ExportedPdf", file.Name);
        }
        catch (Exception ex)
        {
            StatusText = UserFacingErrors.Failed("Status.ExportPdfFailed", ex, "Status.ExportCancelled");
        }
    }

    /// <summary>
    /// Browser: niente <see cref="IStorageProvider.SaveFilePickerAsync"/> — carica i font,
    /// genera il PDF in memoria e lo scarica come file.
    /// </summary>
    private async Task ExportPdfBrowserAsync()
    {
        try
        {
            // EnsureLoadedAsync is read as a delegate. When it is null, the font step is skipped
            // entirely.
            var loadFonts = ElraNex.Core.Export.ExportFonts.EnsureLoadedAsync;
            if (loadFonts is not null)
            {
                StatusText = Localizer.T("Msg.Esporta_PDF");
                try
                {
                    await loadFonts().ConfigureAwait(true);
                }
                catch (Exception fontEx)
                {
                    // A font-loading failure is logged and the export continues with whatever
                    // fonts are available.
                    AppCrashGuard.Log("export-pdf-fonts", fontEx);
                }
            }

            var fileName = BuildExportSuggestedFileName("pdf");
            // TryDownload receives the current browser persistence, the file name, the MIME type
            // and a callback that renders the PDF into a stream. Its bool picks the status
            // message.
            var saved = BrowserFileDownload.TryDownload(BrowserDocumentPersistence.Current, fileName,
                "application/pdf",
                ms => PdfExporter.Export(_editor.Document, ms, (float)FormulaRenderer.CurrentFontSize));
            StatusText = saved
                ? Localizer.Tf("Status.ExportedPdf", fileName)
                : Localizer.T("Msg.Esporta_PDF_dialogo_file_non_disponibile");
        }
        catch (Exception ex)
        {
            StatusText = UserFacingErrors.Failed("Status.ExportPdfFailed", ex, "Status.ExportCancelled");
        }
    }

    /// <summary>
    /// Inserisce testo nella riga attiva; senza cursore di testo prova prima le scorciatoie formula.
    /// </summary>
    public void TypeText(string text)
    {
        // Any typing clears the dismissed flag and restores the line selection, so text always
        // lands in the active line.
        if (_lineSelectionDismissed || !HasLineSelection)
        {
            _lineSelectionDismissed = false;
            HasLineSelection = true;
        }

        // With a text caret, the input is inserted literally. Otherwise FormulaShortcuts gets the
        // first chance, and the text is inserted literally only when no shortcut applies.
        if (_editor.UsesTextCaret || !FormulaShortcuts.TryApply(_editor, text))
        {
            _editor.InsertText(text);
        }
    }

    /// <summary>
    /// Undo/redo: con disegno attivo e nessuna riga formula selezionata vale lo stack del
    /// foglio disegno, non l'editor formule.
    /// </summary>
    private bool PreferDrawUndoRedo =>
        (IsDrawMode || IsDrawPanelOpen) && !HasLineSelection;

    /// <summary>
    /// Esc nel disegno: chiude il raggruppamento o la selezione angolo, altrimenti annulla
    /// l'ultima azione o l'operazione in corso. Torna false quando non c'è nulla da fare.
    /// </summary>
    public bool TryEscapeDraw()
    {
        // Esc is handled here only while drawing is active and no formula line is selected.
        // Otherwise false is returned so that another handler can use the key.
        if (!IsDrawMode && !IsDrawPanelOpen)
        {
            return false;
        }

        if (HasLineSelection)
        {
            return false;
        }

        // Raggruppamento area: torna allo strumento Seleziona.
        if (ShouldDismissDrawGrouping())
        {
            // The area selection is cleared first, then the Select tool is activated.
            ClearDrawAreaSelectionIfAny();
            ActivateDrawTool(DrawTool.Select);
            return true;
        }

        // Angolo selezionato senza operazioni in corso: deseleziona.
        if (HasDrawSelectedAngle && _drawPending is null && _drawPendingStrokePoints.Count == 0
            && _drawPendingPolygonVertices.Count == 0)
        {
            // The angle and label selections are both cleared, the scene is republished, and the
            // prompts switch back to Select.
            ClearDrawAngleSelection();
            ClearDrawLabelSelection();
            PublishDrawScene();
            DrawStatus = Localizer.T("Draw.ToolSelect");
            StatusText = Localizer.T("Msg.Disegna_seleziona");
            return true;
        }

        // Undo is tried before cancelling an unfinished operation. When the draw history can undo,
        // Esc undoes the last action and leaves any pending stroke in place.
        if (CanUndoDraw())
        {
            UndoDraw();
            return true;
        }

        // A pending operation is an open shape, freehand points or polygon vertices. All three are
        // discarded together.
        if (_drawPending is not null || _drawPendingStrokePoints.Count > 0 || _drawPendingPolygonVertices.Count > 0)
        {
            CancelPendingFreehand();
            DiscardOpenEndpoint();
            PublishDrawScene();
            // The status returns to the current tool's prompt. Any tool not listed, including
            // Select, gets the Select prompt.
            switch (DrawTool)
            {
                case DrawTool.Line:
                    DrawStatus = Localizer.T("Draw.ToolLine");
                    StatusText = Localizer.T("Msg.Disegna_linea");
                    break;
                case DrawTool.InfiniteLine:
                    DrawStatus = Localizer.T("Draw.ToolInfiniteLine");
                    StatusText = Localizer.T("Msg.Disegna_retta");
                    break;
                case DrawTool.Vector:
                    DrawStatus = Localizer.T("Draw.ToolVector");
                    StatusText = Localizer.T("Msg.Disegna_vettore");
                    break;
                case DrawTool.Polygon:
                    DrawStatus = Localizer.T("Draw.ToolPolygon");
                    StatusText = Localizer.T("Msg.Disegna_poligono");
                    break;
                case DrawTool.Point:
                    DrawStatus = Localizer.T("Draw.ToolPoint");
                    StatusText = Localizer.T("Msg.Disegna_punto");
                    break;
                default:
                    DrawStatus = Localizer.T("Draw.ToolSelect");
                    StatusText = Localizer.T("Msg.Disegna_seleziona");
                    break;
            }

            return true;
        }

        return false;
    }

    [RelayCommand(CanExecute = nameof(CanUndoEdit))]
    private void UndoEdit()
    {
        try
        {
            // While drawing is preferred, only the drawing stack is used. If it cannot undo, the
            // command returns without touching the editor history.
            if (PreferDrawUndoRedo)
            {
                if (CanUndoDraw())
                {
                    UndoDraw();
                }
                return;
            }

            if (!_editor.CanUndo)
            {
                return;
            }

            _editor.Undo();
            // Re-queries both commands because an editor undo can change whether redo is
            // available, and the reverse.
            NotifyUndoRedoCommands();
            StatusText = Localizer.T("Msg.Annullato");
        }
        catch (Exception ex)
        {
            // Failures are logged under the method name and shown in the status with the exception
            // message instead of propagating.
            AppCrashGuard.Log(nameof(UndoEdit), ex);
            StatusText = Localizer.Tf("Status.UiUpdateFailed", ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(CanRedoEdit))]
    private void RedoEdit()
    {
        try
        {
            // Uses the same drawing-versus-editor choice as UndoEdit, so the two buttons always
            // act on the same stack.
            if (PreferDrawUndoRedo)
            {
                if (CanRedoDraw())
                {
                    RedoDraw();
                }
                return;
            }

            if (!_editor.CanRedo)
            {
                return;
            }

            _editor.Redo();
            NotifyUndoRedoCommands();
            StatusText = Localizer.T("Msg.Ripristinato");
        }
        catch (Exception ex)
        {
            AppCrashGuard.Log(nameof(RedoEdit), ex);
            StatusText = Localizer.Tf("Status.UiUpdateFailed", ex.Message);
        }
    }
    /// <summary>
    /// The enabled state uses the same preference as the command bodies, so a button is enabled
    /// only when its chosen stack can act.
    /// </summary>
    private bool CanUndoEdit() => PreferDrawUndoRedo ? CanUndoDraw() : _editor.CanUndo;
    private bool CanRedoEdit() => PreferDrawUndoRedo ? CanRedoDraw() : _editor.CanRedo;

    private void NotifyUndoRedoCommands()
    {
        UndoEditCommand.NotifyCanExecuteChanged();
        RedoEditCommand.NotifyCanExecuteChanged();
    }

    public void Backspace() => _editor.Backspace();
    public void DeleteForward() => _editor.DeleteForward();
    public void MoveLeft(bool extendSelection = false) => _editor.MoveLeft(extendSelection);
    public void MoveRight(bool extendSelection = false) => _editor.MoveRight(extendSelection);
    public void MoveUp(bool extendSelection = false)
    {
        // The band and line are recorded before the move. Scrolling is requested up front and
        // cancelled when neither changed, for example MoveUp on the first line.
        var bandBefore = _editor.Document.ActiveBandIndex;
        var lineBefore = _editor.Document.ActiveLineIndex;
        // Scroll solo se la riga attiva cambia.
        PendingScrollActiveLineIntoView = true;
        _editor.MoveUp(extendSelection);
        if (_editor.Document.ActiveBandIndex == bandBefore &&
            _editor.Document.ActiveLineIndex == lineBefore)
        {
            PendingScrollActiveLineIntoView = false;
        }
    }
    public void MoveDown(bool extendSelection = false)
    {
        // Same scroll bookkeeping as MoveUp.
        var bandBefore = _editor.Document.ActiveBandIndex;
        var lineBefore = _editor.Document.ActiveLineIndex;
        PendingScrollActiveLineIntoView = true;
        _editor.MoveDown(extendSelection);
        if (_editor.Document.ActiveBandIndex == bandBefore &&
            _editor.Document.ActiveLineIndex == lineBefore)
        {
            PendingScrollActiveLineIntoView = false;
        }
    }

    public void SelectLine(int index, bool caretAtEnd = true)
    {
        _lineSelectionDismissed = false;
        HasLineSelection = true;
        // caretAtEnd selects -1 as the caret position, otherwise 0.
        _editor.FocusLine(index, caretAtEnd ? -1 : 0);
        RequestEditorFocus();
    }

    public void FocusTextCaret(int lineIndex, int caretIndex, bool extendSelection = false)
    {
        _lineSelectionDismissed = false;
        _editor.FocusTextCaret(lineIndex, caretIndex, extendSelection);
        // Focus is requested only for a plain caret placement, not while a selection is being
        // extended.
        if (!extendSelection)
        {
            RequestEditorFocus();
        }
    }

    public void SelectAllText()
    {
        _editor.SelectAllText();
    }

    public void SelectAllFormula()
    {
        _editor.SelectAllFormula();
    }

    public void SetGraphDisplayWidth(int lineIndex, double widthPx)
        => _editor.SetGraphDisplayWidth(lineIndex, widthPx);

    [RelayCommand]
    private void ToggleGraphPanel()
    {
        // Opening the graph panel closes the drawing and sign-chart panels first, so at most one
        // of the three is open after a toggle.
        if (IsDrawPanelOpen)
        {
            IsDrawPanelOpen = false;
        }

        if (IsSignChartPanelOpen)
        {
            IsSignChartPanelOpen = false;
        }

        IsGraphPanelOpen = !IsGraphPanelOpen;
        if (IsGraphPanelOpen)
        {
            GraphStatus = Localizer.T("Graph.GeoGebraHint");
        }
        else
        {
            // Closing the panel also drops graph focus, which would otherwise keep the toolbar out
            // of OCR mode.
            IsGraphUiFocused = false;
        }

        UpdateToolbarMode();
    }

    public void SetGraphUiFocused(bool focused)
    {
        // An unchanged value returns early, so the toolbar mode is not recomputed.
        if (IsGraphUiFocused == focused)
        {
            return;
        }

        IsGraphUiFocused = focused;
        UpdateToolbarMode();
    }

    private void UpdateToolbarMode()
    {
        // Testo o pannelli aperti chiudono la modalità OCR.
        if (IsTextLineActive || IsGraphPanelOpen || IsGraphUiFocused || IsDrawPanelOpen || IsSignChartPanelOpen)
        {
            // The OCR wait is cancelled only when OCR was pinned. The pin is cleared in any case
            // while text or a panel is active.
            if (_ocrModePinned)
            {
                CancelOcrEnsure();
            }
            _ocrModePinned = false;
        }
        // A pinned OCR mode overrides every other toolbar choice.
        if (_ocrModePinned)
        {
            if (ToolbarMode != EditorToolbarMode.Ocr)
            {
                ToolbarMode = EditorToolbarMode.Ocr;
            }
            return;
        }

        // Priority order: text line, then sign chart, then drawing, then the current formula topic
        // is kept, then FormulaBase. The graph panel has no mode of its own, so while it is open
        // the formula topic or FormulaBase applies.
        var next = IsTextLineActive ? EditorToolbarMode.Text
            : IsSignChartPanelOpen ? EditorToolbarMode.SignChart
            : IsDrawPanelOpen ? EditorToolbarMode.Draw
            : EditorToolbarModeHelper.IsFormulaTopic(ToolbarMode) ? ToolbarMode
            : EditorToolbarMode.FormulaBase;
        if (ToolbarMode != next)
        {
            ToolbarMode = next;
        }
    }

    /// <summary>
    /// Each drawing tool button maps to ActivateDrawTool with its DrawTool value.
    /// </summary>
    [RelayCommand]
    private void SelectDrawSelectTool() => ActivateDrawTool(DrawTool.Select);

    [RelayCommand]
    private void SelectDrawPointTool() => ActivateDrawTool(DrawTool.Point);

    [RelayCommand]
    private void SelectDrawLineTool() => ActivateDrawTool(DrawTool.Line);

    [RelayCommand]
    private void SelectDrawInfiniteLineTool() => ActivateDrawTool(DrawTool.InfiniteLine);

    [RelayCommand]
    private void SelectDrawVectorTool() => ActivateDrawTool(DrawTool.Vector);
}
