/*
 * Drives the main window through its controls and view-model commands, and checks each result both
 * in the view model and in the settings read back from AppSettingsStore. Each test opens its own
 * sheet window in a using block. Dispose then resets the edition override, the runtime shortcuts
 * and the localizer, so a later test does not start with what an earlier one changed. The private
 * helpers find controls by name, caption or data context, invoke buttons through their automation
 * peer and menu items through their command, and run the dispatcher's queued jobs after each
 * action, so its effects show before the next assertion.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraNex.App.Controls;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.App.ViewModels;
using ElraNex.Core.Localization;
using ElraNex.Core.Settings;
using ElraNex.Tests.Documents;
using SkiaSharp;
using Xunit;

namespace ElraNex.Tests.App;

/// <summary>
/// The formulary, the favourite symbols, the math keyboard, the settings and shortcut dialogs, the
/// About dialog, the update link and the calculator, driven through the main window as the
/// program builds it (the documents helper's window, which puts the stored settings back).
/// </summary>
public sealed class PanelsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test and disposes it afterwards, so these resets run
    /// after each test, including one that fails.
    /// </summary>
    public void Dispose()
    {
        // The keyboard test passes EditionPreviewMode.Premium through this same call to unlock the
        // chemistry page; null is passed here after every test.
        PremiumAccess.SetEditionForTesting(null);
        // The settings test stores Ctrl+S for File.Open, so the runtime shortcuts are read from
        // the store again here.
        KeyboardShortcutsRuntime.ReloadFromStore();
        // The settings test initializes the localizer with the stored preference to check a
        // restarted window; later tests find buttons by their captions, so they must not inherit
        // that language.
        Localizer.Initialize(AppLanguages.Fallback);
    }

    /// <summary>
    /// Inserts a built-in template, saves two lines into the custom topic, reorders the two entries
    /// by dragging and deletes one, checking both the view model's list and the stored list.
    /// </summary>
    [AvaloniaFact]
    public async Task The_template_panel_inserts_templates_and_keeps_custom_formulas_in_order()
    {
        using var sheet = await SheetWindow.ShowNewDocumentAsync("Panels");
        var (window, vm) = (sheet.Window, sheet.Vm);
        Click(Named<Button>(window, "GuideTemplateToggle"));
        Assert.True(vm.IsTemplatePanelOpen);

        // The first ComboBox inside the panel is taken as the topic picker, and setting
        // SelectedItem directly avoids opening its drop-down.
        var topics = Named<Border>(window, "TemplatePanel").GetLogicalDescendants().OfType<ComboBox>().First();
        topics.SelectedItem = vm.TemplateTopics.First(t => t.Id == "eq");
        Click(TemplateButton(window, "eq-second"));
        Assert.Contains("x^{2}", vm.LatexPreview);

        // "Add to formulary" of the line's context menu, twice, with another formula the second time.
        vm.AddCustomFormulaTemplateCommand.Execute("custom");
        // The new line holds a fraction, so the second saved entry differs from the first, which
        // holds the eq-second template.
        vm.NewLineCommand.Execute(null);
        vm.InsertFractionCommand.Execute(null);
        vm.AddCustomFormulaTemplateCommand.Execute("custom");
        Assert.Equal("custom", vm.SelectedTemplateTopic!.Id);
        Assert.Equal(2, vm.TemplateItems.Count);
        // Entries keep the order in which they were added: the first line's formula at 0 and the
        // fraction at 1, so the fraction's Id is kept to follow it through the drag.
        var fraction = vm.TemplateItems[1].Id;

        // Drag the fraction's handle above the first entry.
        Layout(window);
        // Reorder handles are recognised by their north-south resize cursor, and they are taken in
        // visual order, one per entry.
        var handles = window.GetVisualDescendants().OfType<Border>().Where(b => b.Cursor?.ToString() == "SizeNorthSouth").ToList();
        var from = Centre(handles[1], window);
        // The drop point lies 20 pixels above the first handle's centre, so the fraction lands
        // before the first entry rather than on it.
        var to = Centre(handles[0], window) - new Point(0, 20);
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(from - new Point(0, 10));
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
        Assert.Equal(fraction, vm.TemplateItems[0].Id);
        // The order is also read back from the store, so the drag is known to be persisted and not
        // only shown.
        Assert.Equal(fraction, AppSettingsStore.GetCustomFormulaTemplates()[0].Id);

        // Insert it, then delete it through its menu command and the confirmation.
        vm.NewLineCommand.Execute(null);
        Click(TemplateButton(window, fraction));
        // LatexPreview holds one LaTeX line per sheet line, separated by '\n'; the last one
        // belongs to the line just created.
        Assert.StartsWith(@"\frac", vm.LatexPreview.Split('\n').Last());
        vm.TemplateItems[0].DeleteCommand.Execute(null);
        // DeleteCommand asks first; Answer clicks Yes in the newest dialog that the window owns.
        Answer(window, "Yes");
        Assert.DoesNotContain(AppSettingsStore.GetCustomFormulaTemplates(), e => e.Id == fraction);
        Assert.Single(vm.TemplateItems);
    }

    /// <summary>
    /// The chip is found among the visual descendants by its favoriteSymbolChip class and its view
    /// model's Symbol, so Layout must run first.
    /// </summary>
    [AvaloniaFact]
    public async Task A_favourite_symbol_chip_inserts_its_symbol_and_moves_to_the_front()
    {
        using var sheet = await SheetWindow.ShowNewDocumentAsync("Panels");
        var (window, vm) = (sheet.Window, sheet.Vm);
        Layout(window);
        var chip = window.GetVisualDescendants().OfType<Button>()
            .First(b => b.Classes.Contains("favoriteSymbolChip") && ((FavoriteSymbolItemViewModel)b.DataContext!).Symbol == "π");
        Click(chip);
        Assert.Equal(@"\pi", vm.LatexPreview.Split('\n').Last());
        Assert.Equal("π", vm.FavoriteBarItems[0].Symbol);
    }

    /// <summary>
    /// Builds 7/9 from key clicks: f(x) switches to the structures page, a/b inserts a fraction,
    /// 123 leads to the digits page, ⇥ moves on to the denominator, and the 8 is erased before 9 is
    /// typed.
    /// </summary>
    [AvaloniaFact]
    public async Task The_math_keyboard_keys_edit_the_formula_and_its_chemistry_page_opens_only_unlocked()
    {
        using var sheet = await SheetWindow.ShowNewDocumentAsync("Panels");
        var (window, vm) = (sheet.Window, sheet.Vm);
        // The keyboard's host shows on touch browser and Android hosts only; its keys still run here.
        Assert.False(vm.ShowMathKeyboardHost);
        var keyboard = Named<MathKeyboardControl>(window, "MathKeyboard");

        Click(Key(keyboard, "f(x)"));
        Assert.Equal(MathKeyboardPage.Structures, keyboard.Page);
        Click(Key(keyboard, "a/b"));
        Click(Key(keyboard, "123"));
        Click(Key(keyboard, "7"));
        Click(Key(keyboard, "⇥"));
        Click(Key(keyboard, "8"));
        // ⌫ removes the 8 just typed, so the denominator ends as 9.
        Click(Key(keyboard, "⌫"));
        Click(Key(keyboard, "9"));
        Assert.Equal(@"\frac{7}{9}", vm.LatexPreview.Split('\n').Last());

        // While the edition is locked, ⇌ leaves the keyboard on the digits page it was on after
        // 123.
        Click(Key(keyboard, "⇌"));
        Assert.Equal(MathKeyboardPage.Digits, keyboard.Page);
        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        Click(Key(keyboard, "⇌"));
        Assert.Equal(MathKeyboardPage.Chemistry, keyboard.Page);

        // An orbital key of the page (its buttons are built when the keyboard shows) puts a box in the
        // line that takes room and is drawn in ink.
        vm.ExecuteMathKey(MathKeyboardLayout.Content(MathKeyboardPage.Chemistry).Single(k => k.Data == "pair"));
        // The caret is still in the denominator after the 9, so the boxed pair lands there.
        Assert.Equal(@"\frac{7}{9\boxed{\uparrow\downarrow}}", vm.LatexPreview.Split('\n').Last());
        Layout(window);
        var box = window.GetVisualDescendants().OfType<OrbitalBoxControl>().Single();
        Assert.True(box.Bounds.Width > box.Bounds.Height && box.Bounds.Height > 0);
        // The cast drops fractional bounds, so one pixel is added each way: a box of 20.4 by 11.6
        // renders into 21 by 12 pixels.
        using var drawn = new RenderTargetBitmap(new PixelSize((int)box.Bounds.Width + 1, (int)box.Bounds.Height + 1));
        drawn.Render(box);
        using var png = new MemoryStream();
        // The render is saved as PNG and decoded with SkiaSharp to read its pixels; any pixel with
        // non-zero alpha shows that something was drawn.
        drawn.Save(png, PngBitmapEncoderOptions.Default);
        png.Position = 0;
        Assert.Contains(SKBitmap.Decode(png).Pixels, pixel => pixel.Alpha > 0);
    }

    /// <summary>
    /// Changes preferences in the settings dialog, reassigns a shortcut, zooms and hides the page
    /// guides, each checked on the running window and in the store, then starts a new window in the
    /// chosen language.
    /// </summary>
    [AvaloniaFact]
    public async Task Settings_shortcuts_zoom_and_page_guides_apply_to_the_running_window()
    {
        using var sheet = await SheetWindow.ShowNewDocumentAsync("Panels");
        var (window, vm) = (sheet.Window, sheet.Vm);

        Run(Named<MenuItem>(window, "MenuSettingsPreferences"));
        var settings = Dialog(window)!;
        settings.GetLogicalDescendants().OfType<CheckBox>().First(c => (string?)c.Content == "Greek").IsChecked = false;
        Click(settings.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == "+"));
        settings.GetLogicalDescendants().OfType<CheckBox>().First(c => (string?)c.Content == "LaTeX preview").IsChecked = false;
        // Index 1 of the first combo box is the language that is then stored as "it".
        settings.GetLogicalDescendants().OfType<ComboBox>().First().SelectedIndex = 1;
        // The LaTeX of three lines stays on the status line's one line.
        vm.InsertFractionCommand.Execute(null);
        vm.NewLineCommand.Execute(null);
        vm.NewLineCommand.Execute(null);
        Layout(window);
        // The zoom label is found by matching its text to ZoomPercentLabel, and the second child
        // of its parent DockPanel is taken as the LaTeX status text.
        var zoom = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == vm.ZoomPercentLabel);
        var latex = ((DockPanel)zoom.Parent!).Children[1];
        Assert.True(latex.IsVisible && latex.Bounds.Height < 1.5 * zoom.Bounds.Height);
        // The unchecked LaTeX box takes effect only here: latex was still visible at the check
        // above and is hidden after Apply and OK.
        Answer(window, "Apply");
        Answer(window, "OK");
        Assert.Equal("it", AppSettingsStore.GetUiLanguagePreference());
        Assert.False(latex.IsVisible);
        Assert.False(Named<Button>(window, "GuideTabGreek").IsVisible);
        Assert.Equal((13d, 4d), AppSettingsStore.GetDisplaySettings());

        // Give Open the gesture of Save, and let it take it over.
        Run(Named<MenuItem>(window, "MenuSettingsShortcuts"));
        var shortcuts = Dialog(window)!;
        // Ensures that no caption shows a raw name starting with "Shortcut.".
        Assert.DoesNotContain(shortcuts.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text!.StartsWith("Shortcut."));
        var openRow = shortcuts.GetLogicalDescendants().OfType<Grid>()
            .First(g => g.Children.OfType<TextBlock>().Any(t => t.Text == "Open document"));
        Click(openRow.Children.OfType<Button>().First());
        // Ctrl+S already belongs to Save, so the conflict question is owned by the shortcuts
        // dialog, not by the main window, hence Answer(shortcuts, ...).
        shortcuts.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        Answer(shortcuts, "Reassign");
        // Apply lies in the shortcuts dialog, which is again the last window that the main window
        // owns.
        Answer(window, "Apply");
        Assert.Equal(new KeyGesture(Avalonia.Input.Key.S, KeyModifiers.Control), Named<MenuItem>(window, "MenuFileOpen").InputGesture);
        Assert.Null(Named<MenuItem>(window, "MenuFileSave").InputGesture);
        Assert.Equal("Ctrl+S", AppSettingsStore.GetKeyboardShortcuts()["File.Open"]);

        Run(Named<MenuItem>(window, "MenuViewZoomIn"));
        Assert.Equal("110%", vm.ZoomPercentLabel);
        Layout(window);
        // The guides overlay has children while pages are shown; the View menu's Show pages
        // command then empties it.
        var guides = Named<Canvas>(window, "PageGuidesOverlay");
        Assert.NotEmpty(guides.Children);
        Run(Named<MenuItem>(window, "MenuViewShowPages"));
        Assert.Empty(guides.Children);

        // Started again as the program starts, with the language chosen above, it reads Italian.
        Localizer.Initialize(AppSettingsStore.GetUiLanguagePreference());
        // The window is built after Initialize, so its Edit menu header comes out in Italian.
        using var restarted = SheetWindow.Show();
        Assert.Equal("Modifica", restarted.Menu("GuideEditMenu").Header);
    }

    /// <summary>
    /// Checks the About version text, then runs the update link and the calculator with PATH
    /// leading to a temporary folder of two shell scripts, each logging its name and arguments.
    /// </summary>
    [AvaloniaFact]
    public async Task About_the_update_link_and_the_calculator_reach_the_system()
    {
        using var sheet = await SheetWindow.ShowNewDocumentAsync("Panels");
        var (window, vm) = (sheet.Window, sheet.Vm);
        Run(Named<MenuItem>(window, "MenuHelpAbout"));
        var texts = Dialog(window)!.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains($"Version {AppMetadata.Version}", texts);
        Answer(window, "OK");
        // Once About has closed, no owned window is left, so Dialog returns null.
        Assert.Null(Dialog(window));

        // Stand-ins for the system opener and the desktop launcher note what they were asked to open.
        var bin = Directory.CreateTempSubdirectory("elranex-open-").FullName;
        var log = Path.Combine(bin, "opened");
        foreach (var name in new[] { "xdg-open", "gtk-launch" })
        {
            // Each script appends one line, its own name followed by all its arguments, to the
            // log, whose path is quoted in single quotes.
            File.WriteAllText(Path.Combine(bin, name), $"#!/bin/sh\necho \"{name} $*\" >> '{log}'\n");
            // The three bit groups give the owner read, write and execute, and the group and
            // others read and execute, so the scripts can run.
            File.SetUnixFileMode(Path.Combine(bin, name), (UnixFileMode)0b111_101_101);
        }

        var path = Environment.GetEnvironmentVariable("PATH");
        // The folder goes first in the colon-separated PATH, so a process started by these names
        // finds the scripts before any others.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Run(Named<MenuItem>(window, "MenuHelpUpdate"));
            Run(Named<MenuItem>(window, "MenuViewCalculator"));
            Assert.Equal("System calculator opened.", vm.StatusText);
            // The processes may finish after the status text is set, so the log is polled until it
            // has both lines.
            await SheetWindow.WaitUntilAsync(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
            // The two processes may write in either order, so the lines are sorted; gtk-launch
            // sorts before xdg-open.
            Assert.Equal(["gtk-launch org.gnome.Calculator", "xdg-open " + AppUpdateLinks.EnglishDownloadUrl], File.ReadAllLines(log).Order());
        }
        finally
        {
            // PATH is restored and the folder deleted even when an assertion fails, so later tests
            // see the PATH they had before.
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(bin, true);
        }
    }

    /// <summary>
    /// Runs the queued jobs first so that a dialog just opened is registered, then returns the most
    /// recently owned window, or null when none is open.
    /// </summary>
    private static Window? Dialog(Window owner)
    {
        Dispatcher.UIThread.RunJobs();
        return owner.OwnedWindows.LastOrDefault();
    }

    /// <summary>
    /// Clicks the first button whose Content equals the caption in the owner's newest dialog, and
    /// throws when no dialog is open or no button matches.
    /// </summary>
    private static void Answer(Window owner, string button)
        => Click(Dialog(owner)!.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == button));

    /// <summary>
    /// Invoking through the automation peer clicks the button without pointer input, so it needs no
    /// position on screen.
    /// </summary>
    private static void Click(Button button)
    {
        new ButtonAutomationPeer(button).Invoke();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Runs the item's command with its parameter, as choosing the item would, without opening the
    /// menu; an item with no command throws.
    /// </summary>
    private static void Run(MenuItem item)
    {
        item.Command!.Execute(item.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Measures and arranges so that visual descendants and Bounds are current, then runs the jobs
    /// the layout posted.
    /// </summary>
    private static void Layout(Window window)
    {
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Returns the first logical descendant of type T with this Name; First throws when none
    /// matches.
    /// </summary>
    private static T Named<T>(Window window, string name) where T : Control
        => window.GetLogicalDescendants().OfType<T>().First(c => c.Name == name);

    /// <summary>
    /// Layout runs first so that the item buttons exist in the visual tree; the Command check picks
    /// the insert button over any other button of the same item.
    /// </summary>
    private static Button TemplateButton(Window window, string id)
    {
        Layout(window);
        return window.GetVisualDescendants().OfType<Button>()
            .First(b => b.DataContext is FormulaTemplateItemViewModel item && item.Id == id && b.Command == item.InsertCommand);
    }

    /// <summary>
    /// Matches the key caption exactly, such as "⌫" or "123", and the first button with that
    /// Content wins.
    /// </summary>
    private static Button Key(MathKeyboardControl keyboard, string label)
        => keyboard.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == label);

    /// <summary>
    /// TranslatePoint gives null when the two visuals share no tree, and the forced Value then
    /// throws.
    /// </summary>
    private static Point Centre(Visual visual, Visual root)
        => visual.TranslatePoint(new Point(visual.Bounds.Width / 2, visual.Bounds.Height / 2), root)!.Value;
}
