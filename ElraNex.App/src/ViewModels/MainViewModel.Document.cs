/*
 * Drives three things: the endpoint preview and snapping for the line and vector draw tools, the
 * GeoGebra open and import commands, and keeping the observable Lines collection matched to the
 * editor's document. Sheet updates are applied by kind: caret-only, same line, or a single
 * inserted or removed line. Whenever the quick path cannot reconcile the two sequences,
 * RefreshFull rebuilds everything. RefreshFull also snapshots the tracked document, line count,
 * active index and formula flag, and RefreshCaretUi later reads that snapshot. Toolbar flags are
 * pulled from the editor: inline styles from the selection or the pending style, block styles from
 * the active line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.Core.Editing;
using ElraNex.Core.Export;
using ElraNex.Core.Model;
using ElraNex.Core.Plotting;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    /// <summary>Anteprima in coda mentre il mouse si muove (polilinea / vettore).</summary>
    // Snap stile GeoGebra: resistenza attorno punti/linee finché non serve disegnare liberamente.
    public void UpdateDrawEndpointPreview(double x, double y, double hitTolerancePlot, bool insidePlot)
    {
        // The preview exists only while the pointer is inside the plot and a line or vector
        // endpoint is awaited; in any other state it is cleared.
        if (!insidePlot || !IsAwaitingLineOrVectorEndpoint())
        {
            ClearDrawEndpointPreview();
            return;
        }

        // Only a positive tolerance replaces the stored one, so callers passing zero keep the last
        // value that ResolveDrawPlacement uses.
        if (hitTolerancePlot > 0d)
            _drawPointerHitTolerance = hitTolerancePlot;

        DrawPlacement placement = ResolveDrawPlacement(x, y);
        // When the resolved point equals the current preview within 1e-9, the property is left
        // alone, so mouse moves that land on the same snapped point do not reassign it.
        if (DrawEndpointPreview is { } prev &&
            PointsEqual(prev.X, prev.Y, placement.X, placement.Y))
            return;

        DrawEndpointPreview = new GeometryEndpointPreview(placement.X, placement.Y);
    }

    /// <summary>
    /// Assigns only when a preview exists, so repeated calls while idle leave the property
    /// untouched.
    /// </summary>
    private void ClearDrawEndpointPreview()
    {
        if (DrawEndpointPreview is not null)
            DrawEndpointPreview = null;
    }

    private DrawPlacement ResolveDrawPlacement(double x, double y)
    {
        // The tolerance has a floor of 0.75 plot units; a stored 0.3 becomes 0.75.
        double tol = Math.Max(_drawPointerHitTolerance, 0.75);
        // First priority: while a start point is pending with the line or infinite-line tool, snap
        // to an existing line endpoint, unless that endpoint is the pending start itself, which
        // would give a zero-length segment.
        if (_drawPending is not null && (IsDrawLineTool || IsDrawInfiniteLineTool) &&
            TryGetLineEndpoint(x, y, tol, out double snapX, out double snapY) &&
            !PointsEqual(snapX, snapY, _drawPending.Value.X, _drawPending.Value.Y))
        {
            // The third argument marks the placement as snapped rather than free.
            return new DrawPlacement(snapX, snapY, true);
        }

        // Chiusura poligono / poligonale sul vertice ORIGINARIO (primo click): niente grid né
        // quantizzazione, così non nasce un punto grigio a soli ~3 px dall'estremità precedente.
        if (ShouldCompleteLineOnExistingEndpoint(x, y, tol))
        {
            // A negative index means no joinable point lies within tolerance, and the code falls
            // through to free placement.
            int join = FindJoinableDrawPointNear(x, y, Math.Max(tol, 0.75));
            if (join >= 0)
            {
                GeometryPoint target = _drawPoints[join];
                return new DrawPlacement(target.X, target.Y, true);
            }
        }

        // Fallback for free placement: coordinates go through ResolveDrawClickCoordinates, and the
        // placement is flagged as not snapped.
        ResolveDrawClickCoordinates(x, y, out double resolvedX, out double resolvedY);
        return new DrawPlacement(resolvedX, resolvedY, false);
    }

    /// <summary>
    /// Deduplicates by position: it reuses the first point at the same coordinates unless that
    /// point is weighted or a curve control. If the reused point has no curve attachment, the given
    /// id is attached by replacing the list entry with a modified copy; an existing attachment is
    /// never overwritten. Without a match, a new point is added through AddRealDrawPoint.
    /// </summary>
    private GeometryPoint AddOrGetPoint(double x, double y, Guid? attachedCurveId = null)
    {
        for (int i = 0; i < _drawPoints.Count; i++)
        {
            GeometryPoint p = _drawPoints[i];
            if (PointsEqual(p.X, p.Y, x, y) && p.Role != GeometryPointRole.Weighted &&
                !p.IsCurveControl)
            {
                if (attachedCurveId is not null && p.AttachedCurveId is null)
                {
                    _drawPoints[i] = p with { AttachedCurveId = attachedCurveId };
                    return _drawPoints[i];
                }
                return p;
            }
        }

        GeometryPoint created = new(x, y, AttachedCurveId: attachedCurveId);
        AddRealDrawPoint(created);
        return created;
    }

    /// <summary>
    /// Uses an absolute tolerance of 1e-9 on each axis: (1, 2) and (1 + 5e-10, 2) count as equal.
    /// </summary>
    private static bool PointsEqual(double x1, double y1, double x2, double y2) =>
        Math.Abs(x1 - x2) < 1e-9 && Math.Abs(y1 - y2) < 1e-9;

    /// <summary>
    /// Rounds to the nearest half unit: 1.3 gives 2.6, then 3, then 1.5. Math.Round rounds halves
    /// to even, so 1.25 gives 2.5, then 2, then 1.0.
    /// </summary>
    private static double SnapCoord(double value) => Math.Round(value * 2.0) / 2.0;

    /// <summary>
    /// Formats with at most two decimals and no trailing zeros, in invariant culture: 2.0 gives "2"
    /// and 1.234 gives "1.23".
    /// </summary>
    private static string FormatCoord(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    [RelayCommand]
    private void OpenGeoGebra()
    {
        // Premium gate: a locked feature returns before any status is touched.
        if (DenyPremiumIfLocked())
            return;

        StatusText = Localizer.T("Msg.Apertura_GeoGebra");
        GraphStatus = Localizer.T("Msg.Apertura_GeoGebra");

        // Both status fields show the opening message first, then either the browser hint or the
        // error together with the URL for opening it by hand.
        if (GeoGebraBridge.TryOpenGeometry(Localizer.Language, out string? error))
        {
            StatusText = Localizer.T("Msg.GeoGebra_aperto_nel_browser");
            GraphStatus = Localizer.T("Status.GeoGebraBrowserHint");
        }
        else
        {
            // A null error falls back to the generic localized failure text.
            StatusText = error ?? Localizer.T("Status.GeoGebraOpenFailed");
            GraphStatus = Localizer.Tf("Graph.BrowserManualOpen", GeoGebraBridge.GeometryUrl(Localizer.Language));
        }
    }

    [RelayCommand]
    private async Task ImportFromGeoGebraAsync()
    {
        if (DenyPremiumIfLocked())
            return;

        // Without a storage provider no picker can be shown, so only a message is set.
        if (StorageProvider is null)
        {
            StatusText = Localizer.T("Msg.Importa_grafico_dialogo_file_non_disponibile");
            return;
        }

        try
        {
            IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Localizer.T("Msg.Importa_da_GeoGebra_PNG_o_ggb"),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(Localizer.T("File.GeoGebraOrImage"))
                    {
                        // The first filter combines images and .ggb files; the two that follow
                        // narrow the choice to PNG or GeoGebra files only.
                        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.ggb", "*.webp"],
                        MimeTypes = ["image/png", "image/jpeg", "image/webp", "application/vnd.geogebra.file", "application/zip"],
                    },
                    new FilePickerFileType("PNG") { Patterns = ["*.png"], MimeTypes = ["image/png"] },
                    new FilePickerFileType(Localizer.T("File.GeoGebraGgb"))
                    {
                        Patterns = ["*.ggb"],
                        MimeTypes = ["application/vnd.geogebra.file", "application/zip"],
                    },
                ],
            });
            // An empty result means the user dismissed the picker, which is reported as cancelled.
            if (files.Count == 0)
            {
                StatusText = Localizer.T("Msg.Importa_grafico_annullato");
                return;
            }

            // The whole file is copied into memory because ImportBytes takes a byte array plus the
            // file name.
            await using Stream stream = await files[0].OpenReadAsync();
            await using MemoryStream ms = new();
            await stream.CopyToAsync(ms);
            byte[] bytes = ms.ToArray();
            string fileName = files[0].Name;
            EmbeddedGraph graph = GeoGebraBridge.ImportBytes(bytes, fileName);
            // The graph goes in after the active line; then autosave is requested and the side
            // panels close so focus returns to the sheet.
            _editor.InsertGraphAfterActive(graph);
            GraphStatus = Localizer.Tf("Graph.ImportedIntoSheet", graph.Caption);
            StatusText = Localizer.T("Msg.Grafico_GeoGebra_inserito_nel_documento");
            RequestAutoSaveAfterExternalInsert();
            CloseSidePlotAfterInsert();
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, is mapped to a user-facing message, with a
            // separate key for the cancelled case.
            StatusText = UserFacingErrors.Failed("Status.ImportGraphFailed", ex, "Status.OpenCancelled");
        }
    }

    private void CloseSidePlotAfterInsert()
    {
        // Closes all three side panels, drops graph focus and resets the toolbar to the formula
        // mode before focusing the editor again.
        IsGraphPanelOpen = false;
        IsDrawPanelOpen = false;
        IsSignChartPanelOpen = false;
        IsGraphUiFocused = false;
        ToolbarMode = EditorToolbarMode.FormulaBase;
        RequestEditorFocus();
    }

    private void ApplySheetUpdate(SheetUpdateKind kind, int previousIndex, int currentIndex, int previousCount, int currentCount)
    {
        // The kind and the previous index are stored for the view to read before the matching
        // revision counter is bumped.
        LastSheetUpdateKind = kind;
        PreviousActiveLineIndex = previousIndex;

        // Only growth of the sheet asks the view to scroll the active line into view.
        if (currentCount > previousCount)
            PendingScrollActiveLineIntoView = true;

        switch (kind)
        {
            // A caret-only update leaves Lines and the LaTeX preview untouched.
            case SheetUpdateKind.CaretOnly:
                SyncStatusAndToolbar();
                NotifyLineCommands();
                ActiveLineRevision++;
                break;

            case SheetUpdateKind.SameLineIdentity:
                // If the document now holds a different line object at the active index, the
                // bounds-checked slot is swapped so the view sees the new instance; the LaTeX is
                // then regenerated because content changed.
                if (currentIndex >= 0 && currentIndex < Lines.Count &&
                    currentIndex < _editor.Document.Lines.Count &&
                    !ReferenceEquals(Lines[currentIndex], _editor.Document.Lines[currentIndex]))
                {
                    Lines[currentIndex] = _editor.Document.Lines[currentIndex];
                }

                SyncStatusAndToolbar();
                LatexPreview = LatexExporter.ToLatex(_editor.Document);
                ActiveLineRevision++;
                break;

            case SheetUpdateKind.StructureChanged:
                // On failure, RefreshFull overwrites LastSheetUpdateKind with FullRefresh, so the
                // view never sees a half-applied structure change.
                if (!TryApplyStructureToLines(previousIndex, currentIndex, previousCount, currentCount))
                {
                    RefreshFull();
                    break;
                }

                SyncStatusAndToolbar();
                LatexPreview = LatexExporter.ToLatex(_editor.Document);
                NotifyLineCommands();
                StructureRevision++;
                break;

            default:
                RefreshFull();
                break;
        }
    }

    private bool TryApplyStructureToLines(int previousIndex, int currentIndex, int previousCount, int currentCount)
    {
        StructureWasInsert = currentCount > previousCount;
        StructureLineIndex = StructureWasInsert ? currentIndex : previousIndex;

        if (StructureWasInsert)
        {
            // An insert index may equal Lines.Count, which appends, but it must exist in the
            // document.
            if (StructureLineIndex < 0 || StructureLineIndex > Lines.Count ||
                StructureLineIndex >= _editor.Document.Lines.Count)
            {
                return false;
            }

            Lines.Insert(StructureLineIndex, _editor.Document.Lines[StructureLineIndex]);
            return SheetUpdateClassifier.SameLineIdentitySequence(Lines, _editor.Document.Lines);
        }

        // A removal index must point at an existing entry in Lines.
        if (StructureLineIndex < 0 || StructureLineIndex >= Lines.Count)
            return false;

        Lines.RemoveAt(StructureLineIndex);
        return SheetUpdateClassifier.SameLineIdentitySequence(Lines, _editor.Document.Lines);
    }

    private void Refresh()
    {
        // Always does a full rebuild.
        RefreshFull();
    }

    private void MirrorDocumentLines()
    {
        // Skips the rebuild when the counts match and every entry is the same object. Unlike
        // RefreshFull, it updates no tracked state, revision or status.
        if (Lines.Count == _editor.Document.Lines.Count)
        {
            bool identical = true;
            for (int i = 0; i < Lines.Count; i++)
            {
                if (!ReferenceEquals(Lines[i], _editor.Document.Lines[i]))
                {
                    identical = false;
                    break;
                }
            }

            if (identical)
                return;
        }

        Lines.Clear();
        foreach (DocumentLine line in _editor.Document.Lines)
            Lines.Add(line);
    }

    private void RefreshFull()
    {
        // Unconditional rebuild: Lines is cleared and refilled in document order.
        LastSheetUpdateKind = SheetUpdateKind.FullRefresh;
        Lines.Clear();
        foreach (DocumentLine line in _editor.Document.Lines)
            Lines.Add(line);

        // Snapshot of the document state, read later by other members, for example
        // _trackedActiveLineIndex in RefreshCaretUi.
        _trackedDocument = _editor.Document;
        _trackedLineCount = _editor.Document.Lines.Count;
        _trackedActiveLineIndex = _editor.Document.ActiveLineIndex;
        _trackedActiveWasFormula = _editor.Document.ActiveLine.IsFormula;

        SyncStatusAndToolbar();
        LatexPreview = LatexExporter.ToLatex(_editor.Document);
        NotifyLineCommands();
        OnPropertyChanged(nameof(SheetDocumentTitle));
        OnPropertyChanged(nameof(ShowSheetDocumentTitle));
        // Revision is bumped last, after Lines, the status, LaTeX and title notifications are all
        // up to date.
        Revision++;
    }

    private void SyncStatusAndToolbar()
    {
        // A separator takes precedence over text editing; any other line is reported as text or
        // formula according to the editor's mode.
        string lineKind = _editor.Document.ActiveLine.IsSeparator
            ? Localizer.T("Status.KindSeparator")
            : _editor.IsEditingText
                ? Localizer.T("Status.KindText")
                : Localizer.T("Status.KindFormula");
        // The displayed line number is 1-based: index 0 in a five-line sheet reads as 1 of 5.
        StatusText = BuildStatusWithSaveHint(
            Localizer.Tf("Status.LineInfo", _editor.Document.ActiveLineIndex + 1, _editor.Document.Lines.Count, lineKind));
        SyncTextToolbarFromEditor();
    }

    private void NotifyLineCommands()
    {
        MoveActiveLineUpCommand.NotifyCanExecuteChanged();
        MoveActiveLineDownCommand.NotifyCanExecuteChanged();
    }

    private void RefreshCaretUi()
    {
        SyncTextToolbarFromEditor();
        // With a text caret only CaretRevision moves; otherwise the caret move is reported as a
        // same-line update from the tracked index.
        if (_editor.UsesTextCaret)
        {
            CaretRevision++;
            return;
        }

        LastSheetUpdateKind = SheetUpdateKind.SameLineIdentity;
        PreviousActiveLineIndex = _trackedActiveLineIndex;
        ActiveLineRevision++;
    }

    private void SyncTextToolbarFromEditor()
    {
        IsTextLineActive = _editor.IsEditingText;
        UpdateToolbarMode();
        if (_editor.IsEditingText)
        {
            FormattedText text = _editor.Document.ActiveLine.Text;
            // With a selection, a flag is on only when the whole range has that style; a selection
            // from 3 to 7 checks 4 characters.
            if (text is not null && _editor.HasTextSelection)
            {
                int start = _editor.TextSelectionStart;
                int length = _editor.TextSelectionEnd - start;
                IsBoldActive = text.RangeAllMatch(start, length, s => s.Bold);
                IsItalicActive = text.RangeAllMatch(start, length, s => s.Italic);
                IsUnderlineActive = text.RangeAllMatch(start, length, s => s.Underline);
            }
            else
            {
                // With no selection, the buttons show the style that the next typed text will get.
                IsBoldActive = _editor.PendingTextStyle.Bold;
                IsItalicActive = _editor.PendingTextStyle.Italic;
                IsUnderlineActive = _editor.PendingTextStyle.Underline;
            }
        }
        else
        {
            IsBoldActive = _editor.PendingTextStyle.Bold;
            IsItalicActive = _editor.PendingTextStyle.Italic;
            IsUnderlineActive = _editor.PendingTextStyle.Underline;
        }

        // Lo stile del FUTURO blocco (PendingTextBlockStyle) resta INVARIATO qui: serve per il
        // caso "riga vuota, formatto, poi scrivo". sincronizzarlo col paragrafo corrente
        // azzererebbe ogni pulsante appena si mette il cursore in una riga senza stile di blocco.
        if (_editor.IsEditingText)
        {
            FormattedText? text = _editor.Document.ActiveLine.Text;
            if (text is not null)
            {
                // Title size and centre alignment are paragraph-level properties, read from the
                // active line itself.
                IsTitleSize = text.FontSize == TextFontSizeKind.Title;
                IsCenterAlign = text.Alignment == TextAlign.Center;
                // Allinea lo spinbox dimensione e la fonte al testo selezionato.
                if (Math.Abs(SelectedTextFontSize - text.FontSizePx) > 0.01)
                    SelectedTextFontSize = text.FontSizePx;
                // The comparison is ordinal, so the font picker is reassigned only when the family
                // string actually differs.
                if (!string.Equals(SelectedTextFontFamily, text.FontFamily, StringComparison.Ordinal))
                    SelectedTextFontFamily = text.FontFamily;
            }
            else
            {
                // With no formatted text on the line, both block flags are reset.
                IsTitleSize = false;
                IsCenterAlign = false;
            }
        }
        else
        {
            IsTitleSize = false;
            IsCenterAlign = false;
        }
    }
}
