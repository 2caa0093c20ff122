/*
 * Drives the main window through SheetWindow the way a user would: typing, pressing keys, clicking
 * dialog buttons with the mouse and picking files in Avalonia's own file chooser. The tests cover
 * the start dialog, Save As, Open, closing, the recent-documents list and autosave, and they check
 * the window title, the status text, the LaTeX preview and the files written to disk. A command
 * that opens a modal dialog does not finish until that dialog is answered. So such a test starts
 * the command, answers each dialog as it appears, and only then awaits the command's task.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Services;
using ElraNex.Core.Export;
using ElraNex.Core.Import;
using ElraNex.Core.Model;
using ElraNex.Core.Persistence;
using Xunit;

namespace ElraNex.Tests.Documents;

public sealed class DocumentCommandTests
{
    /// <summary>
    /// Each call gives a new path in the temp folder, named with a 32-digit GUID with no hyphens.
    /// Nothing creates the file here, so PickFile types the name and confirms, as it does for a new
    /// file.
    /// </summary>
    private static string TempDocument() => Path.Combine(Path.GetTempPath(), $"elranex-doc-{Guid.NewGuid():N}.smate");

    /// <summary>
    /// Runs a menu item's command through its async interface so the caller gets the task back.
    /// Callers hold that task while they answer the dialogs it opens.
    /// </summary>
    private static Task Run(MenuItem item) => ((IAsyncRelayCommand)item.Command!).ExecuteAsync(null);

    [AvaloniaFact]
    public async Task The_start_asks_for_author_and_title_until_all_three_are_given()
    {
        using var sheet = SheetWindow.Show();
        var dialog = await sheet.DialogAsync();

        // FillNewDocument fills the text boxes in order: first name, last name, title. A title of
        // only a space counts as not given, so after Continue the dialog is still visible.
        SheetWindow.FillNewDocument(dialog, "Ada", "Lovelace", " ");
        SheetWindow.Click(dialog, "Continue");
        Assert.True(dialog.IsVisible);

        SheetWindow.FillNewDocument(dialog, "Ada", "Lovelace", "Limits");
        SheetWindow.Click(dialog, "Continue");

        Assert.False(sheet.HasDialog);
        Assert.Equal("StoneMate — Limits", sheet.Window.Title);
        Assert.Equal("Ada Lovelace", DocumentChrome.FormatAuthorName(sheet.Vm.Editor.Document.Metadata));
    }

    [AvaloniaFact]
    public async Task Save_as_writes_the_picked_file_and_open_reads_it_into_another_window()
    {
        var path = TempDocument();
        using var sheet = await SheetWindow.ShowNewDocumentAsync("Saved as");
        sheet.Type("x+1");

        // The task is not awaited yet, because Save As waits on the file chooser that PickFile
        // answers next.
        var saving = Run(sheet.Menu("MenuFileSaveAs"));
        SheetWindow.PickFile(await sheet.DialogAsync(), path);
        await saving;

        Assert.Equal("StoneMate — Saved as", sheet.Window.Title);
        // The newly saved path is the first entry in the recent list.
        Assert.Equal(path, sheet.Vm.RecentDocuments[0].Entry.Path);

        using var other = await SheetWindow.ShowNewDocumentAsync("Other");
        var opening = Run(other.Menu("MenuFileOpen"));
        SheetWindow.PickFile(await other.DialogAsync(), path);
        await opening;

        // The second window shows the opened file's content, and its title comes from the title
        // saved in the file.
        Assert.Equal("x+1", other.Vm.LatexPreview);
        Assert.Equal("StoneMate — Saved as", other.Window.Title);
    }

    [AvaloniaFact]
    public async Task Opening_a_damaged_file_reports_it_and_keeps_the_sheet()
    {
        var path = TempDocument();
        // The file holds valid JSON with a formula line whose content type the loader is expected
        // to reject.
        File.WriteAllText(path, """{"format":"elranex","lines":[{"kind":"formula","content":{"type":"hologram"}}]}""");
        using var sheet = await SheetWindow.ShowNewDocumentAsync("Kept");
        sheet.Type("k");

        var opening = Run(sheet.Menu("MenuFileOpen"));
        // The sheet has unsaved typing, so Open first asks about it; Don't save moves on to the
        // file chooser.
        SheetWindow.Click(await sheet.DialogAsync(), "Don't save");
        SheetWindow.PickFile(await sheet.DialogAsync(), path);
        await opening;

        Assert.Equal("The document could not be opened: the file is not valid", sheet.Vm.StatusText);
        Assert.Equal("k", sheet.Vm.LatexPreview);
        // The failed open leaves the sheet as it was, so the title still ends with the
        // unsaved-changes star.
        Assert.Equal("StoneMate — Kept *", sheet.Window.Title);
    }

    [AvaloniaFact]
    public async Task Closing_with_unsaved_changes_asks_first_cancel_keeps_them_and_save_writes_them()
    {
        var path = TempDocument();
        using var sheet = await SheetWindow.ShowNewDocumentAsync("Closing");
        sheet.Type("y");
        Assert.Equal("StoneMate — Closing *", sheet.Window.Title);

        sheet.Window.Close();
        // Cancel on the close prompt stops the close: the window stays shown and the changes stay
        // unsaved.
        SheetWindow.Click(await sheet.DialogAsync(), "Cancel");
        Assert.True(sheet.Window.IsVisible);
        Assert.True(sheet.Vm.IsDirty);

        sheet.Window.Close();
        SheetWindow.Click(await sheet.DialogAsync(), "Save");
        // The document has no file of its own yet, so Save on the close prompt opens the file
        // chooser.
        SheetWindow.PickFile(await sheet.DialogAsync(), path);
        // The save goes on after PickFile returns, so the test polls until the view model is no
        // longer dirty.
        await SheetWindow.WaitUntilAsync(() => !sheet.Vm.IsDirty);

        Assert.Equal("y", LatexExporter.ToLatex(ElraNexDocumentSerializer.Load(path)));
        Assert.False(sheet.HasDialog);
    }

    [AvaloniaFact]
    public async Task A_recent_document_chosen_in_the_menu_opens_and_the_menu_closes()
    {
        var path = TempDocument();
        var listed = new MathDocument { Metadata = { Title = "Listed" } };
        listed.ReplaceCell(0, 0, new DocumentLine { Content = LatexImporter.TryParse("r").Content! });
        ElraNexDocumentSerializer.Save(listed, path);
        using var sheet = SheetWindow.Show();
        // The entry is written to the settings after the window is shown but before the start
        // dialog is answered.
        AppSettingsStore.RememberRecentDocument(path, "Listed");
        await sheet.AnswerNewDocumentAsync("Other");
        var file = sheet.Menu("GuideFileMenu");
        file.Open();
        // The third item of the File menu is the recent-documents submenu. RunJobs lets the
        // dispatcher create the containers for its items.
        var recent = (MenuItem)file.ContainerFromIndex(2)!;
        recent.Open();
        Dispatcher.UIThread.RunJobs();

        var item = (MenuItem)recent.ContainerFromIndex(0)!;
        var root = TopLevel.GetTopLevel(item)!;
        // The item sits in the menu's popup, so its centre is converted to that popup's top level,
        // where the mouse events are raised. A real click also exercises the menu closing, which
        // running the command alone would not.
        var centre = item.TranslatePoint(new Point(item.Bounds.Width / 2, item.Bounds.Height / 2), root)!.Value;
        root.MouseDown(centre, MouseButton.Left);
        root.MouseUp(centre, MouseButton.Left);
        await SheetWindow.WaitUntilAsync(() => sheet.Vm.LatexPreview == "r");

        Assert.False(file.IsSubMenuOpen);
        Assert.Equal("StoneMate — Listed", sheet.Window.Title);
    }

    [AvaloniaFact]
    public async Task A_recent_document_that_is_gone_is_reported_and_dropped_from_the_list()
    {
        var gone = TempDocument();
        using var sheet = SheetWindow.Show();
        AppSettingsStore.RememberRecentDocument(gone, "Gone");
        await sheet.AnswerNewDocumentAsync("Recent");
        // Assert.Single also proves the missing path is listed exactly once.
        var item = Assert.Single(sheet.Vm.RecentDocuments, r => r.Entry.Path == gone);

        var opening = item.OpenCommand.ExecuteAsync(null);
        // The missing file is reported in a dialog that must be acknowledged before the command
        // finishes.
        SheetWindow.Click(await sheet.DialogAsync(), "OK");
        await opening;

        Assert.DoesNotContain(sheet.Vm.RecentDocuments, r => r.Entry.Path == gone);
        Assert.Equal("StoneMate — Recent", sheet.Window.Title);
    }

    [AvaloniaFact]
    public async Task Leaving_a_formula_line_autosaves_an_untitled_document_in_the_documents_folder()
    {
        // The GUID in the title makes the default file path unique, so an earlier run's file
        // cannot satisfy the assertions.
        using var sheet = await SheetWindow.ShowNewDocumentAsync($"Autosaved {Guid.NewGuid():N}");
        // The path is taken before typing, from the same metadata the autosave uses to pick its
        // file.
        var path = DocumentSaveLocations.BuildDefaultFilePath(sheet.Vm.Editor.Document.Metadata);
        sheet.Type("z");

        sheet.Press(Key.Enter);
        await SheetWindow.WaitUntilAsync(() => !sheet.Vm.IsDirty);

        var saved = ElraNexDocumentSerializer.Load(path);
        // Two lines are saved: the typed formula and the line that Enter moved the caret to.
        Assert.Equal(2, saved.Lines.Count);
        Assert.Equal("z", LatexExporter.ToLatex(saved.Lines[0]));
        Assert.Equal(path, sheet.Vm.RecentDocuments[0].Entry.Path);
    }
}
