/*
 * Shows a modal window that collects an author's first name, last name and a document title, and
 * returns them as new document metadata. ShowAsync builds the controls, wires the buttons and the
 * title box's Enter key to a local Confirm routine, then waits for the window to close. Confirm
 * and the return step share two captured locals: a confirmed flag and the built metadata. Leaving
 * by Cancel or the window's close button leaves the flag false, so the caller gets null.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ElraNex.App.Localization;

namespace ElraNex.App.Services;

/// <summary>
/// Modal asking for the author and title a brand-new document starts out
/// with. All three fields are required; the creation date defaults to today.
/// </summary>
internal static class NewSessionDialog
{
    /// <summary>
    /// Wraps the metadata built by Confirm, so callers tell a confirmed result apart from a null
    /// cancel.
    /// </summary>
    public sealed record Result(ElraNex.Core.Model.DocumentMetadata Metadata);

    /// <summary>
    /// Shows the dialog as a modal. Null when the user cancels.
    /// </summary>
    public static async Task<Result?> ShowAsync(
        Avalonia.Controls.Window owner,
        ElraNex.Core.Model.DocumentMetadata? defaults = null)
    {
        // With no defaults given, the three text boxes are filled from a fresh metadata instance's
        // properties.
        defaults ??= new ElraNex.Core.Model.DocumentMetadata();

        var firstNameBox = new TextBox
        {
            Text = defaults.AuthorFirstName,
            Watermark = Localizer.T("NewSession.FirstName"),
            MinWidth = 280
        };
        var lastNameBox = new TextBox
        {
            Text = defaults.AuthorLastName,
            Watermark = Localizer.T("NewSession.LastName"),
            MinWidth = 280
        };
        var titleBox = new TextBox
        {
            Text = defaults.Title,
            Watermark = Localizer.T("NewSession.DocTitle"),
            MinWidth = 280
        };
        var validation = new TextBlock
        {
            Foreground = Brushes.IndianRed,
            FontSize = 12,
            IsVisible = false,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        // Confirm sets these two locals, and they are read after the modal closes; the flag alone
        // decides between a result and null.
        var confirmed = false;
        ElraNex.Core.Model.DocumentMetadata? result = null;
        var dialog = new Window
        {
            Title = Localizer.Tf("NewSession.Title", "Stone Mate"),
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };

        // Shared by the Continue button and the Enter key in the title box, so both paths apply
        // the same validation.
        void Confirm()
        {
            // Trimming makes whitespace-only input count as empty. For example, "  " becomes ""
            // and fails the length check below.
            var first = firstNameBox.Text?.Trim() ?? string.Empty;
            var last = lastNameBox.Text?.Trim() ?? string.Empty;
            var docTitle = titleBox.Text?.Trim() ?? string.Empty;
            // On failure the window stays open with the message shown, and the flag stays false.
            if (first.Length == 0 || last.Length == 0 || docTitle.Length == 0)
            {
                validation.Text = Localizer.T("NewSession.Validation");
                validation.IsVisible = true;
                return;
            }

            confirmed = true;
            // A new object is built rather than changing defaults, and only these four properties
            // are set. The creation date is always today, even if defaults carried another date.
            result = new ElraNex.Core.Model.DocumentMetadata
            {
                AuthorFirstName = first,
                AuthorLastName = last,
                Title = docTitle,
                CreatedDate = DateOnly.FromDateTime(DateTime.Today)
            };
            // The window is closed only after the flag and result are set, because awaiting
            // ShowDialog resumes the caller as soon as the window closes.
            dialog.Close();
        }

        var okButton = new Button
        {
            Content = Localizer.T("Dialog.Continue"),
            MinWidth = 100,
            Padding = new Avalonia.Thickness(16, 8),
            IsDefault = true
        };
        okButton.Click += (_, _) => Confirm();

        var cancelButton = new Button
        {
            Content = Localizer.T("Dialog.Cancel"),
            MinWidth = 100,
            Padding = new Avalonia.Thickness(16, 8),
            IsCancel = true
        };
        // Closing without touching the flag makes Cancel return null.
        cancelButton.Click += (_, _) => dialog.Close();

        // Enter in the title box confirms straight away, and marking the event handled stops it
        // being processed further.
        titleBox.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                Confirm();
                e.Handled = true;
            }
        };

        dialog.Content = new Border
        {
            Padding = new Avalonia.Thickness(24),
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        Text = Localizer.T("NewSession.Intro"),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        FontSize = 14
                    },
                    Labeled(Localizer.T("NewSession.FirstName"), firstNameBox),
                    Labeled(Localizer.T("NewSession.LastName"), lastNameBox),
                    Labeled(Localizer.T("NewSession.DocTitle"), titleBox),
                    validation,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 10,
                        Margin = new Avalonia.Thickness(0, 8, 0, 0),
                        Children = { cancelButton, okButton }
                    }
                }
            }
        };

        // Modal child of the owner; awaiting keeps the caller waiting until the dialog closes.
        await dialog.ShowDialog(owner);
        // Both checks must hold; result is set only alongside confirmed, so a cancel or window
        // close yields null.
        return confirmed && result is not null ? new Result(result) : null;
    }

    /// <summary>
    /// Stacks a small, slightly faded caption above the given input, 4 units apart, and returns the
    /// panel.
    /// </summary>
    private static Control Labeled(string label, Control input)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 13,
            Opacity = 0.85
        });
        panel.Children.Add(input);
        return panel;
    }
}
