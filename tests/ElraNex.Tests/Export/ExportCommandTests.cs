/*
 * Checks the export, print and help commands as run from the main window's menus. Word export, PDF
 * export and print are each tried twice, first with the premium edition locked and then unlocked.
 * While locked, the status text must match the reason from PremiumAccess.DenyIfLocked and no
 * dialog or output may appear. External programs (lp for printing, xdg-open for opening pages) are
 * replaced by scripts placed first on PATH. Every test gets a fresh temp folder. Dispose restores
 * the edition, PATH and the spool variable and deletes that folder, because all three are
 * process-wide settings.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml.Packaging;
using ElraNex.App.Services;
using ElraNex.Core.Settings;
using ElraNex.Tests.Documents;
using Xunit;

namespace ElraNex.Tests.Export;

public sealed class ExportCommandTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder. Dispose deletes
    /// it with all its contents.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("elranex-export-").FullName;
    /// <summary>
    /// PATH as it was before the test, so Dispose can restore it and PutFirstOnPath can prepend to
    /// it.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public void Dispose()
    {
        PremiumAccess.SetEditionForTesting(null);
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("ELRANEX_LP_SPOOL", null);
        Directory.Delete(_folder, true);
    }

    private static Task Run(MenuItem item) => ((IAsyncRelayCommand)item.Command!).ExecuteAsync(null);

    private static string LockedReason()
    {
        // DenyIfLocked must report a lock here. The reason it returns is the exact text the
        // commands are expected to show in the status bar.
        Assert.True(PremiumAccess.DenyIfLocked(out var reason));
        return reason;
    }

    /// <summary>
    /// Puts the folder ahead of the original PATH, so an executable in it hides any system program
    /// with the same name.
    /// </summary>
    private void PutFirstOnPath(string folder) => Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + _path);

    [AvaloniaFact]
    public async Task Word_and_pdf_export_are_refused_while_locked_and_write_the_picked_file_once_unlocked()
    {
        var docx = Path.Combine(_folder, "Sheet.docx");
        var pdf = Path.Combine(_folder, "Sheet.pdf");
        using var sheet = await SheetWindow.ShowNewDocumentAsync("Exported");
        sheet.Type("x+1");

        await Run(sheet.Menu("MenuFileExportWord"));
        Assert.Equal(LockedReason(), sheet.Vm.StatusText);
        await Run(sheet.Menu("MenuFileExportPdf"));
        Assert.Equal(LockedReason(), sheet.Vm.StatusText);
        // A refused export must not open the file chooser.
        Assert.False(sheet.HasDialog);

        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        var exporting = Run(sheet.Menu("MenuFileExportWord"));
        SheetWindow.PickFile(await sheet.DialogAsync(), docx);
        await exporting;
        exporting = Run(sheet.Menu("MenuFileExportPdf"));
        SheetWindow.PickFile(await sheet.DialogAsync(), pdf);
        await exporting;

        using (var word = WordprocessingDocument.Open(docx, false))
        {
            Assert.Equal("Exported", word.PackageProperties.Title);
            // One image part: the formula typed as x+1.
            Assert.Single(word.MainDocumentPart!.ImageParts);
        }

        // The author name comes from the start dialog, which SheetWindow always answers with Ada
        // Lovelace.
        Assert.Contains("Ada Lovelace", ExportTests.PdfText(pdf));
        Assert.Equal("PDF exported: Sheet.pdf", sheet.Vm.StatusText);
    }

    [AvaloniaFact]
    public async Task Print_is_refused_while_locked_and_hands_a_pdf_of_the_sheet_to_lp_once_unlocked()
    {
        var stubs = AppContext.BaseDirectory;
        // Walks up from the build output folder until it finds a folder holding stubs/lp. If no
        // ancestor has one, GetDirectoryName eventually returns null and the loop fails.
        while (!File.Exists(Path.Combine(stubs, "stubs", "lp")))
            stubs = Path.GetDirectoryName(stubs)!;
        PutFirstOnPath(Path.Combine(stubs, "stubs"));
        var spool = Path.Combine(_folder, "spool");
        // The lp script found on PATH is pointed at this spool folder through the variable, which
        // the test then inspects.
        Environment.SetEnvironmentVariable("ELRANEX_LP_SPOOL", spool);
        using var sheet = await SheetWindow.ShowNewDocumentAsync("Printed");

        await Run(sheet.Menu("MenuFilePrint"));
        Assert.Equal(LockedReason(), sheet.Vm.StatusText);
        // A refused print must not run lp at all, so the spool folder is never created.
        Assert.False(Directory.Exists(spool));

        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        await Run(sheet.Menu("MenuFilePrint"));

        Assert.StartsWith("Sent to the printer: request id is stand-in-1", sheet.Vm.StatusText);
        // Exactly one PDF is spooled, and it holds the sheet's author line.
        var printed = Assert.Single(Directory.GetFiles(spool, "*.pdf"));
        Assert.Contains("Ada Lovelace", ExportTests.PdfText(printed));
    }

    [AvaloniaFact]
    public async Task The_manual_and_the_shortcuts_page_are_written_as_html_and_handed_to_the_opener()
    {
        var opened = Path.Combine(_folder, "opened");
        var opener = Path.Combine(_folder, "xdg-open");
        // A shell script named xdg-open that appends its first argument as a line to the opened
        // file. Placed first on PATH, it records what the app asks to open.
        File.WriteAllText(opener, $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        PutFirstOnPath(_folder);
        // A custom binding, so the shortcuts page can be checked for the setting rather than the
        // default.
        AppSettingsStore.RememberKeyboardShortcuts(new Dictionary<string, string> { ["File.Save"] = "Ctrl+Alt+S" });
        try
        {
            using var sheet = await SheetWindow.ShowNewDocumentAsync("Help");

            await Run(sheet.Menu("MenuHelpManual"));
            Assert.Equal("User manual opened.", sheet.Vm.StatusText);
            await Run(sheet.Menu("MenuHelpShortcuts"));

            var manual = Path.Combine(AppContext.BaseDirectory, "Docs", "en", "UserManual.html");
            Assert.Contains("Documents: new, open, save</h2>", File.ReadAllText(manual));
            Assert.Contains("<td>Save</td><td><kbd>Ctrl+Alt+S</kbd></td>", File.ReadAllText(KeyboardShortcutsDocument.PagePath));
            // The opener runs as a separate process, so the test waits until both calls have been
            // written to the file.
            await SheetWindow.WaitUntilAsync(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2);
            Assert.Equal([manual, KeyboardShortcutsDocument.PagePath], File.ReadAllLines(opened));
        }
        finally
        {
            // Clears the custom shortcut even if an assertion above failed, because the settings
            // file is shared.
            AppSettingsStore.RememberKeyboardShortcuts(new Dictionary<string, string>());
        }
    }
}
