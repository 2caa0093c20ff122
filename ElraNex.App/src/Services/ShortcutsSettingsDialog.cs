/*
 * Builds a keyboard-shortcut editor that runs either as its own OS window or as an overlay inside
 * an app panel, with both entry points sharing one session built by CreateSession. The session
 * resolves a shortcut map from the given overrides and shows a row per catalog entry with Change
 * and Reset buttons. Its key filter, which the host must feed key-down events, turns the next
 * modifier-plus-key press into a gesture while a Change is pending. Conflicting gestures go
 * through a host-specific yes/no prompt. Apply hands the map's overrides to the host as the
 * result; Cancel yields null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElraNex.App;
using ElraNex.App.Localization;
using ElraNex.Core.Localization;
using ElraNex.Core.Settings;

namespace ElraNex.App.Services;

/// <summary>
/// Both public entry points differ only in hosting; the editing logic lives in CreateSession.
/// </summary>
internal static class ShortcutsSettingsDialog
{
    /// <summary>OS window (hosted dialogs). Returns changed overrides or null if cancelled.</summary>
    public static async Task<IReadOnlyDictionary<string, string>?> ShowAsync(
        Window owner,
        IReadOnlyDictionary<string, string>? currentOverrides = null)
    {
        // Stays null unless Apply runs, so closing the window by any other means returns null.
        IReadOnlyDictionary<string, string>? result = null;
        var dialog = new Window
        {
            Title = Localizer.T("Shortcut.Title"),
            Width = 640,
            Height = 560,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        var session = CreateSession(
            currentOverrides,
            async (message, title, yes, no) =>
                await ConfirmDialog.ShowYesNoAsync(dialog, message, title, yes, no, width: 440).ConfigureAwait(true),
            overrides =>
            {
                // The result is stored before Close so it is set by the time ShowDialog completes.
                result = overrides;
                dialog.Close();
            },
            () => dialog.Close(),
            maxBodyHeight: null);

        dialog.Content = new Border
        {
            Padding = new Thickness(20),
            Child = session.Root,
        };

        // Tunnel routing lets the window see key presses before focused children, so a captured
        // key (or a swallowed plain key such as Enter) is marked handled and does not also press a
        // button.
        dialog.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (session.TryHandleCaptureKey(e))
                e.Handled = true;
        }, RoutingStrategies.Tunnel);

        // Completes only after the window closes, via Apply, Cancel or the window frame.
        await dialog.ShowDialog(owner).ConfigureAwait(true);
        return result;
    }

    /// <summary>In-app overlay dialog. Returns changed overrides or null if cancelled.</summary>
    public static Task<IReadOnlyDictionary<string, string>?> ShowOverlayAsync(
        Panel host,
        IReadOnlyDictionary<string, string>? currentOverrides = null)
    {
        // Declared outside so the key filter below can reach it; until the content factory runs it
        // is null, and `?.` with `== true` makes the filter report false.
        Session? session = null;

        return BrowserOverlay.ShowAsync<IReadOnlyDictionary<string, string>?>(
            host,
            complete =>
            {
                // The overlay's completion callback doubles as both confirm (with overrides) and
                // cancel (with null).
                session = CreateSession(
                    currentOverrides,
                    (message, title, yes, no) =>
                        ConfirmDialog.ShowYesNoOverlayAsync(host, message, title, yes, no, width: 440),
                    overrides => complete(overrides),
                    () => complete(null),
                    maxBodyHeight: 420);

                return session.Root;
            },
            680,
            null,
            2000,
            e => session?.TryHandleCaptureKey(e) == true);
    }

    private static Session CreateSession(
        IReadOnlyDictionary<string, string>? currentOverrides,
        Func<string, string, string, string, Task<bool>> askConflictAsync,
        Action<IReadOnlyDictionary<string, string>> onConfirm,
        Action onCancel,
        double? maxBodyHeight)
    {
        // Maps a section to its localized heading, falling back to the enum name for any unlisted
        // value.
        static string SectionTitle(KeyboardShortcutSection section) => section switch
        {
            KeyboardShortcutSection.Document => CoreLocalizer.T("Shortcut.Section.Document"),
            KeyboardShortcutSection.Sheet => CoreLocalizer.T("Shortcut.Section.Sheet"),
            KeyboardShortcutSection.Text => CoreLocalizer.T("Shortcut.Section.Text"),
            KeyboardShortcutSection.Formula => CoreLocalizer.T("Shortcut.Section.Formula"),
            KeyboardShortcutSection.Favorites => CoreLocalizer.T("Shortcut.Section.Favorites"),
            _ => section.ToString(),
        };

        // The single working copy of the shortcuts; every closure below reads it, and Assign,
        // Reset and ResetAll replace it with their returned map.
        var map = KeyboardShortcutMap.Resolve(currentOverrides);
        var gestureLabels = new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        // Non-null only while waiting for a key for that shortcut id; TryHandleCaptureKey ignores
        // keys when it is null.
        string? capturingId = null;
        // Assigned after the row loop, so the click handlers check for null before using it.
        TextBlock? captureHint = null;

        // Unbound shortcuts show a localized placeholder instead of an empty gesture string.
        string GestureText(string id)
        {
            var spec = map.Get(id);
            return spec.IsUnbound ? Localizer.T("Shortcut.Unbound") : spec.ToDisplayString();
        }

        // Every label is rewritten, not just the edited one, because a confirmed conflict can also
        // change another shortcut's binding.
        void RefreshLabels()
        {
            foreach (var (id, label) in gestureLabels)
                label.Text = GestureText(id);
        }

        void StopCapture()
        {
            capturingId = null;
            if (captureHint != null)
                captureHint.IsVisible = false;
        }

        // If the user declines the conflict prompt, the method returns before StopCapture, so
        // capture stays active and the next key press tries again.
        async Task ApplyCaptureAsync(string id, KeyGestureSpec gesture)
        {
            var reassignConflict = false;
            if (map.TryFindConflict(gesture, id, out var conflictId))
            {
                // Falls back to the raw id when the catalog has no definition for the conflicting
                // entry.
                var conflictDef = KeyboardShortcutCatalog.Find(conflictId!);
                var conflictLabel = conflictDef != null ? ShortcutLabel(conflictDef) : conflictId!;
                var reassign = await askConflictAsync(
                    Localizer.Tf("Shortcut.ConflictMessage", gesture.ToDisplayString(), conflictLabel),
                    Localizer.T("Shortcut.ConflictTitle"),
                    Localizer.T("Shortcut.ConflictYes"),
                    Localizer.T("Shortcut.ConflictNo")).ConfigureAwait(true);
                if (!reassign)
                    return;
                reassignConflict = true;
            }

            // The reassign flag is true only after the user agreed to take the gesture from the
            // conflicting shortcut.
            map = map.Assign(id, gesture, reassignConflict, out _);
            RefreshLabels();
            StopCapture();
        }

        Control Col(int col, Control child)
        {
            Grid.SetColumn(child, col);
            return child;
        }

        var list = new StackPanel { Spacing = 10 };
        KeyboardShortcutSection? lastSection = null;
        // A heading is emitted whenever the section differs from the previous entry's, so catalog
        // order Document, Document, Sheet yields two headings; interleaved sections would repeat a
        // heading.
        foreach (var def in KeyboardShortcutCatalog.All)
        {
            if (lastSection != def.Section)
            {
                lastSection = def.Section;
                list.Children.Add(new TextBlock
                {
                    Text = SectionTitle(def.Section),
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    Margin = new Thickness(0, 8, 0, 2),
                });
            }

            var gestureLabel = new TextBlock
            {
                Text = GestureText(def.Id),
                FontFamily = new FontFamily("Consolas, Menlo, monospace"),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 140,
            };
            // Registered so RefreshLabels can update this row after any map change.
            gestureLabels[def.Id] = gestureLabel;

            var capture = new Button
            {
                Content = Localizer.T("Shortcut.Change"),
                MinWidth = 88,
                Padding = new Thickness(10, 4),
            };
            var reset = new Button
            {
                Content = Localizer.T("Shortcut.Reset"),
                MinWidth = 88,
                Padding = new Thickness(10, 4),
            };

            // The handlers below use this id for the row they belong to.
            var capturedId = def.Id;
            capture.Click += (_, _) =>
            {
                // Starts capture for this row; clicking another row's Change simply retargets
                // capture.
                capturingId = capturedId;
                if (captureHint != null)
                {
                    captureHint.Text = $"{ShortcutLabel(def)} — {Localizer.T("Shortcut.CaptureHint")}";
                    captureHint.IsVisible = true;
                }
            };

            reset.Click += (_, _) =>
            {
                // Resets only this row's shortcut, then ends any pending capture.
                map = map.Reset(capturedId, out _);
                RefreshLabels();
                StopCapture();
            };

            list.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                ColumnSpacing = 8,
                Children =
                {
                    Col(0, new TextBlock
                    {
                        Text = ShortcutLabel(def),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap,
                    }),
                    Col(1, gestureLabel),
                    Col(2, capture),
                    Col(3, reset),
                },
            });
        }

        // Shared hint shown while capturing; Change clicks overwrite its text with the shortcut's
        // label.
        captureHint = new TextBlock
        {
            Text = Localizer.T("Shortcut.CaptureHint"),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            IsVisible = false,
            Margin = new Thickness(0, 0, 0, 4),
        };

        var resetAll = new Button
        {
            Content = Localizer.T("Shortcut.ResetAll"),
            MinWidth = 120,
            Padding = new Thickness(12, 6),
        };
        resetAll.Click += (_, _) =>
        {
            map = map.ResetAll(out _);
            RefreshLabels();
            StopCapture();
        };

        var apply = new Button
        {
            Content = Localizer.T("Shortcut.Apply"),
            MinWidth = 100,
            Padding = new Thickness(16, 8),
            IsDefault = true,
        };
        // Apply passes the current map's overrides, which each host returns as its result.
        apply.Click += (_, _) => onConfirm(map.ToOverrides());

        var cancel = new Button
        {
            Content = Localizer.T("Shortcut.Cancel"),
            MinWidth = 100,
            Padding = new Thickness(16, 8),
            IsCancel = true,
        };
        cancel.Click += (_, _) => onCancel();

        var scroller = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        // Only the overlay caps the list height (420); in the window the scroller fills the space
        // left by the docked parts.
        if (maxBodyHeight is { } maxH)
            scroller.MaxHeight = maxH;

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { resetAll, cancel, apply },
        };

        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(captureHint, Dock.Top);

        var title = new TextBlock
        {
            Text = Localizer.T("Shortcut.Title"),
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(title, Dock.Top);

        // DockPanel places children in order: the footer takes the bottom, then the hint and the
        // title stack at the top with the hint above the title, and the scroller, added last,
        // fills the remainder.
        var root = new DockPanel
        {
            LastChildFill = true,
            Children =
            {
                footer,
                captureHint,
                title,
                scroller,
            },
        };

        // Returns true for every key it consumes while capturing, so the host marks the event
        // handled.
        bool TryHandleCaptureKey(KeyEventArgs e)
        {
            if (capturingId == null)
                return false;

            // A lone modifier press neither captures nor ends capture, letting the user hold Ctrl
            // before pressing the key.
            if (IsModifierOnlyKey(e.Key))
                return true;

            // Escape cancels capture even when modifiers are held, since this check precedes the
            // modifier test.
            if (e.Key == Key.Escape)
            {
                StopCapture();
                return true;
            }

            var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            var alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
            var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            // A plain key such as A is swallowed but not accepted; capture waits for a
            // combination.
            if (!ctrl && !alt && !shift)
                return true;

            var id = capturingId!;
            // For example Ctrl+Shift+S becomes KeyGestureSpec(true, true, false, "S"), with the
            // key stored as its enum name.
            var gesture = new KeyGestureSpec(ctrl, shift, alt, e.Key.ToString());
            // Not awaited, because the conflict prompt may take a while; capture stays active
            // until ApplyCaptureAsync finishes.
            _ = ApplyCaptureAsync(id, gesture);
            return true;
        }

        return new Session { Root = root, TryHandleCaptureKey = TryHandleCaptureKey };
    }

    /// <summary>
    /// Resolves the definition's label key through the core localizer.
    /// </summary>
    internal static string ShortcutLabel(KeyboardShortcutDefinition def) =>
        CoreLocalizer.T(def.LabelKey);

    internal static string ShortcutSection(KeyboardShortcutSection section) => section switch
    {
        KeyboardShortcutSection.Document => CoreLocalizer.T("Shortcut.Section.Document"),
        KeyboardShortcutSection.Sheet => CoreLocalizer.T("Shortcut.Section.Sheet"),
        KeyboardShortcutSection.Text => CoreLocalizer.T("Shortcut.Section.Text"),
        KeyboardShortcutSection.Formula => CoreLocalizer.T("Shortcut.Section.Formula"),
        KeyboardShortcutSection.Favorites => CoreLocalizer.T("Shortcut.Section.Favorites"),
        _ => section.ToString(),
    };

    /// <summary>
    /// Treats these keys as modifier-only presses.
    /// </summary>
    internal static bool IsModifierOnlyKey(Key key) =>
        key is Key.Clear or Key.LWin or Key.RWin
            or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt;

    /// <summary>
    /// Places the child in a grid column and returns it for use inside a Children initializer.
    /// </summary>
    internal static Control Col(int col, Control child)
    {
        Grid.SetColumn(child, col);
        return child;
    }

    /// <summary>
    /// Pairs the built UI with its key filter so each host can show the root and route key events
    /// to the same session.
    /// </summary>
    private sealed class Session
    {
        public required Control Root { get; init; }
        public required Func<KeyEventArgs, bool> TryHandleCaptureKey { get; init; }
    }
}
