/*
 * Wraps one favorite symbol for a toolbar button. The constructor works out, once, the glyph to
 * show, an optional keyboard hint and a localized tooltip, and keeps the command that inserts the
 * symbol. Only three symbols map to a command id whose shortcut text is looked up at runtime;
 * every other symbol gets no hint. The tooltip names the symbol through a localized description,
 * falling back to a generic template that embeds the raw symbol.
 */
using ElraNex.App.Localization;
using ElraNex.App.Services;
using System.Windows.Input;

namespace ElraNex.App.ViewModels;

public sealed class FavoriteSymbolItemViewModel
{
    public FavoriteSymbolItemViewModel(
        string symbol,
        ICommand insertCommand,
        bool showShortcutHints = true)
    {
        Symbol = symbol;
        DisplayGlyph = DisplayGlyphFor(symbol);
        InsertCommand = insertCommand;
        // The shortcut is looked up even when hints are hidden, because the tooltip still mentions
        // it; showShortcutHints only blanks the visible hint.
        var hint = DedicatedShortcut(symbol);
        ShortcutHint = showShortcutHints ? hint ?? string.Empty : string.Empty;
        ToolTip = BuildToolTip(symbol, hint);
    }

    public string Symbol { get; }

    public string DisplayGlyph { get; }

    public string ShortcutHint { get; }

    /// <summary>
    /// True only when hints are shown and a shortcut exists, since ShortcutHint is empty in every
    /// other case.
    /// </summary>
    public bool HasShortcut => ShortcutHint.Length > 0;

    public string ToolTip { get; }

    public ICommand InsertCommand { get; }

    /// <summary>
    /// Maps a few special symbol codes to a visual glyph; any other symbol is shown as its own
    /// text.
    /// </summary>
    private static string DisplayGlyphFor(string symbol) => symbol switch
    {
        "x̸" => "□̸",
        "orb↑" => "[↑]",
        "orb↑↓" => "[↑↓]",
        "orb□" => "[ ]",
        "orb1s" => "1s",
        _ => symbol,
    };

    private static string BuildToolTip(string symbol, string? dedicated)
    {
        // With a shortcut, the two-argument template receives both the description and the
        // shortcut text.
        if (dedicated is not null)
            return Localizer.Tf("Sym.TipWithTwo", Describe(symbol), dedicated);
        return Localizer.Tf("Sym.TipClick", Describe(symbol));
    }

    /// <summary>
    /// Returns null both for symbols without a command id and when the runtime lookup yields null
    /// or empty text, so callers only ever see one no-shortcut value.
    /// </summary>
    public static string? DedicatedShortcut(string symbol)
    {
        var commandId = symbol switch
        {
            "√" => "Formula.Root",
            "| |" => "Formula.Abs",
            "x̸" => "Formula.Cancel",
            _ => null,
        };
        if (commandId is null) return null;
        var hint = KeyboardShortcutsRuntime.Format(commandId);
        return string.IsNullOrEmpty(hint) ? null : hint;
    }

    /// <summary>
    /// Unlisted symbols fall through to the generic template, which takes the symbol itself as its
    /// argument.
    /// </summary>
    private static string Describe(string symbol) => symbol switch
    {
        "√" => Localizer.T("Sym.Root"),
        "ⁿ√" => Localizer.T("Sym.RootIndex"),
        "x̸" => Localizer.T("Sym.Cancel"),
        "| |" => Localizer.T("Sym.Abs"),
        "logₙ" => Localizer.T("Sym.LogBase"),
        "eˣ" => Localizer.T("Sym.Exp"),
        "Σ…" => Localizer.T("Sym.Sum"),
        "Π…" => Localizer.T("Sym.Product"),
        "∫…" => Localizer.T("Sym.Integral"),
        "lim" => Localizer.T("Sym.Limit"),
        "d/dx" => Localizer.T("Sym.Derivative"),
        "f₁" => Localizer.T("Sym.F1"),
        "f₂" => Localizer.T("Sym.F2"),
        "orb↑" => Localizer.T("Ui.Tip.Orbitale_singolo"),
        "orb↑↓" => Localizer.T("Ui.Tip.Orbitale_coppia"),
        "orb□" => Localizer.T("Ui.Tip.Orbitale_vuoto"),
        "orb1s" => Localizer.T("Ui.Tip.Orbita_nome"),
        "log" => Localizer.T("Sym.Log"),
        "ln" => Localizer.T("Sym.Ln"),
        "sin" => Localizer.T("Sym.Sin"),
        "cos" => Localizer.T("Sym.Cos"),
        "tan" => Localizer.T("Sym.Tan"),
        "π" => Localizer.T("Sym.Pi"),
        "∞" => Localizer.T("Sym.Infinity"),
        "≤" => Localizer.T("Sym.LessEqual"),
        "≥" => Localizer.T("Sym.GreaterEqual"),
        "≠" => Localizer.T("Sym.NotEqual"),
        _ => Localizer.Tf("Sym.Generic", symbol),
    };
}
