/*
 * Handles two actions of the main view model: answering a question typed into the Graffetta panel,
 * and importing settings from a file the user picks. AnswerQuestion first swaps in a fresh
 * cancellation source and cancels the previous one, so an older streamed answer stops writing to
 * the panel. It then either shows a visual guide at once or starts an unawaited manual lookup
 * whose text pieces are posted to the UI thread. The import reads the picked file, deserializes
 * and normalizes it, then imports and applies it in that order. It reports failures through the
 * status text and a blocking dialog.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.App.Services.Ai;
using ElraNex.App.Services.Geometry;
using ElraNex.App.Theme;
using ElraNex.App.Visualization;
using ElraNex.Core.Editing;
using ElraNex.Core.Help;
using ElraNex.Core.Model;
using ElraNex.Core.Plotting;
using ElraNex.Core.Session;
using ElraNex.Core.Settings;
using MatePoint = ElraNex.Core.Editing.FormulaEditor.Point;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
private void AnswerQuestion(string question, IReadOnlyDictionary<string, string> catalog, GraffettaManualIndex manual, string answerLanguage, string notFound)
    {
        // Interlocked.Exchange stores the new source and returns the old one in one step, and the
        // old one is then cancelled. Its queued UI updates then see IsCancellationRequested and
        // drop their text.
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _workspaceGraffettaCts, cts)?.Cancel();
        var first = true;
        // Each piece of streamed text is marshalled to the UI thread. The check uses the cts
        // captured here, so only the newest request can change GraffettaAnswer.
        Action<string> update = token => Dispatcher.UIThread.Post(() =>
        {
            if (!cts.IsCancellationRequested)
            {
                // The first piece replaces the previous answer, with leading whitespace trimmed,
                // and later pieces are appended. For example, " La" then " derivata" gives "La
                // derivata".
                GraffettaAnswer = first ? token.TrimStart() : GraffettaAnswer + token;
                first = false;
            }
        });
        // A catalog entry that exists and is non-empty wins; a missing or empty entry falls back
        // to Localizer.T for the same key.
        string T(string key)
        {
            return catalog.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value)
                ? value
                : Localizer.T(key);
        }
        // NotifyCanExecuteChanged lets ShowGraffettaGuideCommand re-evaluate now that a guide
        // target is stored.
        void SelectGuide(VisualGuideTarget guide, bool replaceAnswerWithGuideText)
        {
            HasGraffettaGuide = true;
            _graffettaGuideTarget = guide;
            ShowGraffettaGuideCommand.NotifyCanExecuteChanged();
            if (replaceAnswerWithGuideText)
                GraffettaAnswer = GetLocalizedGuideText(guide);
        }
        // A question that matches a visual guide is answered here without an async request. The
        // panel shows the question as asked, clears the input, images and section title, and puts
        // the guide text in the answer.
        if (manual.Assistant.TryAnswerVisualGuide(question, out var guideTarget) &&
            guideTarget is not null)
        {
            GraffettaAskedQuestion = question;
            GraffettaQuestion = string.Empty;
            GraffettaImages.Clear();
            GraffettaSectionTitle = string.Empty;
            SelectGuide(guideTarget, true);
            return;
        }
        // The task is discarded, so the answer reaches the panel only through update, and only
        // while cts has not been cancelled. The four localized strings are the fixed replies
        // AskAsync may give.
        _ = manual.Assistant.AskAsync(
            question,
            answerLanguage,
            notFound,
            update,
            cts.Token,
            T("Graffetta.NoMath"),
            T("Graffetta.OutOfScope"),
            T("Graffetta.OutOfScopeGeoGebra"),
            T("Graffetta.OutOfScopeSolve"));
    }
private async Task<bool> TryImportSettingsFromDialogAsync()
    {
        // With no owner window there is no storage provider to open a picker, so the method
        // reports failure.
        if (DialogOwner is not { } dialogWindow)
            return false;
        var storage = dialogWindow.StorageProvider;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Localizer.T("Msg.Importa_impostazioni_di_Mate"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Localizer.T("dialog.filter.mate_settings"))
                {
                    Patterns = new[] { "*.mateconfig" },
                },
            },
        }).ConfigureAwait(true);
        // No file picked, or a file without a local path, counts as a cancelled dialog and returns
        // true with nothing changed.
        var path = files.Count == 0 ? null : files[0]?.Path.LocalPath;
        if (string.IsNullOrEmpty(path))
            return true;
        try
        {
            // The whole file is copied into memory so the deserializer gets one byte array.
            await using var stream = await files[0].OpenReadAsync().ConfigureAwait(true);
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer).ConfigureAwait(true);
            // The source-generated AppJsonContext type info does the deserializing. A JSON literal
            // null yields a null envelope, which is turned into a FormatException so it takes the
            // same error path as malformed JSON.
            var envelope = System.Text.Json.JsonSerializer.Deserialize(buffer.ToArray(), AppJsonContext.Default.SettingsExportFile);
            if (envelope is null)
                throw new FormatException(Localizer.T("Msg.Il_file_non_contiene_le_impostazioni_di_Mate"));
            // Normalization gets the standard shortcut action names as reserved names before
            // anything is stored or applied.
            var settings = AppSettings.Normalize(
                envelope.Settings,
                reservedActionNames: GetStandardShortcutActionNames());
            // Settings are imported first, and only then pushed into the UI.
            await ImportSettingsAsync(settings).ConfigureAwait(true);
            await ApplySettingsToUiAsync(settings).ConfigureAwait(true);
            StatusText = Localizer.T("Msg.Impostazioni_importate");
        }
        catch (Exception ex)
        {
            // Any failure while reading, parsing, importing or applying leaves a status message
            // and a blocking dialog with the exception text, and returns false.
            StatusText = Localizer.Tf("Status.ImportFailed", ex.Message);
            await DialogHost.ShowDialogAsync(new MateOkDialog(
                Localizer.T("Dialog.Title.ImportSettings"),
                Localizer.Tf("Msg.Il_file_non_contiene_impostazioni_valide", ex.Message),
                Localizer.T("Common.Chiudi"),
                blocking: true), dialogWindow).ConfigureAwait(true);
            return false;
        }
        return true;
    }
}
