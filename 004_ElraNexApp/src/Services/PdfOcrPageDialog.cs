/*
 * Prompts for a 1-based inclusive page range of a PDF before running OCR, and checks the typed
 * values against the page count. TryParseRange holds all the validation and returns a localized
 * error message for the first rule that fails. ShowAsync builds the modal, sends OK and Enter in
 * either box to a local Finish routine, and passes the chosen range out through the window's Tag.
 * A non-positive page count returns null without showing anything.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElraNex.App.Localization;

namespace ElraNex.App.Services;

/// <summary>
/// Asks which 1-based inclusive page range of a multi-page PDF to run handwriting
/// OCR on, because OCR is opt-in and can be slow on many pages.
/// </summary>
internal static class PdfOcrPageDialog
{
    /// <summary>
    /// Keeps the default upper bound at least 1: a count of 12 gives 12, and 0 gives 1.
    /// </summary>
    internal static int DefaultToPage(int pageCount) => Math.Max(1, pageCount);

    /// <summary>
    /// Checks are applied in a fixed order, so the message reflects the first failure. With
    /// pageCount 10, ("3", "12") gives the bounds error and ("7", "3") gives the from-after-to
    /// error; ("2", "5") succeeds with from 2 and to 5.
    /// </summary>
    internal static bool TryParseRange(
        string? fromText,
        string? toText,
        int pageCount,
        out int from,
        out int to,
        out string error)
    {
        // The out values are set before any check, but callers should rely on them only when the
        // method returns true.
        from = 0;
        to = 0;
        error = string.Empty;

        // A null or blank box becomes an empty string, which fails to parse and reports the
        // invalid-pages message.
        if (!int.TryParse((fromText ?? string.Empty).Trim(), out from)
            || !int.TryParse((toText ?? string.Empty).Trim(), out to))
        {
            error = Localizer.T("PdfOcr.InvalidPages");
            return false;
        }

        // Both ends must lie in 1..pageCount. Checking bounds before order means ("0", "0")
        // reports bounds, not order.
        if (from < 1 || to < 1 || from > pageCount || to > pageCount)
        {
            error = Localizer.Tf("PdfOcr.PageBounds", pageCount);
            return false;
        }

        // Equal ends are allowed, so a single page such as ("4", "4") passes.
        if (from > to)
        {
            error = Localizer.T("PdfOcr.FromAfterTo");
            return false;
        }

        return true;
    }

    public sealed record Result(int FromPage, int ToPage);

    /// <summary>
    /// Shows the range prompt. Null when cancelled or when <paramref name="pageCount"/>
    /// is not positive.
    /// </summary>
    public static async Task<Result?> ShowAsync(Window owner, int pageCount)
    {
        // Guards against a count with no valid range at all; the dialog is never shown.
        if (pageCount <= 0)
        {
            return null;
        }

        // Pre-filled so that confirming without edits covers every page, 1 through the page count.
        var fromBox = new TextBox { Text = "1", Width = 80, PlaceholderText = Localizer.T("PdfOcr.From") };
        var toBox = new TextBox { Text = DefaultToPage(pageCount).ToString(), Width = 80, PlaceholderText = Localizer.T("PdfOcr.ToUpper") };
        var validation = new TextBlock
        {
            Foreground = Brushes.IndianRed,
            FontSize = 12,
            IsVisible = false,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        // Set only by Finish after validation passes; cancel and window close leave it false.
        var confirmed = false;
        var dialog = new Window
        {
            Title = Localizer.T("PdfOcr.Title"),
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };

        // Validation failures keep the window open and show the message from TryParseRange.
        void Finish()
        {
            if (!TryParseRange(fromBox.Text, toBox.Text, pageCount, out var from, out var to, out var error))
            {
                validation.Text = error;
                validation.IsVisible = true;
                return;
            }

            confirmed = true;
            // The result travels in the window's Tag and is read back after ShowDialog returns.
            dialog.Tag = new Result(from, to);
            dialog.Close();
        }

        var ok = new Button { Content = Localizer.T("Dialog.Ok"), MinWidth = 88, Padding = new Avalonia.Thickness(16, 8), IsDefault = true };
        ok.Click += (_, _) => Finish();
        var cancel = new Button { Content = Localizer.T("Dialog.Cancel"), MinWidth = 88, Padding = new Avalonia.Thickness(16, 8), IsCancel = true };
        cancel.Click += (_, _) => dialog.Close();
        // Enter is handled on key release in either box and runs the same validation as OK.
        fromBox.KeyUp += (_, e) => { if (e.Key == Key.Enter) Finish(); };
        toBox.KeyUp += (_, e) => { if (e.Key == Key.Enter) Finish(); };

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
                        // Picks the singular intro for one page, or the formatted many-pages
                        // message with the count.
                        Text = pageCount == 1
                            ? Localizer.T("PdfOcr.OnePage")
                            : Localizer.Tf("PdfOcr.ManyPages", pageCount),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        FontSize = 14
                    },
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = Localizer.T("PdfOcr.From"),
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            fromBox,
                            new TextBlock
                            {
                                Text = Localizer.T("PdfOcr.To"),
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            toBox,
                            new TextBlock
                            {
                                Text = $"(1–{pageCount})",
                                VerticalAlignment = VerticalAlignment.Center,
                                Opacity = 0.7
                            }
                        }
                    },
                    validation,
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children = { cancel, ok }
                    }
                }
            }
        };

        await dialog.ShowDialog(owner);
        // Both the flag and a Result in Tag are needed; otherwise the caller gets null.
        return confirmed && dialog.Tag is Result r ? r : null;
    }
}
