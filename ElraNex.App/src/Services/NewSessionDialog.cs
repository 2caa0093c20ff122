/*
 * Collects an author first name, last name and document title, either in a modal window or as an
 * in-window overlay. Both entry points build the same form through BuildForm and differ only in
 * what the confirm and cancel callbacks do. The modal version stores the metadata in captured
 * locals, closes the window and reads them once ShowDialog finishes. The overlay version hands the
 * outcome straight to the completion callback that BrowserOverlay supplies. Confirmation requires
 * all three trimmed fields to be non-empty and stamps the creation date at that moment.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElraNex.App.Localization;
using ElraNex.Core.Model;
using Control = Avalonia.Controls.Control;
using Window = Avalonia.Controls.Window;

namespace ElraNex.App.Services;

/// <summary>
/// Prompts for author name and document title.
/// </summary>
internal static class NewSessionDialog
{
    /// <summary>
    /// Shows the dialog modally. Returns the confirmed metadata, or <c>null</c> if cancelled.
    /// </summary>
    public static async Task<Result?> ShowAsync(Window owner, DocumentMetadata? defaults = null)
    {
        // A null argument is replaced so BuildForm always has an instance to prefill the text
        // boxes from.
        defaults ??= new DocumentMetadata();

        // These locals are written only by the onConfirm lambda, so Cancel, Escape or closing the
        // window leaves confirmed false and the method returns null.
        bool confirmed = false;
        DocumentMetadata? result = null;

        Window dialog = new()
        {
            Title = Localizer.Tf("NewSession.Title", "StoneMate"),
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        dialog.Content = new Border
        {
            Padding = new Thickness(24),
            Child = BuildForm(
                defaults,
                includeHeading: false,
                onConfirm: metadata =>
                {
                    confirmed = true;
                    result = metadata;
                    dialog.Close();
                },
                onCancel: () => dialog.Close()),
        };

        // Resumes only after the dialog has closed, whichever way it was closed.
        await dialog.ShowDialog(owner);

        return confirmed && result is not null ? new Result(result) : null;
    }

    /// <summary>
    /// In-window variant: returns null when the user cancels.
    /// </summary>
    public static Task<Result?> ShowOverlayAsync(Panel host, DocumentMetadata? defaults = null)
    {
        defaults ??= new DocumentMetadata();
        // The form receives the overlay's completion callback: confirming completes with the
        // wrapped metadata and cancelling completes with null. The heading is included so the form
        // shows the same title text the modal window puts in its title bar.
        return BrowserOverlay.ShowAsync<Result?>(
            host,
            complete => BuildForm(
                defaults,
                includeHeading: true,
                onConfirm: metadata => complete(new Result(metadata)),
                onCancel: () => complete(null)),
            440);
    }

    private static Control BuildForm(
        DocumentMetadata defaults,
        bool includeHeading,
        Action<DocumentMetadata> onConfirm,
        Action onCancel)
    {
        TextBox firstNameBox = new()
        {
            Text = defaults.AuthorFirstName,
            PlaceholderText = Localizer.T("NewSession.FirstName"),
            MinWidth = 280,
        };
        TextBox lastNameBox = new()
        {
            Text = defaults.AuthorLastName,
            PlaceholderText = Localizer.T("NewSession.LastName"),
            MinWidth = 280,
        };
        TextBox titleBox = new()
        {
            Text = defaults.Title,
            PlaceholderText = Localizer.T("NewSession.DocTitle"),
            MinWidth = 280,
        };
        // Stays hidden until a confirm attempt fails; nothing in the form hides it again after
        // that.
        TextBlock validation = new()
        {
            Foreground = Brushes.IndianRed,
            FontSize = 12,
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
        };

        // IsDefault and IsCancel let Enter and Escape trigger these buttons through Avalonia's
        // default and cancel button handling.
        Button confirmButton = new()
        {
            Content = Localizer.T("Dialog.Continue"),
            MinWidth = 100,
            Padding = new Thickness(16, 8),
            IsDefault = true,
        };
        Button cancelButton = new()
        {
            Content = Localizer.T("Dialog.Cancel"),
            MinWidth = 100,
            Padding = new Thickness(16, 8),
            IsCancel = true,
        };

        // Null text counts as empty and surrounding whitespace is trimmed, so "  Ada " is stored
        // as "Ada" and a title of only spaces fails validation. On failure the form stays open and
        // onConfirm is not called.
        void Confirm()
        {
            string firstName = firstNameBox.Text?.Trim() ?? string.Empty;
            string lastName = lastNameBox.Text?.Trim() ?? string.Empty;
            string title = titleBox.Text?.Trim() ?? string.Empty;

            if (firstName.Length == 0 || lastName.Length == 0 || title.Length == 0)
            {
                validation.Text = Localizer.T("NewSession.Validation");
                validation.IsVisible = true;
                return;
            }

            // A fresh metadata object is built from the trimmed values, and CreatedDate is today's
            // local date rather than anything carried over from defaults.
            onConfirm(new DocumentMetadata
            {
                AuthorFirstName = firstName,
                AuthorLastName = lastName,
                Title = title,
                CreatedDate = DateOnly.FromDateTime(DateTime.Today),
            });
        }

        confirmButton.Click += (_, _) => Confirm();
        cancelButton.Click += (_, _) => onCancel();

        // Enter in the title box confirms directly and marks the event handled so it is not routed
        // any further.
        titleBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Confirm();
                e.Handled = true;
            }
        };

        // Children stack top to bottom: the optional heading, the intro, three labelled inputs,
        // the validation message and the right-aligned button row.
        StackPanel panel = new() { Spacing = 14 };
        if (includeHeading)
        {
            panel.Children.Add(new TextBlock
            {
                Text = Localizer.Tf("NewSession.Title", "StoneMate"),
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
            });
        }
        panel.Children.Add(new TextBlock
        {
            Text = Localizer.T("NewSession.Intro"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
        });
        panel.Children.Add(Labeled(Localizer.T("NewSession.FirstName"), firstNameBox));
        panel.Children.Add(Labeled(Localizer.T("NewSession.LastName"), lastNameBox));
        panel.Children.Add(Labeled(Localizer.T("NewSession.DocTitle"), titleBox));
        panel.Children.Add(validation);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Margin = new Thickness(0, 8, 0, 0),
            Children = { cancelButton, confirmButton },
        });

        return panel;
    }

    /// <summary>
    /// Puts a slightly faded caption above the given input control.
    /// </summary>
    private static Control Labeled(string label, Control input) =>
        new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock { Text = label, FontSize = 13, Opacity = 0.85 },
                input,
            },
        };

    /// <summary>What the user confirmed in the dialog.</summary>
    public sealed record Result(DocumentMetadata Metadata);
}
