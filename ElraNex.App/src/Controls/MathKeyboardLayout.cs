/*
 * Holds the key tables for each page of the math keyboard and the grid sizes used to lay them out.
 * `Content` maps a page to its fixed key list, and `AllKeys` builds a flat sequence with the
 * shared navigation row first and that page's keys after it. `ContentColumnsFor` gives the grid
 * width, which must match how many keys a page holds per row. Keys are built through `Nav`, `Sym`
 * and `Cmd`, which fix the `Action`, `Kind` and `Data` of each kind of key. All lists are static
 * and built once when the class is first used.
 */
using System;
using System.Collections.Generic;

namespace ElraNex.App.Controls;

/// <summary>
/// Geometria della tastiera matematica: `<see cref="ContentColumnsFor" />` restituisce la larghezza in colonne di ogni
/// pagina. Le pagine standard usano 6 colonne, mentre la pagina delle relazioni ne usa 8 per contenere frecce, operatori
/// di insieme e altri simboli di relazione.
/// </summary>
public static class MathKeyboardLayout
{
    /// <summary>
    /// Colonne della riga di navigazione (sempre 6).
    /// </summary>
    public const int NavColumns = 6;

    /// <summary>
    /// Righe di contenuto per pagina (4 righe a 6 colonne standard).
    /// </summary>
    public const int ContentRows = 4;

    /// <summary>
    /// Colonne di contenuto standard (tutte le pagine tranne Relations usano 6 colonne).
    /// </summary>
    public const int ContentColumns = 6;

    /// <summary>
    /// Righe totali per la pagina standard (1 nav + 4 content = 5).
    /// </summary>
    public const int TotalRows = 5;

    /// <summary>
    /// Numero di colonne di contenuto specifico per pagina: 6 di base, 8 per Relations.
    /// </summary>
    public static int ContentColumnsFor(MathKeyboardPage page)
    {
        // Only Relations gets 8 columns, and any other value falls to 6. This matches `Content`,
        // where Relations is also the only page with a wider list (30 keys, within 8 × 4 = 32
        // slots).
        return page == MathKeyboardPage.Relations ? 8 : ContentColumns;
    }

    /// <summary>
    /// Returns the page's key list itself, not a copy. Any page value not matched, including
    /// Symbols, falls to the `_` arm and gets the Symbols list.
    /// </summary>
    public static IReadOnlyList<MathKeySpec> Content(MathKeyboardPage page)
    {
        return page switch
        {
            MathKeyboardPage.Digits => Digits,
            MathKeyboardPage.Structures => Structures,
            MathKeyboardPage.Greek => Greek,
            MathKeyboardPage.Functions => Functions,
            MathKeyboardPage.Relations => Relations,
            MathKeyboardPage.Chemistry => Chemistry,
            _ => Symbols
        };
    }

    /// <summary>
    /// Sequenza lineare (nav + content) per la pagina: prima la riga di navigazione, poi il contenuto.
    /// </summary>
    public static IReadOnlyList<MathKeySpec> AllKeys(MathKeyboardPage page)
    {
        // The content list is looked up first so the array can be sized exactly.
        var view = Content(page);
        // Sized to nav plus content, so every slot is filled. For Digits that is 6 + 24 = 30
        // entries.
        var combined = new MathKeySpec[NavRow.Count + view.Count];
        // A single running index spans both loops, so content keys continue straight after the nav
        // keys. For Digits the nav keys are at 0–5 and the first content key is at 6.
        var index = 0;
        // The nav row is copied first, so it always comes before any page's keys.
        foreach (var k in NavRow)
            combined[index++] = k;
        // The page's keys follow in their list order, which is the row-by-row order of the grid.
        foreach (var k in view)
            combined[index++] = k;
        // A new array is built on each call, so the result is not shared between calls.
        return combined;
    }

    /// <summary>
    /// Spec della riga di navigazione: <c>[← → ⇥ esci ↵ ⌫]</c>.
    /// </summary>
    public static IReadOnlyList<MathKeySpec> NavRow { get; } = new List<MathKeySpec>
    {
        Nav("←", MathKeyAction.MoveLeft),
        Nav("→", MathKeyAction.MoveRight),
        new MathKeySpec("⇥", MathKeyAction.NextSlot, MathKeyKind.Special, null, "slot"),
        Nav("esci", MathKeyAction.ExitStructure),
        new MathKeySpec("↵", MathKeyAction.Enter, MathKeyKind.Action),
        new MathKeySpec("⌫", MathKeyAction.Backspace, MathKeyKind.Backspace)
    };

    /// <summary>
    /// One entry per page (seven in all), each with a short label, the page id and a glyph. The
    /// list order here differs from the switch order in `Content`: Symbols comes before Relations.
    /// </summary>
    public static IReadOnlyList<(string Label, MathKeyboardPage Id, string Glyph)> Pages { get; } =
        new List<(string, MathKeyboardPage, string)>
        {
            ("123", MathKeyboardPage.Digits, "123"),
            ("fx", MathKeyboardPage.Structures, "f(x)"),
            ("greci", MathKeyboardPage.Greek, "\u03b1\u03b2"),
            ("fn", MathKeyboardPage.Functions, "fn"),
            ("sym", MathKeyboardPage.Symbols, "sym"),
            ("rel", MathKeyboardPage.Relations, "\u2208"),
            ("chim", MathKeyboardPage.Chemistry, "\u21cc")
        };

    /// <summary>
    /// Navigation keys are `Special` and carry no `Data`; their behaviour comes from the action
    /// alone.
    /// </summary>
    private static MathKeySpec Nav(string label, MathKeyAction action)
    {
        // `SubLabel` is left null here, so keys that need one (such as the slot key in `NavRow`)
        // are built directly instead.
        return new MathKeySpec(label, action, MathKeyKind.Special);
    }

    /// <summary>
    /// The only helper that yields `Normal` keys. `Data` is always the symbol to insert, and the
    /// label defaults to it. For example, `Sym("!", "n!")` shows "n!" but inserts "!".
    /// </summary>
    private static MathKeySpec Sym(string symbol, string? label = null)
    {
        // `label ?? symbol` applies only when no label is passed, so an explicit empty label would
        // stay empty.
        return new MathKeySpec(label ?? symbol, MathKeyAction.InsertSymbol, MathKeyKind.Normal, symbol);
    }

    /// <summary>
    /// Command keys are `Special`, and `data` picks a variant of one action. For example,
    /// `InsertSystem` takes "2", "3" or "4", and `InsertMatrix` takes strings such as "2x2" or
    /// "b3x3".
    /// </summary>
    private static MathKeySpec Cmd(string label, MathKeyAction action, string? data = null)
    {
        // Unlike `Sym`, the label is never copied into `Data`, so `Data` stays null unless it is
        // passed.
        return new MathKeySpec(label, action, MathKeyKind.Special, data);
    }

    /// <summary>
    /// 24 keys, four rows of six in list order. Digit and operator keys insert text, while
    /// fraction, power, root, parentheses, subscript and absolute-value keys are commands.
    /// </summary>
    private static IReadOnlyList<MathKeySpec> Digits { get; } = new List<MathKeySpec>
    {
        Sym("7"), Sym("8"), Sym("9"), Sym("+"), Cmd("a/b", MathKeyAction.InsertFraction), Cmd("x\u207f",
            MathKeyAction.InsertPower),
        Sym("4"), Sym("5"), Sym("6"), Sym("\u2212"), Cmd("\u221a", MathKeyAction.InsertRoot), Cmd("( )",
            MathKeyAction.InsertParens),
        Sym("1"), Sym("2"), Sym("3"), Cmd("\u00b7", MathKeyAction.InsertMultiply), Cmd("x\u2099",
            MathKeyAction.InsertSubscript), Cmd("| |", MathKeyAction.InsertAbs),
        Sym("0"), Sym(","), Sym("x"), Sym("="), Sym("\u00b1"), Sym("\u00f7")
    };

    /// <summary>
    /// 24 keys. The matrix keys differ only in the `Data` string passed to the same `InsertMatrix`
    /// action.
    /// </summary>
    private static IReadOnlyList<MathKeySpec> Structures { get; } = new List<MathKeySpec>
    {
        // Prime 4 = (a/b, x^n, x_n, sqrt).
        Cmd("a/b", MathKeyAction.InsertFraction), Cmd("x\u207f", MathKeyAction.InsertPower), Cmd(
            "x\u2099", MathKeyAction.InsertSubscript), Cmd("\u221a", MathKeyAction.InsertRoot),
        Cmd("\u207f\u221a", MathKeyAction.InsertRootIndex), Cmd("| |", MathKeyAction.InsertAbs),
        Cmd("( )", MathKeyAction.InsertParens), Cmd("[ ]", MathKeyAction.InsertBrackets),
        Cmd("{ 2", MathKeyAction.InsertSystem, "2"), Cmd("{ 3", MathKeyAction.InsertSystem, "3"), Cmd("{ 4",
            MathKeyAction.InsertSystem, "4"), Cmd("\u00b7", MathKeyAction.InsertMultiply),
        Cmd("(2\u00d72)", MathKeyAction.InsertMatrix, "2x2"), Cmd("(3\u00d73)", MathKeyAction.InsertMatrix,
            "3x3"), Cmd("[2\u00d72]", MathKeyAction.InsertMatrix, "b2x2"), Cmd("[3\u00d73]",
            MathKeyAction.InsertMatrix, "b3x3"),
        Cmd("(2\u00d73)", MathKeyAction.InsertMatrix, "2x3"), Cmd("(3\u00d72)", MathKeyAction.InsertMatrix,
            "3x2"), Sym("="), Sym("+"), Sym("\u2212"), Sym("\u00f7"),
        Sym("\u00b1"), Sym("x")
    };

    /// <summary>
    /// 24 keys, all plain symbol insertions with the symbol as its own label.
    /// </summary>
    private static IReadOnlyList<MathKeySpec> Greek { get; } = new List<MathKeySpec>
    {
        Sym("\u03b1"), Sym("\u03b2"), Sym("\u03b3"), Sym("\u03b4"), Sym("\u03b5"), Sym("\u03b8"), Sym("\u03bb"),
        Sym("\u03bc"), Sym("\u03c3"), Sym("\u03c6"), Sym("\u03c9"), Sym("\u03c0"), Sym("\u0394"), Sym(
            "\u03a3"), Sym("\u03a0"), Sym("\u03a9"), Sym("\u0398"), Sym("\u039b"), Sym("\u03a6"), Sym(
            "\u03b6"), Sym("\u03b7"), Sym("\u03d1"), Sym("\u03c1"), Sym("\u03c8")
    };

    /// <summary>
    /// 24 keys. The one-sided and infinite limit keys share `InsertTemplate` and are told apart
    /// only by their `Data` names.
    /// </summary>
    private static IReadOnlyList<MathKeySpec> Functions { get; } = new List<MathKeySpec>
    {
        Cmd("log", MathKeyAction.InsertFunction, "log"), Cmd("ln", MathKeyAction.InsertFunction, "ln"),
        Cmd("log\u2099", MathKeyAction.InsertLogBase),
        Cmd("e\u02e3", MathKeyAction.InsertExp), Sym("!", "n!"), Sym("\u03c0"),
        Cmd("sin", MathKeyAction.InsertFunction, "sin"), Cmd("cos", MathKeyAction.InsertFunction,
            "cos"), Cmd("tan", MathKeyAction.InsertFunction, "tan"),
        Cmd("arcsin", MathKeyAction.InsertFunction, "arcsin"), Cmd("arccos",
            MathKeyAction.InsertFunction, "arccos"), Cmd("arctan", MathKeyAction.InsertFunction, "arctan"),
        Cmd("\u03a3\u2026", MathKeyAction.InsertSum), Cmd("\u03a0\u2026", MathKeyAction.InsertProduct),
        Cmd("\u222b\u2026", MathKeyAction.InsertIntegral), Cmd("lim", MathKeyAction.InsertLimit),
        Cmd("d/dx", MathKeyAction.InsertDerivative), Cmd("f\u2081", MathKeyAction.InsertFSubscript, "1"),
        Cmd("\u2192a\u207a", MathKeyAction.InsertTemplate, "lim-right"), Cmd("\u2192a\u207b",
            MathKeyAction.InsertTemplate, "lim-left"),
        Cmd("\u2192+\u221e", MathKeyAction.InsertTemplate, "lim-pinf"), Cmd("\u2192\u2212\u221e",
            MathKeyAction.InsertTemplate, "lim-ninf"), Sym("+\u221e"), Sym("\u2212\u221e")
    };

    /// <summary>
    /// 24 keys, ending with one command key. This list is also what `Content` returns for any page
    /// value it does not match.
    /// </summary>
    private static IReadOnlyList<MathKeySpec> Symbols { get; } = new List<MathKeySpec>
    {
        // Confronti e costanti (≤ ≥ ≠ ≈ ± ∞ +∞ −∞ → π), logica matematica (∧ ∨ ⊕ ¬ ⇒ ⇔),
        // quantificatori e costanti ∀ ∃ ∃! ⊤ ⊥, poi ⊼ ⊽ e f₂.
        Sym("\u2264"), Sym("\u2265"), Sym("\u2260"), Sym("\u2248"), Sym("\u00b1"), Sym(
            "\u221e"), Sym("+\u221e"), Sym("\u2212\u221e"), Sym("\u2192"), Sym("\u03c0"), Sym("\u2227"), Sym("\u2228"), Sym(
            "\u2295"), Sym("\u00ac"), Sym("\u21d2"), Sym("\u21d4"), Sym("\u2200"), Sym("\u2203"), Sym(
            "\u2203!"), Sym("\u22a4"), Sym("\u22a5"), Sym("\u22bc"), Sym("\u22bd"),
        Cmd("f\u2082", MathKeyAction.InsertFSubscript, "2")
    };

    /// <summary>
    /// Pagina Relations: otto colonne. Contiene frecce, relazioni (≡ ∼ ∝ …), la famiglia degli insiemi
    /// (∈ ∉ ⊂ ⊃ ⊆ ⊇ ∪ ∩ ∅), simboli geometrici (∠ ∥ ∣), parentesi angolari e puntini.
    /// </summary>
    private static IReadOnlyList<MathKeySpec> Relations { get; } = new List<MathKeySpec>
    {
        Sym("\u2190"), Sym("\u2194"), Sym("\u2191"), Sym("\u2193"), Sym("\u21d0"), Sym("\u21a6"),
            Sym("\u2261"), Sym("\u223c"), Sym("\u2213"), Sym("\u221d"), Sym("\u2217"), Sym(
                "\u2218"),
        Sym("\u2208"), Sym("\u2209"), Sym("\u2282"), Sym("\u2283"), Sym("\u2286"), Sym(
                "\u2287"), Sym("\u222a"), Sym("\u2229"), Sym("\u2205"), Sym("\u2220"), Sym("\u2225"), Sym(
                "\u2223"),
        Sym("\u27e8"), Sym("\u27e9"), Sym("\u2234"), Sym("\u2235"), Sym("\u2026"), Sym("\u22ef")
    };

    /// <summary>
    /// 21 keys, so the last of the four 6-column rows is three keys short. The orbital keys share
    /// `InsertOrbital` and are told apart by `Data`.
    /// </summary>
    private static IReadOnlyList<MathKeySpec> Chemistry { get; } = new List<MathKeySpec>
    {
        // Frecce di reazione ed equilibrio, simboli e operatori, poi la notazione degli orbitali
        // ([↑]/[↑↓]/[ ]/1s) in coda.
        Sym("\u2192"), Sym("\u2190"), Sym("\u2194"), Sym("\u21cc"), Sym("\u21cb"), Sym("\u21c4"), Sym(
            "\u21c6"), Sym("\u2191"), Sym("\u2193"), Sym("\u00b0"), Sym("\u00b7"), Sym(
            "\u00b1"),
        Sym("\u0394"), Sym("\u21c0"), Sym("\u21c1"), Sym("\u21bc"), Sym("\u21bd"), Cmd(
            "[\u2191]", MathKeyAction.InsertOrbital, "up"), Cmd(
            "[\u2191\u2193]", MathKeyAction.InsertOrbital, "pair"), Cmd(
            "[ ]", MathKeyAction.InsertOrbital, "empty"), Cmd(
            "1s", MathKeyAction.InsertOrbital, "label")
    };
}
