/*
 * Builds one preferences form and shows it either as a modal window owned by another window
 * (ShowAsync) or as an overlay inside a host panel (ShowOverlayAsync). Both entry points hand
 * BuildForm a confirm callback that receives a Result and a cancel callback, and turn these into
 * the returned Result or null. BuildForm normalizes the incoming values, builds the controls from
 * them, and on Apply reads the controls back, normalizes again and reports a Result.
 * MaxDialogHeight caps the form's height in both hosts, so the fields scroll while the
 * Cancel/Apply row stays pinned below them; WithStepper and Step give the numeric fields explicit
 * −/+ buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ElraNex.Core.Localization;
using ElraNex.Core.Settings;
using System;
using System.Threading.Tasks;

namespace ElraNex.App.Services;

/// <summary>
/// Modal dialog for user preferences: character font size, formula line spacing, visible toolbar sections,
/// interface language and a few optional extras.
/// </summary>
internal static class SettingsDialog
{
    /// <summary>
    /// Resolves to a Result only when Apply is pressed; Cancel, the window's close button and a
    /// successful import all resolve to null.
    /// </summary>
    public static async Task<Result?> ShowAsync(
        Window owner,
        double characterFontSize,
        double formulaLineSpacing,
        ToolbarFirstLevelVisibility? firstLevelBar = null,
        string? uiLanguage = null,
        Func<Window, Task>? onExport = null,
        Func<Window, Task<bool>>? onImport = null,
        bool? graffettaEnabled = null,
        EditionPreviewMode? editionPreview = null)
    {
        // Written only by the confirm callback below, so any other way of closing the window
        // leaves it null.
        Result? result = null;
        var dialog = new Window
        {
            Title = global::ElraNex.App.Localization.Localizer.T("Settings.Title"),
            Width = 520,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };

        // Never tall enough to drag the OK/Cancel buttons off screen on small displays — the form scrolls.
        var screen = owner.Screens?.ScreenFromWindow(owner);
        if (screen is not null)
        {
            // The working area divided by the scaling gives the height in layout units; the 0.1
            // floor keeps a zero scaling from dividing by zero. Example: 1080 at scaling 1.5 gives
            // 720, capped to 648.
            dialog.MaxHeight = MaxDialogHeight(screen.WorkingArea.Height / Math.Max(0.1, screen.Scaling));
        }

        // No heading inside the form because the window title already shows it; the dialog itself
        // is passed so the export and import handlers receive a window.
        dialog.Content = new Border
        {
            Padding = new Thickness(24),
            Child = BuildForm(characterFontSize, formulaLineSpacing, firstLevelBar, uiLanguage, false, dialog,
                graffettaEnabled, editionPreview, onExport, onImport,
                value =>
                {
                    result = value;
                    dialog.Close();
                },
                () => dialog.Close())
        };

        // Awaits until the window closes, so result is read only after the callbacks have had
        // their chance to set it.
        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// The preferences dialog embedded as an overlay modal of <paramref name="host"/>: the same form as a
    /// 600 px panel, height-clamped and scrollable.
    /// </summary>
    public static Task<Result?> ShowOverlayAsync(
        Panel host,
        double characterFontSize,
        double formulaLineSpacing,
        ToolbarFirstLevelVisibility? firstLevelBar = null,
        string? uiLanguage = null,
        Func<Window, Task>? onExport = null,
        Func<Window, Task<bool>>? onImport = null,
        EditionPreviewMode? editionPreview = null)
    {
        // Captured by the resize handler; it stays null until the overlay calls the factory, hence
        // the null-conditional call there.
        Control? form = null;
        // Subscribed before the overlay opens so that every host resize while it is shown
        // re-clamps the form's height.
        host.SizeChanged += OnHostSizeChanged;

        // The factory receives the overlay's completion callback: Apply completes it with the
        // Result, Cancel and a successful import complete it with null.
        var task = global::ElraNex.App.Services.BrowserOverlay.ShowAsync<Result?>(host, complete =>
        {
            // The heading is included because the overlay has no title bar, and no Graffetta value
            // is passed, so that checkbox and its section never appear here.
            form = BuildForm(characterFontSize, formulaLineSpacing, firstLevelBar, uiLanguage, true, null,
                null, editionPreview, onExport, onImport,
                value => complete(value),
                () => complete(null));
            return form;
        }, 600, null, 2000, null);

        // Applies the clamp once right away instead of waiting for the first resize; it does
        // nothing if the form has not been built yet.
        OnHostSizeChanged(null, null);
        // Unsubscribes once the overlay finishes. The continuation runs on the thread pool, so the
        // removal is posted back to the UI thread; the continuation task itself is discarded.
        _ = task.ContinueWith(
            _ => Avalonia.Threading.Dispatcher.UIThread.Post(() => host.SizeChanged -= OnHostSizeChanged),
            TaskScheduler.Default);
        return task;

        // Example: a host 800 high gives MaxDialogHeight 720, minus 48 for the two margins, so the
        // form is capped at 672.
        void OnHostSizeChanged(object? sender, SizeChangedEventArgs? e)
        {
            // The panel leaves a 24 px margin on each side, like the dialog's screen inset.
            form?.SetValue(Layoutable.MaxHeightProperty,
                MaxDialogHeight(host.Bounds.Height) - 48, BindingPriority.LocalValue);
        }
    }

    /// <summary>
    /// Returns a DockPanel whose bottom row holds Cancel and Apply and whose remaining space holds
    /// the scrolling fields. The form never closes anything itself: it calls onConfirm with a
    /// Result or onCancel, and the caller decides what closing means.
    /// </summary>
    private static Control BuildForm(double characterFontSize, double formulaLineSpacing,
        ToolbarFirstLevelVisibility? firstLevelBar, string? uiLanguage, bool includeHeading, Window? dialogWindow,
        bool? graffettaEnabled, EditionPreviewMode? editionPreview,
        Func<Window, Task>? onExport, Func<Window, Task<bool>>? onImport,
        Action<Result> onConfirm, Action onCancel)
    {
        // Normalized before they reach the NumericUpDown controls, which start from these values.
        characterFontSize = DisplaySettings.NormalizeCharacterFontSize(characterFontSize);
        formulaLineSpacing = DisplaySettings.NormalizeFormulaLineSpacing(formulaLineSpacing);
        var bar = ToolbarFirstLevelVisibility.Normalize(firstLevelBar);
        var languagePreference = AppLanguages.NormalizePreference(uiLanguage);
        // A missing preview preference is treated as Automatic, the first entry in the preview
        // list.
        var previewPreference = editionPreview ?? EditionPreviewMode.Automatic;
        // The edition preview choice is offered only when premium access allows it.
        var hasPreviewOption = PremiumAccess.AllowEditionPreview;

        // The 8–24 range must match the "8–24" hint passed to Labeled further down.
        var fontSizeBox = new NumericUpDown
        {
            Value = (decimal)characterFontSize,
            Minimum = 8,
            Maximum = 24,
            Increment = 1,
            FormatString = "0",
            MinWidth = 120,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // The 1–10 range must match the "1–10" hint passed to Labeled further down.
        var spacingBox = new NumericUpDown
        {
            Value = (decimal)formulaLineSpacing,
            Minimum = 1,
            Maximum = 10,
            Increment = 1,
            FormatString = "0",
            MinWidth = 120,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var languageBox = new ComboBox
        {
            MinWidth = 220,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Each endonym is shown untranslated with a localized "System default" entry first; the tag carries
        // the stored preference token.
        var languageOptions = new (string Preference, string Label)[]
        {
            ("system", global::ElraNex.App.Localization.Localizer.T("Settings.LanguageSystem")),
            ("it", "Italiano"),
            ("en", "English"),
            ("fr", "Français"),
            ("es", "Español")
        };
        foreach (var (preference, label) in languageOptions)
        {
            // The Tag holds the preference token that confirm reads back.
            languageBox.Items.Add(new ComboBoxItem { Content = label, Tag = preference });
        }
        // FindIndex returns −1 when the normalized preference is not one of the five tokens; the
        // check below then selects "system" at index 0.
        languageBox.SelectedIndex = Array.FindIndex(languageOptions, o => o.Preference == languagePreference);
        if (languageBox.SelectedIndex < 0)
        {
            languageBox.SelectedIndex = 0;
        }

        ComboBox? editionPreviewBox = null;
        // When the preview is not allowed, the box stays null, so confirm reports no preview
        // choice and the field is not added to the form.
        if (hasPreviewOption)
        {
            editionPreviewBox = new ComboBox
            {
                MinWidth = 280,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            var previewOptions = new (EditionPreviewMode Mode, string Label)[]
            {
                (EditionPreviewMode.Automatic, global::ElraNex.App.Localization.Localizer.T("Settings.EditionPreviewAuto")),
                (EditionPreviewMode.StoreComplimentary, global::ElraNex.App.Localization.Localizer.T("Settings.EditionPreviewStoreComplimentary")),
                (EditionPreviewMode.StoreLocked, global::ElraNex.App.Localization.Localizer.T("Settings.EditionPreviewStoreLocked")),
                (EditionPreviewMode.Premium, global::ElraNex.App.Localization.Localizer.T("Settings.EditionPreviewPremium"))
            };
            foreach (var (mode, previewLabel) in previewOptions)
            {
                editionPreviewBox.Items.Add(new ComboBoxItem { Content = previewLabel, Tag = mode });
            }
            // An unmatched mode falls back to index 0, which is Automatic.
            editionPreviewBox.SelectedIndex = Array.FindIndex(previewOptions, o => o.Mode == previewPreference);
            if (editionPreviewBox.SelectedIndex < 0)
            {
                editionPreviewBox.SelectedIndex = 0;
            }
        }

        // Each checkbox starts from the normalized toolbar visibility, so unknown or missing input
        // shows whatever Normalize returns.
        var chkBase = Check(global::ElraNex.App.Localization.Localizer.T("Settings.Bar.Base"), bar.Base);
        var chkGreek = Check(global::ElraNex.App.Localization.Localizer.T("Settings.Bar.Greek"), bar.Greek);
        var chkLog = Check(global::ElraNex.App.Localization.Localizer.T("Settings.Bar.Log"), bar.Log);
        var chkTrig = Check(global::ElraNex.App.Localization.Localizer.T("Settings.Bar.Trig"), bar.Trig);
        var chkAnalysis = Check(global::ElraNex.App.Localization.Localizer.T("Settings.Bar.Analysis"), bar.Analysis);
        var chkSymbols = Check(global::ElraNex.App.Localization.Localizer.T("Settings.Bar.Symbols"), bar.Symbols);
        var chkLogic = Check(global::ElraNex.App.Localization.Localizer.T("Settings.Bar.Logic"), bar.Logic);
        var chkChemistry = Check(global::ElraNex.App.Localization.Localizer.T("Settings.Bar.Chemistry"), bar.Chemistry);
        var chkMatrix = Check(global::ElraNex.App.Localization.Localizer.T("Settings.Bar.Matrix"), bar.Matrix);
        var chkText = Check(global::ElraNex.App.Localization.Localizer.T("Settings.Bar.Text"), bar.Text);
        var chkDraw = Check(global::ElraNex.App.Localization.Localizer.T("Settings.Bar.Draw"), bar.Draw);
        var chkSignChart = Check(global::ElraNex.App.Localization.Localizer.T("Settings.Bar.SignChart"), bar.SignChart);
        var chkOcr = Check(global::ElraNex.App.Localization.Localizer.T("Settings.Bar.Ocr"), bar.Ocr);
        var chkLatex = Check(global::ElraNex.App.Localization.Localizer.T("Settings.Bar.LatexPreview"), bar.LatexPreview);
        // Graffetta is offered only when a value was passed in and the host is not a limited one.
        var chkGraffetta = graffettaEnabled is not null && !AppHost.IsLimitedHost
            ? Check(global::ElraNex.App.Localization.Localizer.T("Settings.Graffetta"), graffettaEnabled.Value)
            : null;

        // OCR is listed only on hosts that support it.
        var barDocBox = new WrapPanel();
        // Text, Draw and SignChart are always listed; the OCR checkbox is still created on other
        // hosts, but it is never shown and never read there.
        barDocBox.Children.Add(chkText);
        barDocBox.Children.Add(chkDraw);
        barDocBox.Children.Add(chkSignChart);
        if (AppHost.SupportsOcr)
        {
            barDocBox.Children.Add(chkOcr);
        }

        // Import/Export buttons appear only when the caller provides their handlers.
        Button? exportButton = null;
        Button? importButton = null;
        var transferBox = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        if (onExport is not null)
        {
            exportButton = new Button
            {
                Content = global::ElraNex.App.Localization.Localizer.T("Settings.Export"),
                Padding = new Thickness(12, 6)
            };
            // Disabling the button while the handler runs keeps repeated clicks from starting
            // overlapping exports; finally re-enables it even if the handler throws.
            exportButton.Click += async (_, _) =>
            {
                exportButton.IsEnabled = false;
                try
                {
                    await onExport(dialogWindow!);
                }
                finally
                {
                    exportButton.IsEnabled = true;
                }
            };
            transferBox.Children.Add(exportButton);
        }
        if (onImport is not null)
        {
            importButton = new Button
            {
                Content = global::ElraNex.App.Localization.Localizer.T("Settings.Import"),
                Padding = new Thickness(12, 6)
            };
            // If onImport throws, the button is re-enabled, the exception leaves this handler and
            // the form stays open.
            importButton.Click += async (_, _) =>
            {
                importButton.IsEnabled = false;
                bool imported;
                try
                {
                    imported = await onImport(dialogWindow!);
                }
                finally
                {
                    importButton.IsEnabled = true;
                }
                // After a successful import the dialog closes without applying its fields.
                if (imported)
                {
                    // onCancel closes the window or completes the overlay with null, so the caller
                    // receives no Result after an import.
                    onCancel();
                }
            };
            transferBox.Children.Add(importButton);
        }

        var okButton = new Button
        {
            Content = global::ElraNex.App.Localization.Localizer.T("Settings.Apply"),
            MinWidth = 100,
            Padding = new Thickness(16, 8),
            IsDefault = true
        };
        var cancelButton = new Button
        {
            Content = global::ElraNex.App.Localization.Localizer.T("Settings.Cancel"),
            MinWidth = 100,
            Padding = new Thickness(16, 8),
            IsCancel = true
        };

        // Reads every control back into a Result and passes it to onConfirm; nothing is applied
        // here.
        void confirm()
        {
            // An emptied numeric box has a null Value; 12 and 4 are used then, and both values are
            // normalized again below.
            var selectedFontSize = fontSizeBox.Value ?? 12;
            var selectedSpacing = spacingBox.Value ?? 4;
            // Any selection without a string tag is stored as "system".
            var selectedLanguage = (languageBox.SelectedItem as ComboBoxItem)?.Tag is string tag
                ? AppLanguages.NormalizePreference(tag)
                : "system";
            // Graph is always reported as false, and the whole set goes through Normalize again
            // before it is returned.
            var firstLevelBar = ToolbarFirstLevelVisibility.Normalize(new ToolbarFirstLevelVisibility
            {
                Base = chkBase.IsChecked == true,
                Greek = chkGreek.IsChecked == true,
                Log = chkLog.IsChecked == true,
                Trig = chkTrig.IsChecked == true,
                Analysis = chkAnalysis.IsChecked == true,
                Symbols = chkSymbols.IsChecked == true,
                Logic = chkLogic.IsChecked == true,
                Chemistry = chkChemistry.IsChecked == true,
                Matrix = chkMatrix.IsChecked == true,
                Text = chkText.IsChecked == true,
                Graph = false,
                Draw = chkDraw.IsChecked == true,
                SignChart = chkSignChart.IsChecked == true,
                // No UI on hosts without OCR: the stored value passes through untouched.
                Ocr = AppHost.SupportsOcr ? chkOcr.IsChecked == true : bar.Ocr,
                LatexPreview = chkLatex.IsChecked == true
            });
            // Stays null when the preview box was not built, so the Result then carries no preview
            // choice.
            EditionPreviewMode? selectedPreview = null;
            if ((editionPreviewBox?.SelectedItem as ComboBoxItem)?.Tag is EditionPreviewMode previewChoice)
            {
                selectedPreview = previewChoice;
            }
            // GraffettaEnabled is null when the checkbox was not offered, so callers can tell "not
            // offered" from "unchecked".
            onConfirm(new Result(
                DisplaySettings.NormalizeCharacterFontSize((double)selectedFontSize),
                DisplaySettings.NormalizeFormulaLineSpacing((double)selectedSpacing),
                firstLevelBar,
                selectedLanguage,
                chkGraffetta is null ? null : chkGraffetta.IsChecked == true,
                selectedPreview));
        }

        // Buttons: Cancel then Apply, right-aligned below the fields.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
            Margin = new Thickness(0, 12, 0, 0)
        };
        actions.Children.Add(cancelButton);
        actions.Children.Add(okButton);

        // Docked to the bottom so the buttons stay visible while the fields above them scroll.
        DockPanel.SetDock(actions, Dock.Bottom);

        // Fields — scrollable so the modal stays inside any display height, buttons pinned below.
        var stack = new StackPanel { Spacing = 14 };
        // Only the overlay asks for the heading, because the window variant shows the title in its
        // title bar.
        if (includeHeading)
        {
            stack.Children.Add(new TextBlock
            {
                Text = global::ElraNex.App.Localization.Localizer.T("Settings.Title"),
                FontSize = 16,
                FontWeight = FontWeight.SemiBold
            });
        }
        stack.Children.Add(new TextBlock
        {
            Text = global::ElraNex.App.Localization.Localizer.T("Settings.Intro"),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14
        });
        stack.Children.Add(Labeled(global::ElraNex.App.Localization.Localizer.T("Settings.Language"),
            global::ElraNex.App.Localization.Localizer.T("Settings.LanguageHint"), languageBox));
        if (editionPreviewBox is not null)
        {
            stack.Children.Add(Labeled(global::ElraNex.App.Localization.Localizer.T("Settings.EditionPreview"),
                global::ElraNex.App.Localization.Localizer.T("Settings.EditionPreviewHint"), editionPreviewBox));
        }
        // The range hint is appended in parentheses after the localized hint by Labeled.
        stack.Children.Add(Labeled(global::ElraNex.App.Localization.Localizer.T("Settings.FontSize"),
            global::ElraNex.App.Localization.Localizer.T("Settings.FontSizeHint"), WithStepper(fontSizeBox),
            "8–24"));
        stack.Children.Add(Labeled(global::ElraNex.App.Localization.Localizer.T("Settings.Spacing"),
            global::ElraNex.App.Localization.Localizer.T("Settings.SpacingHint"), WithStepper(spacingBox),
            "1–10"));
        var barFormulaBox = new WrapPanel();
        barFormulaBox.Children.Add(chkBase);
        barFormulaBox.Children.Add(chkGreek);
        barFormulaBox.Children.Add(chkLog);
        barFormulaBox.Children.Add(chkTrig);
        barFormulaBox.Children.Add(chkAnalysis);
        barFormulaBox.Children.Add(chkSymbols);
        barFormulaBox.Children.Add(chkLogic);
        barFormulaBox.Children.Add(chkChemistry);
        barFormulaBox.Children.Add(chkMatrix);
        stack.Children.Add(Section(
            global::ElraNex.App.Localization.Localizer.T("Settings.BarFormula"),
            global::ElraNex.App.Localization.Localizer.T("Settings.BarFormulaHint"),
            barFormulaBox));
        stack.Children.Add(Section(
            global::ElraNex.App.Localization.Localizer.T("Settings.BarDoc"),
            global::ElraNex.App.Localization.Localizer.T("Settings.BarDocHint"),
            barDocBox));
        stack.Children.Add(Section(
            global::ElraNex.App.Localization.Localizer.T("Settings.LatexPanel"),
            global::ElraNex.App.Localization.Localizer.T("Settings.LatexPanelHint"),
            chkLatex));
        if (chkGraffetta is not null)
        {
            stack.Children.Add(Section(
                global::ElraNex.App.Localization.Localizer.T("Settings.GraffettaSection"),
                global::ElraNex.App.Localization.Localizer.T("Settings.GraffettaHint"),
                chkGraffetta));
        }
        // The transfer section appears only when at least one of the import and export handlers
        // was supplied.
        if (transferBox.Children.Count > 0)
        {
            stack.Children.Add(Section(
                global::ElraNex.App.Localization.Localizer.T("Settings.Transfer"),
                global::ElraNex.App.Localization.Localizer.T("Settings.TransferHint"),
                transferBox));
        }

        // Horizontal scrolling is disabled so the WrapPanels wrap their checkboxes to the
        // available width instead of growing sideways.
        var scroll = new ScrollViewer
        {
            Content = new Border
            {
                // Leaves room for the vertical scrollbar so the fields' right edge clears it.
                Padding = new Thickness(0, 0, 12, 0),
                Child = stack
            },
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };

        // LastChildFill makes the last child, the scroll viewer, take the space left over; the
        // actions row must therefore be added before it.
        var root = new DockPanel { LastChildFill = true };
        root.Children.Add(actions);
        root.Children.Add(scroll);

        // Because of IsDefault and IsCancel, Enter and Escape raise these same Click events, so
        // the keyboard follows the same paths as the buttons.
        okButton.Click += (_, _) => confirm();
        cancelButton.Click += (_, _) => onCancel();

        return root;
    }

    /// <summary>
    /// Caps the dialog at 90% of the display height (with a floor so tiny windows don't compress it to
    /// nothing); an unknown or infinite height falls back to a fixed 720.
    /// </summary>
    internal static double MaxDialogHeight(double availableHeight) =>
        availableHeight > 0 && !double.IsInfinity(availableHeight)
            ? Math.Max(320, availableHeight * 0.9)
            : 720;

    /// <summary>
    /// Wraps a NumericUpDown in a horizontal row followed by − and + buttons and returns that row
    /// in place of the box.
    /// </summary>
    private static Control WithStepper(NumericUpDown box)
    {
        // The built-in spinner is hidden and replaced by explicit −/+ buttons.
        box.ShowButtonSpinner = false;
        var stepper = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        stepper.Children.Add(box);
        // The minus glyph steps down by one increment and the plus glyph steps up by one.
        stepper.Children.Add(StepButton("−", -1));
        stepper.Children.Add(StepButton("+", +1));
        return stepper;

        Button StepButton(string glyph, int direction)
        {
            // ClickMode.Press fires on mouse-down, and IsTabStop false keeps keyboard focus on the
            // box rather than on the step buttons.
            var button = new Button
            {
                Content = glyph,
                ClickMode = ClickMode.Press,
                MinWidth = 36,
                Padding = new Thickness(8, 4),
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                IsTabStop = false
            };
            // Steps by the box's own Increment within its own Minimum and Maximum. Example: the
            // font box at 24 with + stays at 24; an empty font box with + becomes 8 + 1 = 9.
            button.Click += (_, _) => box.Value = Step(box.Value, direction * box.Increment,
                box.Minimum, box.Maximum);
            return button;
        }
    }

    /// <summary>
    /// One step of <paramref name="delta"/> from the current value (the minimum when empty), clamped to the
    /// given range.
    /// </summary>
    internal static decimal Step(decimal? value, decimal delta, decimal min, decimal max) =>
        Math.Clamp((value ?? min) + delta, min, max);

    /// <summary>
    /// The right and bottom margins space the checkboxes when a WrapPanel wraps them.
    /// </summary>
    private static CheckBox Check(string label, bool isChecked) => new()
    {
        Content = label,
        IsChecked = isChecked,
        Margin = new Thickness(0, 0, 16, 6),
        MinWidth = 96
    };

    /// <summary>
    /// Groups a title, a wrapped hint and an arbitrary body; unlike Labeled, it has no range
    /// suffix.
    /// </summary>
    private static Control Section(string title, string hint, Control body)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 13, Opacity = 0.85 });
        stack.Children.Add(new TextBlock { Text = hint, FontSize = 12, Opacity = 0.65, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(body);
        return stack;
    }

    /// <summary>
    /// Example: a hint followed by rangeHint "1–10" is shown as the hint text with " (1–10)"
    /// appended; with no rangeHint, only the hint is shown.
    /// </summary>
    private static Control Labeled(string label, string hint, Control input, string? rangeHint = null)
    {
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(new TextBlock { Text = label, FontSize = 13, Opacity = 0.85 });
        stack.Children.Add(new TextBlock { Text = rangeHint is null ? hint : $"{hint} ({rangeHint})", FontSize = 12, Opacity = 0.65, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(input);
        return stack;
    }

    /// <summary>
    /// The values confirmed in the form. The two nullable members are null when that option was not
    /// offered.
    /// </summary>
    public sealed record Result(double CharacterFontSize, double FormulaLineSpacing,
        ToolbarFirstLevelVisibility FirstLevelBar, string UiLanguage,
        bool? GraffettaEnabled = null, EditionPreviewMode? EditionPreview = null);
}
