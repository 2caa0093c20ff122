/*
 * Shows a dialog as a dimmed overlay inside a host panel, then waits for a result. The content
 * builder gets a close callback. The first call to it, or Escape, completes the task, and Escape
 * gives default(T). Closing removes the overlay, unsubscribes the resize handler and puts focus
 * back on the control that had it before. The card is sized from the host bounds when shown and
 * again on every host resize.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace ElraNex.App.Services;

/// <summary>
/// Non-native overlay panel used where native popups can be unavailable or fragile.
/// </summary>
internal static class BrowserOverlay
{
    /// <param name="maxContentHeight">
    /// When set, wraps <paramref name="buildContent"/> in a vertical <see cref="ScrollViewer"/> with this max height so dialogs
    /// stay usable when the parent panel is short.
    /// </param>
    public static async Task<T> ShowAsync<T>(
        Panel host,
        Func<Action<T>, Control> buildContent,
        double maxWidth = 440,
        double? maxContentHeight = null,
        int zIndex = 2000,
        Func<KeyEventArgs, bool>? interceptKeyDown = null)
    {
        // Asynchronous continuations stop the awaiting caller from running inline inside Close
        // while a key or click handler is still on the stack.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        Control? previousFocus = null;
        var topLevel = TopLevel.GetTopLevel(host);
        if (topLevel != null)
        {
            // Focus is captured before the overlay is added, so Close can restore it.
            previousFocus = topLevel.FocusManager?.GetFocusedElement() as Control;
        }

        Border? overlay = null;
        EventHandler<SizeChangedEventArgs>? hostSizeHandler = null;

        void Close(T value)
        {
            // Only the first Close wins. Later calls return here, so removal, unsubscribing and
            // focus restore run once.
            if (!tcs.TrySetResult(value))
                return;

            if (overlay != null)
            {
                host.Children.Remove(overlay);
            }

            if (hostSizeHandler != null)
            {
                host.SizeChanged -= hostSizeHandler;
            }

            previousFocus?.Focus();
        }

        var innerContent = buildContent(Close);

        var hostSize = host.Bounds.Size;
        // Small when either dimension is above 0 but below 520. A zero size, such as a host not
        // yet laid out, counts as not small. For example, 480 by 900 is small, so the padding is
        // 14.
        var small = (hostSize.Width > 0 && hostSize.Width < 520)
            || (hostSize.Height > 0 && hostSize.Height < 520);
        var outerPad = small ? 14d : 24d;

        ScrollViewer? scroll = null;
        // The pattern excludes both null and non-positive heights.
        if (maxContentHeight is > 0)
        {
            scroll = new ScrollViewer
            {
                Content = innerContent,
                MaxHeight = maxContentHeight.Value,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
        }

        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#C8D0D8"), 1),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(outerPad),
            Margin = new Thickness(10),
            MaxWidth = maxWidth,
            MinWidth = Math.Min(320, maxWidth),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true,
            BoxShadow = new BoxShadows(new BoxShadow
            {
                Blur = 24,
                Spread = 0,
                OffsetY = 8,
                Color = Color.Parse("#40000000")
            }),
            Child = scroll ?? innerContent
        };

        void AdjustCardForHostSize()
        {
            var s = host.Bounds.Size;
            if (s.Width > 0)
            {
                // For example, with a host width of 400 and maxWidth of 440, hAvail is 380, so
                // MaxWidth becomes 380 and MinWidth 320. A 100-wide host still allows 120.
                var hAvail = Math.Max(120, s.Width - 20);
                card.MaxWidth = Math.Min(maxWidth, hAvail);
                card.MinWidth = Math.Min(Math.Min(320, maxWidth), hAvail);
            }

            if (s.Height > 0)
            {
                var vAvail = Math.Max(120d, s.Height - 20d);
                card.MaxHeight = vAvail;
                if (scroll is not null && maxContentHeight is > 0)
                {
                    // For example, with a height of 500, padding of 24 and maxContentHeight of
                    // 600, vAvail is 480, so the scroll limit is min(600, 480 - 48 - 2) = 430, and
                    // never less than 80.
                    scroll.MaxHeight = Math.Min(maxContentHeight.Value, Math.Max(80, vAvail - 2 * outerPad - 2));
                }
            }
        }

        AdjustCardForHostSize();

        hostSizeHandler = (_, _) => AdjustCardForHostSize();
        host.SizeChanged += hostSizeHandler;

        overlay = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#99000000"), 1),
            IsHitTestVisible = true,
            Focusable = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = zIndex,
            Child = card
        };

        overlay.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // The interceptor runs first. If it claims the key, Escape handling below is skipped.
            if (interceptKeyDown?.Invoke(e) == true)
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                Close(default!);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        host.Children.Add(overlay);

        // Focus goes to the first text or numeric input, or else to the focusable overlay, so
        // keyboard input and Escape reach the dialog.
        var focusTarget = FindFirstEditableFocusTarget(scroll ?? innerContent) ?? overlay;
        focusTarget.Focus(NavigationMethod.Unspecified);
        // The immediate call can run before the new tree is ready. The posted repeat tries again
        // after pending dispatcher work has run.
        Dispatcher.UIThread.Post(() => focusTarget.Focus(NavigationMethod.Unspecified), DispatcherPriority.Input);

        // The await resumes on the captured context, so callers continue on the UI thread.
        return await tcs.Task.ConfigureAwait(true);
    }

    private static Control? FindFirstEditableFocusTarget(Control root)
    {
        // Controls are checked in visual-tree enumeration order, and the first match is returned.
        foreach (var descendant in root.GetVisualDescendants().OfType<Control>())
        {
            if (descendant is TextBox or NumericUpDown)
                return descendant;
        }

        return null;
    }
}
