/*
 * Asks for a 1-based inclusive page range to OCR in a PDF with a known page count, using a modal
 * window. The From and To boxes start at 1 and at the last page. Confirm passes the texts to
 * TryParseRange. On success it stores a Result in the window's Tag and closes the window;
 * otherwise it shows the returned error and leaves the window open. After ShowDialog returns, the
 * Tag is read only when a confirmation took place.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ElraNex.App.Localization;
using Control = Avalonia.Controls.Control;
using Window = Avalonia.Controls.Window;

namespace ElraNex.App.Services;

internal static class PdfOcrPageDialog
{
    public static async Task<Result?> ShowAsync(Window owner, int pageCount)
    {
        // A zero or negative page count returns null without ever creating a window.
        if (pageCount <= 0)
            return null;

        TextBox fromBox = new()
        {
            Text = "1",
            PlaceholderText = Localizer.T("PdfOcr.From"),
            Width = 80,
        };
        // Because pageCount is at least 1 at this point, this default is simply the last page, so
        // the initial range covers the whole document.
        TextBox toBox = new()
        {
            Text = DefaultToPage(pageCount).ToString(),
            PlaceholderText = Localizer.T("PdfOcr.ToUpper"),
            Width = 80,
        };
        TextBlock validation = new()
        {
            Foreground = Avalonia.Media.Brushes.IndianRed,
            FontSize = 12,
            IsVisible = false,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };

        // Set only by a successful Confirm, so Cancel, Escape or closing the window all produce
        // null.
        bool confirmed = false;
        Window dialog = new()
        {
            Title = Localizer.T("PdfOcr.Title"),
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        void Confirm()
        {
            if (TryParseRange(fromBox.Text, toBox.Text, pageCount, out int from, out int to, out string error))
            {
                confirmed = true;
                // The Tag carries the parsed range out of this local function to the code that
                // runs after ShowDialog completes.
                dialog.Tag = new Result(from, to);
                dialog.Close();
                return;
            }

            validation.Text = error;
            validation.IsVisible = true;
        }

        Button confirmButton = new()
        {
            Content = Localizer.T("Dialog.Ok"),
            MinWidth = 88,
            Padding = new Avalonia.Thickness(16, 8),
            IsDefault = true,
        };
        Button cancelButton = new()
        {
            Content = Localizer.T("Dialog.Cancel"),
            MinWidth = 88,
            Padding = new Avalonia.Thickness(16, 8),
            IsCancel = true,
        };
        confirmButton.Click += (_, _) => Confirm();
        cancelButton.Click += (_, _) => dialog.Close();
        // Releasing Enter in either box runs the same validation as the OK button.
        fromBox.KeyUp += (_, e) => { if (e.Key == Key.Enter) Confirm(); };
        toBox.KeyUp += (_, e) => { if (e.Key == Key.Enter) Confirm(); };

        dialog.Content = new Border
        {
            Padding = new Avalonia.Thickness(20),
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new TextBlock
                    {
                        // A one-page document gets its own message, and any other count is
                        // formatted into the plural message.
                        Text = pageCount == 1
                            ? Localizer.T("PdfOcr.OnePage")
                            : Localizer.Tf("PdfOcr.ManyPages", pageCount),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        FontSize = 14,
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock { Text = Localizer.T("PdfOcr.From"), VerticalAlignment = VerticalAlignment.Center },
                            fromBox,
                            new TextBlock { Text = Localizer.T("PdfOcr.To"), VerticalAlignment = VerticalAlignment.Center },
                            toBox,
                            new TextBlock
                            {
                                Text = $"(1–{pageCount})",
                                VerticalAlignment = VerticalAlignment.Center,
                                Opacity = 0.7,
                            },
                        },
                    },
                    validation,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children = { cancelButton, confirmButton },
                    },
                },
            },
        };

        await dialog.ShowDialog(owner);
        // The Tag is cast back to the Result stored by Confirm.
        return confirmed ? dialog.Tag as Result : null;
    }

    /// <summary>
    /// Clamps to at least 1, so 0 gives 1 and 12 gives 12.
    /// </summary>
    internal static int DefaultToPage(int pageCount) => Math.Max(1, pageCount);

    /// <summary>
    /// Checks, in order, that both values parse, that both lie in 1..pageCount, and that from is
    /// not after to. The first failing check sets a localized error and returns false. On success
    /// error is left empty.
    /// </summary>
    internal static bool TryParseRange(
        string? fromText,
        string? toText,
        int pageCount,
        out int from,
        out int to,
        out string error)
    {
        // The out parameters must be assigned before any early return. A failed parse can still
        // leave an earlier TryParse's value in from, so callers should read the numbers only when
        // the method returns true.
        from = to = 0;
        error = string.Empty;

        // Text is trimmed and null becomes empty, so " 3 " parses as 3 while a blank box fails
        // here.
        if (!int.TryParse((fromText ?? string.Empty).Trim(), out from) ||
            !int.TryParse((toText ?? string.Empty).Trim(), out to))
        {
            error = Localizer.T("PdfOcr.InvalidPages");
            return false;
        }

        // The bounds check runs before the order check: with 10 pages, from 12 and to 5 reports
        // the bounds error, not the order error.
        if (from < 1 || to < 1 || from > pageCount || to > pageCount)
        {
            error = Localizer.Tf("PdfOcr.PageBounds", pageCount);
            return false;
        }

        // With 10 pages, from 7 and to 3 fails here, while equal values such as 4 and 4 pass and
        // select a single page.
        if (from > to)
        {
            error = Localizer.T("PdfOcr.FromAfterTo");
            return false;
        }

        return true;
    }

    /// <summary>Confirmed page range (1-based inclusive).</summary>
    public sealed record Result(int FromPage, int ToPage);
}
