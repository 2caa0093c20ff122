/*
 * Shows small confirmation prompts (save/don't save/cancel, OK, yes/no, paste-or-OCR), either as
 * modal windows centered on an owner window or as overlays inside a host panel. Each window
 * variant stores the clicked choice in a captured local, closes the window, and returns that local
 * after ShowDialog completes. Closing such a window any other way therefore returns the preset
 * default. Overlay variants hand a completion callback to BrowserOverlay.ShowAsync, and the shared
 * Build*Content helpers wire the buttons to it. Both paths use the same layouts; only overlays add
 * a heading, since windows show the title in their title bar.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
namespace ElraNex.App.Services;

internal static class ConfirmDialog
{
    /// <summary>
    /// Returns Save, DontSave or Cancel, and Cancel whenever the user closes the window without
    /// pressing a button.
    /// </summary>
    public static async Task<SaveChangesPromptResult> ShowSaveChangesAsync(Window owner, string message, string title = null)
    {
        title ??= Localization.Localizer.T("Dialog.SaveChangesTitle");
        // This default is kept if the window is closed through its frame rather than a button.
        var result = SaveChangesPromptResult.Cancel;
        var dialog = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        dialog.Content = new Border
        {
            Padding = new Avalonia.Thickness(20),
            Child = BuildSaveChangesContent(message, false, value =>
            {
                // The result is set before closing so it is already in place when ShowDialog's
                // task completes.
                result = value;
                dialog.Close();
            })
        };
        // Awaits until the window closes; by then the result local has been written if a button
        // was clicked.
        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Shows the same prompt inside host via BrowserOverlay, with the title drawn as an in-content
    /// heading because an overlay has no window title bar.
    /// </summary>
    public static async Task<SaveChangesPromptResult> ShowSaveChangesOverlayAsync(Panel host, string message,
        string title = null)
    {
        title ??= Localization.Localizer.T("Dialog.SaveChangesTitle");
        // The builder receives complete, and each button reports its value through it; 440 is
        // passed as the overlay width argument.
        return await ElraNex.App.Services.BrowserOverlay.ShowAsync<SaveChangesPromptResult>(host,
            complete => BuildSaveChangesContent(message, true, value => complete(value), title), 440);
    }

    /// <summary>
    /// Builds the three-button layout and calls onResult on each click; the caller decides whether
    /// that closes anything. The heading appears only when includeHeading is true and heading has
    /// visible text.
    /// </summary>
    private static Control BuildSaveChangesContent(string message, bool includeHeading,
        Action<SaveChangesPromptResult> onResult,
        string heading = null)
    {
        // IsDefault makes Enter trigger Save, and IsCancel on the cancel button makes Escape
        // report Cancel.
        var save = new Button { Content = Localization.Localizer.T("Dialog.Save"), MinWidth = 88, Padding = new Avalonia.Thickness(16, 8), IsDefault = true };
        var dontSave = new Button { Content = Localization.Localizer.T("Dialog.DontSave"), MinWidth = 88, Padding = new Avalonia.Thickness(16, 8) };
        var cancel = new Button { Content = Localization.Localizer.T("Dialog.Cancel"), MinWidth = 88, Padding = new Avalonia.Thickness(16, 8), IsCancel = true };
        save.Click += (_, _) => onResult(SaveChangesPromptResult.Save);
        dontSave.Click += (_, _) => onResult(SaveChangesPromptResult.DontSave);
        cancel.Click += (_, _) => onResult(SaveChangesPromptResult.Cancel);

        // The vertical stack holds an optional heading, the wrapped message, then the
        // right-aligned button row.
        var panel = new StackPanel { Spacing = 20 };
        if (includeHeading && !string.IsNullOrWhiteSpace(heading))
            panel.Children.Add(new TextBlock { Text = heading, FontSize = 16, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14 });
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Children = { save, dontSave, cancel }
        });
        return panel;
    }

    /// <summary>Modal OK (single-button) dialog sized for short messages.</summary>
    public static async Task ShowOkAsync(Window owner, string message, string title = "StoneMate")
    {
        // Closing the window by any route completes the task; there is no result to capture.
        var dialog = new Window
        {
            Title = title,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        dialog.Content = new Border
        {
            Padding = new Avalonia.Thickness(20),
            Child = BuildOkContent(message, false, () => dialog.Close())
        };
        await dialog.ShowDialog(owner);
    }

    public static async Task ShowOkOverlayAsync(Panel host, string message, string title = null)
    {
        // Unlike the save and yes/no prompts, this default title is a fixed string rather than a
        // localized key.
        title ??= "StoneMate";
        // object is only a placeholder result type for the overlay, and complete(null) ends it.
        await ElraNex.App.Services.BrowserOverlay.ShowAsync<object>(host,
            complete => BuildOkContent(message, true, () => complete(null), title), 440);
    }

    private static Control BuildOkContent(string message, bool includeHeading, Action onClose, string heading = null)
    {
        // The button has both IsDefault and IsCancel, so Enter and Escape each dismiss the prompt.
        // Its label is not localized.
        var ok = new Button { Content = "OK", MinWidth = 88, Padding = new Avalonia.Thickness(16, 8), IsDefault = true, IsCancel = true };
        ok.Click += (_, _) => onClose();

        var panel = new StackPanel { Spacing = 20 };
        if (includeHeading && !string.IsNullOrWhiteSpace(heading))
            panel.Children.Add(new TextBlock { Text = heading, FontSize = 16, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14 });
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { ok }
        });
        return panel;
    }

    /// <summary>
    /// Returns true only when the yes button is clicked; pressing no or closing the window returns
    /// false. yesText and noText replace the localized labels, and width sizes the window.
    /// </summary>
    public static async Task<bool> ShowYesNoAsync(Window owner, string message, string title = null,
        string yesText = null, string noText = null, double width = 380)
    {
        title ??= Localization.Localizer.T("Dialog.Confirm");
        yesText ??= Localization.Localizer.T("Dialog.Yes");
        noText ??= Localization.Localizer.T("Dialog.No");
        // Stays false unless the yes handler runs before the window closes.
        bool result = false;
        var dialog = new Window
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        dialog.Content = new Border
        {
            Padding = new Avalonia.Thickness(20),
            Child = BuildYesNoContent(message, false, yesText, noText, value =>
            {
                result = value;
                dialog.Close();
            })
        };
        await dialog.ShowDialog(owner);
        return result;
    }

    public static async Task<bool> ShowYesNoOverlayAsync(Panel host, string message, string title = null,
        string yesText = null, string noText = null, double width = 380)
    {
        title ??= Localization.Localizer.T("Dialog.Confirm");
        yesText ??= Localization.Localizer.T("Dialog.Yes");
        noText ??= Localization.Localizer.T("Dialog.No");
        // Besides width, this call passes null and 2100 through to ShowAsync; otherwise the
        // overlay path matches the window path.
        return await ElraNex.App.Services.BrowserOverlay.ShowAsync<bool>(host,
            complete => BuildYesNoContent(message, true, yesText, noText, value => complete(value), title), width,
            null, 2100);
    }

    private static Control BuildYesNoContent(string message, bool includeHeading, string yesText, string noText,
        Action<bool> onResult,
        string heading = null)
    {
        // Enter chooses yes and Escape chooses no.
        var yes = new Button { Content = yesText, MinWidth = 88, Padding = new Avalonia.Thickness(16, 8), IsDefault = true };
        var no = new Button { Content = noText, MinWidth = 88, Padding = new Avalonia.Thickness(16, 8), IsCancel = true };
        yes.Click += (_, _) => onResult(true);
        no.Click += (_, _) => onResult(false);

        var panel = new StackPanel { Spacing = 20 };
        if (includeHeading && !string.IsNullOrWhiteSpace(heading))
            panel.Children.Add(new TextBlock { Text = heading, FontSize = 16, FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14 });
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Children = { yes, no }
        });
        return panel;
    }

    /// <summary>
    /// Builds its layout inline rather than through a shared helper, and has no overlay
    /// counterpart. It returns PasteImage, RunOcr or Cancel.
    /// </summary>
    public static async Task<PasteImageOrOcrChoice> ShowPasteImageOrOcrAsync(Window owner, string title = null)
    {
        title ??= Localization.Localizer.T("Dialog.PasteImageTitle");
        var result = PasteImageOrOcrChoice.Cancel;
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };

        var paste = new Button { Content = Localization.Localizer.T("Dialog.PasteImage"), MinWidth = 120, Padding = new Avalonia.Thickness(16, 8), IsDefault = true };
        var ocr = new Button { Content = Localization.Localizer.T("Dialog.RunOcr"), MinWidth = 120, Padding = new Avalonia.Thickness(16, 8) };
        var cancel = new Button { Content = Localization.Localizer.T("Dialog.Cancel"), MinWidth = 88, Padding = new Avalonia.Thickness(16, 8), IsCancel = true };
        // Each handler records its choice and then closes, so ShowDialog resumes with result
        // already set.
        paste.Click += (_, _) => { result = PasteImageOrOcrChoice.PasteImage; dialog.Close(); };
        ocr.Click += (_, _) => { result = PasteImageOrOcrChoice.RunOcr; dialog.Close(); };
        // Cancel needs no assignment because result starts as Cancel.
        cancel.Click += (_, _) => dialog.Close();

        var panel = new StackPanel { Spacing = 20 };
        panel.Children.Add(new TextBlock
        {
            Text = Localization.Localizer.T("Dialog.PasteImageOrOcrMessage"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14
        });
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Children = { paste, ocr, cancel }
        });

        dialog.Content = new Border { Padding = new Avalonia.Thickness(20), Child = panel };
        // Focus is set once the window has opened, so keyboard input starts on the paste button.
        dialog.Opened += (_, _) => paste.Focus();
        await dialog.ShowDialog(owner);
        return result;
    }
}
