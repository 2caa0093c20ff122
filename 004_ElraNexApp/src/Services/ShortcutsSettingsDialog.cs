/*
 * Shows a modal dialog that lists every shortcut from the catalog, grouped under section headings,
 * with its current key gesture. Each row can record a new gesture or reset to the default. A
 * working shortcut map, built from the caller's overrides, is replaced on every edit, and all
 * rows' labels are refreshed from it. While a row is capturing, a tunnelling key handler on the
 * window turns the next Ctrl/Shift/Alt combination into a gesture. Key conflicts need user
 * confirmation before they are stored. Apply returns the map's overrides, while Cancel or closing
 * the window returns null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElraNex.Core.Settings;
using CoreLocalizerT = ElraNex.Core.Localization.CoreLocalizer;
using LocalizerApp = ElraNex.App.Localization.Localizer;

namespace ElraNex.App.Services;

/// <summary>Dialog for editing keyboard shortcuts (click field, then press keys to record).</summary>
internal static class ShortcutsSettingsDialog
{
    /// <summary>Shows the dialog. Returns null if cancelled; otherwise the new override dictionary (may be empty).</summary>
    public static async Task<IReadOnlyDictionary<string, string>?> ShowAsync(
        Window owner,
        IReadOnlyDictionary<string, string>? currentOverrides = null)
    {
        // Working copy of the bindings. Every edit below assigns the map returned by Assign, Reset
        // or ResetAll back to this variable, and the local functions and handlers all read this
        // variable.
        var map = KeyboardShortcutMap.Resolve(currentOverrides);
        var confirmed = false;
        IReadOnlyDictionary<string, string>? result = null;
        // Row gesture labels keyed by shortcut id, so RefreshLabels can redraw every row after an
        // edit; one edit can change another row's binding, for example when a conflict is
        // accepted.
        var gestureLabels = new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        // Id of the row waiting for a key press; null means no capture is in progress and key
        // presses pass through normally.
        string? capturingId = null;
        // Created later than the row handlers that use it, so those handlers and StopCapture
        // null-check it.
        TextBlock? captureHint = null;

        var dialog = new Window
        {
            Title = LocalizerApp.T("Shortcut.Title"),
            Width = 640,
            Height = 560,
            CanResize = true,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };

        void RefreshLabels()
        {
            foreach (var (id, label) in gestureLabels)
                label.Text = GestureText(id);
        }

        string GestureText(string id)
        {
            // A binding with no gesture shows the localized unbound text instead of an empty
            // string.
            var gest = map.Get(id);
            return gest.IsUnbound ? LocalizerApp.T("Shortcut.Unbound") : gest.ToDisplayString();
        }

        void StopCapture()
        {
            capturingId = null;
            if (captureHint is not null)
                captureHint.IsVisible = false;
        }

        async Task CommitGestureAsync(string id, KeyGestureSpec gesture)
        {
            // other is the id that already holds this gesture. The user must agree before the
            // gesture is stored with allowConflict set.
            if (map.TryFindConflict(gesture, id, out var other))
            {
                var def = KeyboardShortcutCatalog.Find(other!);
                // If the catalog has no entry for the conflicting id, the raw id is shown.
                var otherName = def is not null ? LabelFor(def) : other!;
                // ConfigureAwait(true) resumes on the UI thread, which the map update and label
                // refresh need.
                var yes = await ConfirmDialog.ShowYesNoAsync(
                    dialog,
                    LocalizerApp.Tf("Shortcut.ConflictMessage", gesture.ToDisplayString(), otherName),
                    LocalizerApp.T("Shortcut.ConflictTitle"),
                    LocalizerApp.T("Shortcut.ConflictYes"),
                    LocalizerApp.T("Shortcut.ConflictNo"),
                    440).ConfigureAwait(true);
                // Declining returns before StopCapture, so the same row keeps capturing and the
                // user can press another combination.
                if (!yes)
                    return;
                map = map.Assign(id, gesture, allowConflict: true, out _);
            }
            else
            {
                map = map.Assign(id, gesture, allowConflict: false, out _);
            }

            RefreshLabels();
            StopCapture();
        }

        void OnDialogKeyDown(object? _, KeyEventArgs e)
        {
            // Outside capture mode, keys are left alone for normal dialog use.
            if (capturingId is null) return;

            // Pressing only Ctrl, Shift or Alt is swallowed without ending capture, so the user
            // can keep holding it and then press the main key.
            if (IsModifierKey(e.Key))
            {
                e.Handled = true;
                return;
            }

            // Escape ends capture without changing the binding.
            if (e.Key == Key.Escape)
            {
                StopCapture();
                e.Handled = true;
                return;
            }

            var control = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            var alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
            // Unmodified keys are ignored, so a gesture always has at least one of Ctrl, Shift or
            // Alt.
            if (!control && !shift && !alt)
            {
                e.Handled = true;
                return;
            }

            // The id is copied here because CommitGestureAsync clears capturingId through
            // StopCapture.
            var id = capturingId!;
            // For example, Ctrl+Shift+S gives KeyGestureSpec(true, true, false, "S"), with the key
            // stored by its enum name.
            var gesture = new KeyGestureSpec(control, shift, alt, e.Key.ToString());
            e.Handled = true;
            // Fire-and-forget, because a key handler cannot await. The conflict prompt runs after
            // this handler returns.
            _ = CommitGestureAsync(id, gesture);
        }

        var rows = new StackPanel { Spacing = 10 };

        KeyboardShortcutSection? lastSection = null;
        foreach (var def in KeyboardShortcutCatalog.All)
        {
            // A heading is added whenever the section changes from the previous definition.
            // Catalog entries of one section appear under a single heading only when they are
            // listed next to each other.
            if (lastSection != def.Section)
            {
                lastSection = def.Section;
                rows.Children.Add(new TextBlock
                {
                    Text = SectionTitle(def.Section),
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    Margin = new Thickness(0, 8, 0, 2)
                });
            }

            var labelWidth = new TextBlock { Text = LabelFor(def), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            var gestureLabel = new TextBlock
            {
                Text = GestureText(def.Id),
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Consolas, Menlo, monospace"),
                FontSize = 13,
                MinWidth = 140
            };
            gestureLabels[def.Id] = gestureLabel;

            var changeBtn = new Button
            {
                Content = LocalizerApp.T("Shortcut.Change"),
                MinWidth = 88,
                Padding = new Thickness(10, 4)
            };

            var resetBtn = new Button
            {
                Content = LocalizerApp.T("Shortcut.Reset"),
                MinWidth = 88,
                Padding = new Thickness(10, 4)
            };

            var capturedId = def.Id;
            changeBtn.Click += (_, _) =>
            {
                // Clicking Change on another row moves capture to that row and relabels the hint.
                capturingId = capturedId;
                if (captureHint is not null)
                {
                    captureHint.Text = LabelFor(def) + " — " + LocalizerApp.T("Shortcut.CaptureHint");
                    captureHint.IsVisible = true;
                }
            };

            resetBtn.Click += (_, _) =>
            {
                // Reset also stops any capture in progress, even one started on a different row.
                map = map.Reset(capturedId, out _);
                RefreshLabels();
                StopCapture();
            };

            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                ColumnSpacing = 8
            };
            row.Children.Add(Col(0, labelWidth));
            row.Children.Add(Col(1, gestureLabel));
            row.Children.Add(Col(2, changeBtn));
            row.Children.Add(Col(3, resetBtn));
            rows.Children.Add(row);
        }

        captureHint = new TextBlock
        {
            Text = LocalizerApp.T("Shortcut.CaptureHint"),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            IsVisible = false,
            Margin = new Thickness(0, 0, 0, 4)
        };

        var resetAllBtn = new Button
        {
            Content = LocalizerApp.T("Shortcut.ResetAll"),
            MinWidth = 120,
            Padding = new Thickness(12, 6)
        };
        resetAllBtn.Click += (_, _) =>
        {
            map = map.ResetAll(out _);
            RefreshLabels();
            StopCapture();
        };

        var okBtn = new Button
        {
            Content = LocalizerApp.T("Shortcut.Apply"),
            MinWidth = 100,
            Padding = new Thickness(16, 8),
            IsDefault = true
        };
        var cancelBtn = new Button
        {
            Content = LocalizerApp.T("Shortcut.Cancel"),
            MinWidth = 100,
            Padding = new Thickness(16, 8),
            IsCancel = true
        };
        okBtn.Click += (_, _) =>
        {
            // Only this path sets confirmed. Cancel, Escape and the window's close button all
            // leave it false, so the caller gets null.
            confirmed = true;
            result = map.ToOverrides();
            dialog.Close();
        };
        cancelBtn.Click += (_, _) => dialog.Close();

        var scroll = new ScrollViewer
        {
            Content = rows,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Margin = new Thickness(0, 12, 0, 0)
        };
        buttons.Children.Add(resetAllBtn);
        buttons.Children.Add(cancelBtn);
        buttons.Children.Add(okBtn);
        // DockPanel docks children in the order they are added: buttons at the bottom, then the
        // hint at the top, then the title below the hint. The scroll viewer, added last, fills the
        // remaining space.
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(captureHint, Dock.Top);

        var title = new TextBlock
        {
            Text = LocalizerApp.T("Shortcut.Title"),
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(title, Dock.Top);

        dialog.Content = new Border
        {
            Padding = new Thickness(20),
            Child = new DockPanel
            {
                LastChildFill = true,
                Children =
                {
                    buttons,
                    captureHint,
                    title,
                    scroll
                }
            }
        };

        // Tunnel routing lets the window see key presses before the focused button or scroll
        // viewer does, so a captured combination is not also handled by that control.
        dialog.AddHandler(InputElement.KeyDownEvent, OnDialogKeyDown, RoutingStrategies.Tunnel);

        await dialog.ShowDialog(owner);
        // result can be an empty dictionary when every binding is at its default; that is still a
        // confirmed result, distinct from null.
        return confirmed ? result : null;
    }

    /// <summary>
    /// Sets the Grid column on the child and returns it, so rows can be filled inline.
    /// </summary>
    internal static Control Col(int col, Control child)
    {
        Grid.SetColumn(child, col);
        return child;
    }

    internal static string LabelFor(KeyboardShortcutDefinition def)
        => CoreLocalizerT.T(def.LabelKey);

    /// <summary>
    /// Sections without a mapping here fall back to the enum member's name.
    /// </summary>
    internal static string SectionTitle(KeyboardShortcutSection section) => section switch
    {
        KeyboardShortcutSection.Document => CoreLocalizerT.T("Shortcut.Section.Document"),
        KeyboardShortcutSection.Sheet => CoreLocalizerT.T("Shortcut.Section.Sheet"),
        KeyboardShortcutSection.Text => CoreLocalizerT.T("Shortcut.Section.Text"),
        KeyboardShortcutSection.Formula => CoreLocalizerT.T("Shortcut.Section.Formula"),
        KeyboardShortcutSection.Favorites => CoreLocalizerT.T("Shortcut.Section.Favorites"),
        _ => section.ToString()
    };

    /// <summary>
    /// These keys never complete a capture; the key handler waits for a non-modifier key instead.
    /// </summary>
    internal static bool IsModifierKey(Key key)
        => key is Key.Clear or Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin;

}
