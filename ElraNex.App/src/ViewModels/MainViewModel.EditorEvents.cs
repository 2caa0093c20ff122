/*
 * Turns formula-editor events (content changes, caret moves, history changes and failed edits)
 * into view-model updates. On a content change, the editor's current document, active line index,
 * line count and formula flag are compared with values tracked from the previous event. The change
 * is classified, the matching sheet update is applied, and the new values become the baseline for
 * the next event. Leaving a formula line starts an autosave, and a failed update is logged,
 * reported and recovered with a full refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.Core.Editing;
using ElraNex.Core.Model;
using ElraNex.App.Services;
using ElraNex.Core.Help;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    private static readonly HashSet<string> ClipboardImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff"
    };

    private static readonly IReadOnlyList<int> EmptyIndexList = Array.Empty<int>();

    internal static string BuildGuideAnswer(VisualGuideTarget guide)
    {
        var label = Localizer.T(guide.LabelKey);
        var descriptionKey = guide.DescriptionKey;
        var description = !string.IsNullOrEmpty(descriptionKey) ? Localizer.T(descriptionKey) : null;

        // If the lookup gives nothing, or gives back the key text itself, the answer uses the
        // label-only format.
        if (string.IsNullOrWhiteSpace(description) || description == guide.DescriptionKey)
            return Localizer.Tf("Graffetta.GuideAnswer", label);

        return Localizer.Tf("Graffetta.GuideAnswerWithDesc", label, description);
    }

    private void ShowStatusMessage(string msg)
    {
        StatusText = msg;
    }

    private void OnEditorChanged(object? sender, EventArgs e)
    {
        var previousActiveIndex = _trackedActiveLineIndex;
        var previousLineCount = _trackedLineCount;
        var previousWasFormula = _trackedActiveWasFormula;
        var activeIndex = _editor.Document.ActiveLineIndex;
        var lineCount = _editor.Document.Lines.Count;
        var activeIsFormula = _editor.Document.ActiveLine.IsFormula;
        var leftFormula = previousWasFormula && (activeIndex != previousActiveIndex || !activeIsFormula);

        try
        {
            if (!_suppressDirty)
                IsDirty = true;

            // The first argument is true when the editor now holds a different document object
            // from the one last tracked.
            var kind = SheetUpdateClassifier.Classify(
                !ReferenceEquals(_trackedDocument, _editor.Document),
                previousActiveIndex,
                previousLineCount,
                activeIndex,
                lineCount,
                Lines,
                _editor.Document.Lines);
            ApplySheetUpdate(kind, previousActiveIndex, activeIndex, previousLineCount, lineCount);

            if (!HasLineSelection && CanRestoreLineSelectionHighlight && !_lineSelectionDismissed)
                HasLineSelection = true;

            // Tracked values change only after the update, so the classifier always compares
            // against the state from the previous event.
            _trackedDocument = _editor.Document;
            _trackedActiveLineIndex = activeIndex;
            _trackedLineCount = lineCount;
            _trackedActiveWasFormula = activeIsFormula;

            // The same flag that keeps IsDirty unchanged also skips the autosave.
            if (leftFormula && !_suppressDirty)
                AppCrashGuard.RunSafe(AutoSaveDocumentAsync, Localizer.T("Crash.AutoSave"));
        }
        catch (Exception ex)
        {
            AppCrashGuard.Log("FormulaEditor.Changed", ex);
            AppCrashGuard.ReportToUser(Localizer.T("Crash.DocumentUpdate"), ex, true);
            // This inner try makes a failing recovery only get logged, so no exception escapes the
            // event handler.
            try
            {
                RefreshFull();
                _trackedDocument = _editor.Document;
                _trackedActiveLineIndex = _editor.Document.ActiveLineIndex;
                _trackedLineCount = _editor.Document.Lines.Count;
                _trackedActiveWasFormula = _editor.Document.ActiveLine.IsFormula;
            }
            catch (Exception refreshEx)
            {
                AppCrashGuard.Log("FormulaEditor.Changed refresh", refreshEx);
            }
        }
    }

    private void OnEditorCaretChanged(object? sender, EventArgs e)
    {
        // Caret events are ignored while a pointer selection inside a formula is in progress.
        if (_editor.IsFormulaPointerSelecting)
            return;

        if (!HasLineSelection && CanRestoreLineSelectionHighlight && !_lineSelectionDismissed)
            HasLineSelection = true;

        RefreshCaretUi();
    }

    private void OnEditorHistoryChanged(object? sender, EventArgs e)
    {
        NotifyUndoRedoCommands();
    }

    private void OnEditorEditFailed(object? sender, string message)
    {
        OnEditFailed(message);
    }

}
