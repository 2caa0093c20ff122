/*
 * Imports a settings file chosen by the user and merges it into the stored settings. The file is
 * read as UTF-8 JSON and parsed by SettingsTransfer.Import. Formula templates that would update
 * existing ones trigger a question. SettingsMerge then builds the result, which is checked against
 * the template limit before it is saved and applied. Every outcome writes StatusText. The method
 * returns true only when the merged settings were saved.
 */
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Controls;
using ElraNex.App.Localization;
using ElraNex.App.Layout;
using ElraNex.App.Services;
using ElraNex.Core.Editing;
using ElraNex.Core.Export;
using ElraNex.Core.Plotting;
using ElraNex.Core.Model;
using ElraNex.Core.Layout;
using ElraNex.Core.Settings;
using Avalonia.Controls;
using ElraNex.App.Views;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    internal async Task<bool> ImportSettingsAsync(Window? dialogWindow)
    {
        var provider = ResolveStorageProvider(dialogWindow);
        // Without a storage provider no picker can open, so only the status bar reports it.
        if (provider is null)
        {
            StatusText = Localizer.T("Settings.TransferUnavailable");
            return false;
        }

        try
        {
            // ConfigureAwait(true) after each await keeps the rest on the captured context, which
            // StatusText and the dialogs need.
            var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Localizer.T("Settings.Import"),
                AllowMultiple = false,
                FileTypeFilter = new[] { SettingsFileType }
            }).ConfigureAwait(true);

            // A cancelled picker returns false and leaves StatusText unchanged.
            if (files.Count == 0)
            {
                return false;
            }

            await using var stream = await files[0].OpenReadAsync().ConfigureAwait(true);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var json = await reader.ReadToEndAsync().ConfigureAwait(true);
            // A null result means the file was rejected; when Import gives no error text, the
            // generic failure message is used.
            var imported = SettingsTransfer.Import(json, out var error);
            if (imported is null)
            {
                StatusText = error ?? Localizer.T("Settings.ImportFailed");
                await ShowTransferMessageAsync(dialogWindow, StatusText).ConfigureAwait(true);
                return false;
            }

            var current = AppSettingsStore.Load();
            var conflicts = SettingsMerge.CountFormulaTemplateUpdates(imported, current);
            var mergedTemplates = false;

            // The question is asked only when at least one template would be updated. A "no"
            // answer (false) sets mergedTemplates, so the templates are merged rather than
            // replaced.
            if (conflicts > 0)
            {
                mergedTemplates = !await AskReplaceFormulasAsync(dialogWindow, imported.CustomFormulaTemplates.Count, current.CustomFormulaTemplates.Count)
                    .ConfigureAwait(true);
            }

            var merged = SettingsMerge.ApplyImport(imported, current, mergedTemplates);

            // The limit is checked on the merged result, so nothing is saved or applied when it is
            // exceeded.
            if (merged.CustomFormulaTemplates.Count > SettingsTransfer.MaxFormulaTemplates)
            {
                StatusText = UserFacingErrors.Text("Settings.TooManyFormulasMerged", SettingsTransfer.MaxFormulaTemplates);
                await ShowTransferMessageAsync(dialogWindow, StatusText).ConfigureAwait(true);
                return false;
            }

            AppSettingsStore.Save(merged);
            ApplyImportedSettings(merged);

            // The "merged" message appears only when there were conflicts and the user chose to
            // merge.
            StatusText = conflicts > 0 && !mergedTemplates
                ? Localizer.T("Settings.ImportDoneMerged")
                : Localizer.T("Settings.ImportDone");
            return true;
        }
        catch (Exception ex)
        {
            // An exception from the picker, the read, the parse or the merge ends here. Its
            // message is shown in the status bar and a dialog, and false is returned.
            StatusText = UserFacingErrors.Failed(
                "Settings.ImportFailed",
                ex,
                "Status.ExportCancelled");
            await ShowTransferMessageAsync(dialogWindow, StatusText).ConfigureAwait(true);
            return false;
        }
    }

}
