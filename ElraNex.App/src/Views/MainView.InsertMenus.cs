/*
 * Builds the nested insert menu that turns symbol and template choices into view-model commands,
 * opens per-line context menus, and pads the visual sheet so graphic lines do not straddle page
 * breaks. Symbol submenus bind every entry to one shared command with the entry's value as
 * parameter, while command submenus give each entry its own command and optional parameter.
 * ApplyPageKeepTogether strips spacer borders left by earlier runs and remeasures the sheet. It
 * then walks the children with a running vertical cursor, inserts transparent pads before lines
 * that would cross a page's usable end, and appends one blank trailing page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElraNex.App.Controls;
using ElraNex.App.Localization;
using ElraNex.App.ViewModels;
using ElraNex.Core.Export;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// A new menu tree is built on each call, so every header reflects Localizer.T at that moment;
    /// submenus appear in the order they are added below.
    /// </summary>
    private static MenuItem CreateInsertMathMenu(MainViewModel vm)
    {
        var menu = new MenuItem
        {
            Header = Localizer.T("Ctx.InsertSymbol")
        };

        // Structure entries each bind their own command and pass a null parameter.
        menu.Items.Add(CreateCommandMenu(Localizer.T("Ctx.Structures"),
            (Localizer.T("Menu.Math.Fraction"), vm.InsertFractionCommand, null),
            (Localizer.T("Menu.Math.Power"), vm.InsertPowerCommand, null),
            (Localizer.T("Menu.Math.Subscript"), vm.InsertSubscriptCommand, null),
            (Localizer.T("Menu.Math.Root"), vm.InsertRootCommand, null),
            (Localizer.T("Menu.Math.RootIndex"), vm.InsertRootIndexCommand, null),
            (Localizer.T("Menu.Math.Cancel"), vm.InsertCancelCommand, null),
            (Localizer.T("Menu.Math.Parens"), vm.InsertParensCommand, null),
            (Localizer.T("Menu.Math.Brackets"), vm.InsertBracketsCommand, null),
            (Localizer.T("Menu.Math.Braces"), vm.InsertBracesCommand, null),
            (Localizer.T("Menu.Math.Abs"), vm.InsertAbsCommand, null),
            (Localizer.T("Menu.Math.Multiply"), vm.InsertMultiplyCommand, null)));

        menu.Items.Add(CreateSymbolMenu(vm, Localizer.T("Ctx.Operators"),
            ("+", "+"), ("−", "−"), ("×", "×"), ("÷", "÷"), ("=", "="), ("±", "±"), ("!", "!")));

        menu.Items.Add(CreateSymbolMenu(vm, Localizer.T("Ctx.ComparisonsAndConstants"),
            ("π", "π"), ("∞", "∞"),
            ("≤", "≤"), ("≥", "≥"), ("≠", "≠"), ("≈", "≈"),
            ("→", "→"), ("←", "←"), ("↔", "↔"), ("↑", "↑"), ("↓", "↓"),
            ("⇐", "⇐"), ("↦", "↦"),
            ("≡", "≡"), ("∼", "∼"), ("∓", "∓"), ("∝", "∝"), ("∗", "∗"), ("∘", "∘"),
            ("∈", "∈"), ("∉", "∉"), ("⊂", "⊂"), ("⊃", "⊃"), ("⊆", "⊆"), ("⊇", "⊇"), ("∪", "∪"), ("∩", "∩"), ("∅", "∅"),
            ("∠", "∠"), ("∥", "∥"), ("∣", "∣"), ("⟨", "⟨"), ("⟩", "⟩"),
            ("∂", "∂"), ("∇", "∇"), ("∴", "∴"), ("∵", "∵"), ("…", "…"), ("⋯", "⋯")));

        // Some logic labels add a word after the symbol, but only the second tuple element, the
        // bare symbol, is inserted.
        menu.Items.Add(CreateSymbolMenu(vm, Localizer.T("Ui.Cnt.Logica"),
            ("∧  AND", "∧"), ("∨  OR", "∨"), ("⊕  XOR", "⊕"), ("¬  NOT", "¬"),
            ("⇒", "⇒"), ("⇔", "⇔"), ("∀", "∀"), ("∃", "∃"), ("∃!", "∃!"),
            ("⊤", "⊤"), ("⊥", "⊥"), ("⊼  NAND", "⊼"), ("⊽  NOR", "⊽")));

        menu.Items.Add(CreateSymbolMenu(vm, Localizer.T("Ui.Cnt.Greci"),
            ("α", "α"), ("β", "β"), ("γ", "γ"), ("δ", "δ"), ("ε", "ε"), ("θ", "θ"),
            ("λ", "λ"), ("μ", "μ"), ("σ", "σ"), ("φ", "φ"), ("ω", "ω"), ("Δ", "Δ"),
            ("Σ", "Σ"), ("Π", "Π"), ("Ω", "Ω"), ("Θ", "Θ"), ("Λ", "Λ"), ("Φ", "Φ"),
            ("ζ", "ζ"), ("η", "η"), ("ϑ", "ϑ"), ("ι", "ι"), ("κ", "κ"), ("ν", "ν"),
            ("ξ", "ξ"), ("ρ", "ρ"), ("τ", "τ"), ("υ", "υ"), ("χ", "χ"), ("ψ", "ψ"),
            ("Γ", "Γ"), ("Ξ", "Ξ"), ("Ψ", "Ψ")));

        // The limit variants share InsertFormulaTemplateCommand and are told apart only by the
        // string key passed as parameter, such as "lim-right".
        menu.Items.Add(CreateCommandMenu(Localizer.T("Ui.Cnt.Analisi"),
            (Localizer.T("Menu.Math.Sum"), vm.InsertSumCommand, null),
            (Localizer.T("Menu.Math.Product"), vm.InsertProductCommand, null),
            (Localizer.T("Menu.Math.Integral"), vm.InsertIntegralCommand, null),
            (Localizer.T("Menu.Math.Limit"), vm.InsertLimitCommand, null),
            (Localizer.T("Menu.Math.LimitRight"), vm.InsertFormulaTemplateCommand, "lim-right"),
            (Localizer.T("Menu.Math.LimitLeft"), vm.InsertFormulaTemplateCommand, "lim-left"),
            (Localizer.T("Menu.Math.LimitPInf"), vm.InsertFormulaTemplateCommand, "lim-pinf"),
            (Localizer.T("Menu.Math.LimitNInf"), vm.InsertFormulaTemplateCommand, "lim-ninf"),
            (Localizer.T("Tpl.lim-cont"), vm.InsertFormulaTemplateCommand, "lim-cont"),
            (Localizer.T("Tpl.lim-form-00"), vm.InsertFormulaTemplateCommand, "lim-form-00"),
            (Localizer.T("Tpl.lim-form-ii"), vm.InsertFormulaTemplateCommand, "lim-form-ii"),
            (Localizer.T("Tpl.lim-asy-h"), vm.InsertFormulaTemplateCommand, "lim-asy-h"),
            (Localizer.T("Tpl.lim-asy-v"), vm.InsertFormulaTemplateCommand, "lim-asy-v"),
            (Localizer.T("Tpl.lim-asy-o"), vm.InsertFormulaTemplateCommand, "lim-asy-o"),
            (Localizer.T("Menu.Math.Derivative"), vm.InsertDerivativeCommand, null)));

        menu.Items.Add(CreateSymbolMenu(vm, Localizer.T("Ctx.Infinities"),
            ("∞", "∞"), ("+∞", "+∞"), ("−∞", "−∞"), ("→", "→")));

        // Both helpers replace the header they were built with by a view-model property.
        menu.Items.Add(ChemistrySymbolMenu(vm));
        menu.Items.Add(OrbitalCommandMenu(vm));

        // Function names serve as both label and parameter for InsertFunctionCommand, while the
        // subscripted f entries pass only the index "1" or "2".
        menu.Items.Add(CreateCommandMenu(Localizer.T("Ctx.Functions"),
            (Localizer.T("Menu.Math.Cancel"), vm.InsertCancelCommand, null),
            ("sin", vm.InsertFunctionCommand, "sin"),
            ("cos", vm.InsertFunctionCommand, "cos"),
            ("tan", vm.InsertFunctionCommand, "tan"),
            ("arcsin", vm.InsertFunctionCommand, "arcsin"),
            ("arccos", vm.InsertFunctionCommand, "arccos"),
            ("arctan", vm.InsertFunctionCommand, "arctan"),
            ("cot", vm.InsertFunctionCommand, "cot"),
            ("sec", vm.InsertFunctionCommand, "sec"),
            ("csc", vm.InsertFunctionCommand, "csc"),
            ("log", vm.InsertFunctionCommand, "log"),
            ("ln", vm.InsertFunctionCommand, "ln"),
            ("logₙ", vm.InsertLogBaseCommand, null),
            ("eˣ", vm.InsertExpCommand, null),
            ("f₁(□)", vm.InsertFSubscriptCommand, "1"),
            ("f₂(□)", vm.InsertFSubscriptCommand, "2")));

        return menu;
    }

    private static MenuItem ChemistrySymbolMenu(MainViewModel vm)
    {
        // The overload taking a command is used, so these entries call
        // InsertChemistrySymbolCommand instead of InsertSymbolCommand.
        var menu = CreateSymbolMenu(
            vm,
            Localizer.T("Ui.Cnt.Chimica"),
            vm.InsertChemistrySymbolCommand,
            ("→", "→"), ("←", "←"), ("↔", "↔"), ("⇌", "⇌"), ("⇋", "⇋"), ("⇄", "⇄"), ("⇆", "⇆"), ("↑", "↑"), ("↓", "↓"),
            ("°", "°"), ("·", "·"), ("±", "±"), ("Δ", "Δ"),
            ("⇀", "⇀"), ("⇁", "⇁"), ("↼", "↼"), ("↽", "↽"));
        // Overwrites the localized header passed above, so the visible title is whatever
        // vm.ChemistryTabLabel holds when the menu is built.
        menu.Header = vm.ChemistryTabLabel;
        return menu;
    }

    private static MenuItem OrbitalCommandMenu(MainViewModel vm)
    {
        // Each orbital entry passes one of the keys "up", "pair", "empty" or "label" to the same
        // InsertOrbitalCommand.
        var menu = CreateCommandMenu(
            Localizer.T("Ui.Cnt.Orbitali"),
            (Localizer.T("Ui.Tip.Orbitale_singolo"), vm.InsertOrbitalCommand, "up"),
            (Localizer.T("Ui.Tip.Orbitale_coppia"), vm.InsertOrbitalCommand, "pair"),
            (Localizer.T("Ui.Tip.Orbitale_vuoto"), vm.InsertOrbitalCommand, "empty"),
            (Localizer.T("Ui.Tip.Orbita_nome"), vm.InsertOrbitalCommand, "label"));
        // As with the chemistry menu, the header given to CreateCommandMenu is replaced, here by
        // vm.OrbitalMenuHeader.
        menu.Header = vm.OrbitalMenuHeader;
        return menu;
    }

    private static MenuItem CreateSymbolMenu(MainViewModel vm, string header, params (string Label, string Value)[] items)
    {
        return CreateSymbolMenu(vm, header, vm.InsertSymbolCommand, items);
    }

    /// <summary>
    /// One child is created per tuple, all sharing the given command, with the tuple's Value as
    /// parameter; an empty items array yields a submenu with no children.
    /// </summary>
    private static MenuItem CreateSymbolMenu(MainViewModel vm, string header, ICommand command, params (string Label, string Value)[] items)
    {
        var menu = new MenuItem { Header = header };
        foreach (var item in items)
        {
            menu.Items.Add(new MenuItem
            {
                Header = item.Label,
                Command = command,
                CommandParameter = item.Value
            });
        }
        return menu;
    }

    /// <summary>Voci che invocano comandi con parametri (es. tipo di orbitale, funzioni).</summary>
    private static MenuItem CreateCommandMenu(string header, params (string Label, ICommand Command, object? Parameter)[] items)
    {
        var menu = new MenuItem { Header = header };
        foreach (var item in items)
        {
            // A null Parameter leaves the child's CommandParameter null.
            menu.Items.Add(new MenuItem
            {
                Header = item.Label,
                Command = item.Command,
                CommandParameter = item.Parameter
            });
        }
        return menu;
    }

/// <summary>
/// Does nothing when there is no view model, SheetLines cannot be found, or no row border is
/// registered for lineIndex; otherwise a new menu replaces the border's ContextMenu and opens
/// anchored to it.
/// </summary>
private void OpenLineContextMenu(int lineIndex)
    {
        if (_vm is null) return;
        if (this.FindControl<StackPanel>("SheetLines") is null) return;
        if (!_lineBordersByIndex.TryGetValue(lineIndex, out var rowBorder)) return;

        var menu = CreateLineContextMenu();
        rowBorder.ContextMenu = menu;
        menu.Open(rowBorder);
    }

    /// <summary>
    /// Inserisce spazi bianchi nel foglio visivo per non tagliare blocchi grafici a cavallo
    /// delle interruzioni di pagina.
    /// </summary>
    private void ApplyPageKeepTogether()
    {
        if (_vm is null) return;
        var sheet = this.FindControl<StackPanel>("SheetLines");
        var sheetBorder = this.FindControl<Border>("SheetBorder");
        if (sheet is null || sheetBorder is null) return;

        // Pages under 64 pixels make the method return before any spacer is removed, so spacers
        // from an earlier run stay in place.
        int pageH = ExportPageMetrics.PageHeightPx;
        if (pageH < 64) return;

        // Removing both kinds of spacer first keeps repeated runs from stacking pads and lets the
        // measurements below see only real lines.
        RemoveSheetVisualSpacers(sheet);
        // footerReservedPx is kept free at the bottom of each page, and keepMargin lowers the
        // largest block height that is still moved to a new page.
        const int footerReservedPx = 28;
        const double keepMargin = 8.0;

        if (sheet.Children.Count > 0)
        {
            // Forcing a layout pass gives the children current Bounds before their heights are
            // read.
            sheet.InvalidateMeasure();
            sheet.InvalidateArrange();
            sheet.UpdateLayout();
            sheetBorder.UpdateLayout();

            // The measuring width is the border's width minus a fixed 128, never below 1, and the
            // height is unbounded so DesiredSize reports the full content height.
            double viewportWidth = Math.Max(1.0, sheetBorder.Bounds.Width - 128.0);
            sheet.Measure(new Size(viewportWidth, double.PositiveInfinity));
            sheet.Arrange(new Rect(0, 0, viewportWidth, sheet.DesiredSize.Height));

            // TranslatePoint yields null when the two controls share no visual tree; then no pads
            // are inserted, but the trailing page is still ensured.
            var sheetOrigin = sheet.TranslatePoint(new Point(0, 0), sheetBorder);
            if (sheetOrigin is { } origin)
            {
                double spacing = sheet.Spacing;
                var inserts = new List<(int Index, double Height)>();
                // cursor tracks the top of the current child in the border's coordinates, starting
                // at the sheet's offset inside it.
                double cursor = origin.Y;

                for (int i = 0; i < sheet.Children.Count; i++)
                {
                    var child = sheet.Children[i];
                    if (child is null || IsSheetVisualSpacer(child)) continue;

                    // Takes the larger of arranged and desired height; a child below 1 pixel is
                    // never padded, though cursor still advances by it.
                    double h = Math.Max(child.Bounds.Height, child.DesiredSize.Height);
                    if (h < 1.0) h = child.DesiredSize.Height;

                    if (LineNeedsPageKeepTogether(child) && h > 1.0)
                    {
                        // Assuming pageH is 1000 and cursor 950: floor(0.95) is 0, so pageEndPx is
                        // 1000 and usableEndPx is 972.
                        int pageEndPx = ((int)Math.Floor(cursor / pageH) + 1) * pageH;
                        int usableEndPx = pageEndPx - footerReservedPx;
                        // A block moves only when its bottom passes the usable end by more than
                        // half a pixel and it fits below the footer and margin, h at most pageH
                        // minus 36; taller blocks still cross the break.
                        if (cursor + h > usableEndPx + 0.5 && h <= pageH - footerReservedPx - keepMargin)
                        {
                            // Continuing the example with h 100: 950 + 100 exceeds 972.5, so pad
                            // is 50 and cursor becomes 1000 before h and spacing are added.
                            double pad = Math.Max(0, pageEndPx - cursor);
                            if (pad > 1.0)
                            {
                                // Adding the count of earlier inserts turns child index i into its
                                // position once those pads exist, since the list is applied in
                                // order below.
                                inserts.Add((i + inserts.Count, pad));
                                cursor += pad;
                            }
                        }
                    }

                    // Spacing follows every measured child to match the StackPanel's gaps.
                    cursor += h + spacing;
                }

                foreach (var insert in inserts)
                {
                    var pad = new Border
                    {
                        Tag = PageKeepTogetherTag,
                        Height = insert.Height,
                        IsHitTestVisible = false,
                        Background = Brushes.Transparent
                    };
                    // Math.Min clamps the index so an insert never falls past the end of the
                    // collection.
                    sheet.Children.Insert(Math.Min(insert.Index, sheet.Children.Count), pad);
                }
            }
        }

        // Runs even when the sheet is empty or no origin was found, so the sheet always ends with
        // one page-height blank border.
        EnsureTrailingBlankPage(sheet);
        UpdatePageGuides();
        UpdateSheetChrome();
    }

    private static void EnsureTrailingBlankPage(StackPanel sheet)
    {
        // Only the previous trailing page is removed, leaving keep-together pads untouched, so a
        // single trailing blank page remains after each call.
        RemoveSheetVisualSpacers(sheet, TrailingBlankPageTag);

        var children = sheet.Children;
        var pad = new Border
        {
            Tag = TrailingBlankPageTag,
            Height = ExportPageMetrics.PageHeightPx,
            MinHeight = ExportPageMetrics.PageHeightPx,
            IsHitTestVisible = false,
            Background = Brushes.Transparent
        };
        children.Add(pad);
    }

    private static void RemoveSheetVisualSpacers(StackPanel sheet, string? onlyTag = null)
    {
        // Walks backwards so RemoveAt does not shift indexes still to be visited; a null onlyTag
        // removes both spacer tags, otherwise only borders whose string Tag equals onlyTag, and
        // borders without a string tag are kept.
        for (int i = sheet.Children.Count - 1; i >= 0; i--)
        {
            if (sheet.Children[i] is not Border border) continue;
            string? tag = border.Tag as string;
            if (tag is null) continue;
            if (onlyTag is null)
            {
                if (tag != PageKeepTogetherTag && tag != TrailingBlankPageTag) continue;
            }
            else if (tag != onlyTag)
            {
                continue;
            }

            sheet.Children.RemoveAt(i);
        }
    }

    private static bool IsSheetVisualSpacer(Control control) =>
        control is Border border
        && border.Tag is string tag
        && (tag == PageKeepTogetherTag || tag == TrailingBlankPageTag);

    /// <summary>
    /// A Grid qualifies if any child control does, checked recursively; a Border qualifies only
    /// when its child is a DockPanel holding a StackPanel whose direct items include a
    /// FormulaRenderer, an Image, or an item ContainsImage accepts.
    /// </summary>
    private static bool LineNeedsPageKeepTogether(Control control)
    {
        if (control is Grid grid)
            return grid.Children.OfType<Control>().Any(LineNeedsPageKeepTogether);

        if (control is not Border border) return false;
        if (border.Child is not DockPanel dock) return false;

        foreach (var child in dock.Children)
        {
            if (child is not StackPanel panel) continue;
            foreach (var item in panel.Children)
            {
                if (item is FormulaRenderer) return true;
                if (item is Image || ContainsImage(item)) return true;
            }
        }
        return false;
    }
}
