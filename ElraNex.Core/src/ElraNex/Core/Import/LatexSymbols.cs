namespace ElraNex.Core.Import;

/// <summary>
/// The symbols and function names that LaTeX import and export share: each Unicode symbol the
/// keyboard, menus and templates insert has one command it is written as, and a few more commands
/// read as the same symbol.
/// </summary>
internal static class LatexSymbols
{
    /// <summary>Symbol → command (without the backslash) written on export.</summary>
    public static IReadOnlyDictionary<string, string> CommandOf { get; }

    /// <summary>Command (without the backslash) → symbol read on import.</summary>
    public static IReadOnlyDictionary<string, string> SymbolOf { get; }

    /// <summary>Function and operator names written upright as <c>\name</c> and read as one text node.</summary>
    public static IReadOnlySet<string> Functions { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "sin", "cos", "tan", "cot", "sec", "csc", "arcsin", "arccos", "arctan",
        "sinh", "cosh", "tanh", "coth", "ln", "log", "lg", "exp", "lim", "liminf", "limsup",
        "max", "min", "sup", "inf", "det", "dim", "ker", "gcd", "deg", "arg", "hom", "Pr",
    };

    /// <summary>Text and font commands whose argument is read as plain text.</summary>
    public static IReadOnlySet<string> TextCommands { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "text", "textrm", "textit", "textbf", "mathrm", "mathit", "mathbf", "mathsf", "mathtt", "operatorname",
    };

    /// <summary>Delimiter sizing commands, read as if absent.</summary>
    public static IReadOnlySet<string> Sizing { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "big", "Big", "bigg", "Bigg", "bigl", "bigr", "Bigl", "Bigr", "biggl", "biggr", "Biggl", "Biggr",
        "displaystyle", "textstyle", "limits", "nolimits", "!",
    };

    /// <summary>Delimiter character → how it is written after \left / \right.</summary>
    public static IReadOnlyDictionary<char, string> DelimiterLatex { get; } = new Dictionary<char, string>
    {
        ['('] = "(", [')'] = ")", ['['] = "[", [']'] = "]", ['{'] = @"\{", ['}'] = @"\}",
        ['|'] = "|", ['‖'] = @"\|", ['⟨'] = @"\langle", ['⟩'] = @"\rangle",
        ['⌊'] = @"\lfloor", ['⌋'] = @"\rfloor", ['⌈'] = @"\lceil", ['⌉'] = @"\rceil", ['.'] = ".",
    };

    /// <summary>Delimiter commands (without the backslash) → delimiter character.</summary>
    public static IReadOnlyDictionary<string, char> DelimiterCommands { get; } = new Dictionary<string, char>(StringComparer.Ordinal)
    {
        ["{"] = '{', ["}"] = '}', ["|"] = '‖', ["langle"] = '⟨', ["rangle"] = '⟩', ["lfloor"] = '⌊',
        ["rfloor"] = '⌋', ["lceil"] = '⌈', ["rceil"] = '⌉', ["vert"] = '|', ["lvert"] = '|', ["rvert"] = '|',
        ["Vert"] = '‖', ["lVert"] = '‖', ["rVert"] = '‖', ["lbrace"] = '{', ["rbrace"] = '}',
        ["lbrack"] = '[', ["rbrack"] = ']',
    };

    static LatexSymbols()
    {
        // First entry of a symbol is the command written on export; all entries are read.
        (string Symbol, string Command)[] table =
        [
            // Greek
            ("α", "alpha"), ("β", "beta"), ("γ", "gamma"), ("δ", "delta"), ("ε", "varepsilon"), ("ϵ", "epsilon"),
            ("ζ", "zeta"), ("η", "eta"), ("θ", "theta"), ("ϑ", "vartheta"), ("ι", "iota"), ("κ", "kappa"),
            ("λ", "lambda"), ("μ", "mu"), ("ν", "nu"), ("ξ", "xi"), ("π", "pi"), ("ϖ", "varpi"), ("ρ", "rho"),
            ("ϱ", "varrho"), ("σ", "sigma"), ("ς", "varsigma"), ("τ", "tau"), ("υ", "upsilon"), ("φ", "varphi"),
            ("ϕ", "phi"), ("χ", "chi"), ("ψ", "psi"), ("ω", "omega"),
            ("Γ", "Gamma"), ("Δ", "Delta"), ("Θ", "Theta"), ("Λ", "Lambda"), ("Ξ", "Xi"), ("Π", "Pi"),
            ("Σ", "Sigma"), ("Υ", "Upsilon"), ("Φ", "Phi"), ("Ψ", "Psi"), ("Ω", "Omega"),
            // Large operators
            ("∑", "sum"), ("∏", "prod"), ("∫", "int"), ("∬", "iint"), ("∭", "iiint"), ("∮", "oint"),
            ("⋃", "bigcup"), ("⋂", "bigcap"),
            // Operators
            ("·", "cdot"), ("⋅", "cdot"), ("×", "times"), ("÷", "div"), ("±", "pm"), ("∓", "mp"), ("∗", "ast"),
            ("∘", "circ"), ("⊕", "oplus"), ("⊗", "otimes"), ("∖", "setminus"), ("√", "surd"),
            // Relations
            ("≤", "leq"), ("≤", "le"), ("≥", "geq"), ("≥", "ge"), ("≠", "neq"), ("≠", "ne"), ("≈", "approx"),
            ("≡", "equiv"), ("∼", "sim"), ("≃", "simeq"), ("≅", "cong"), ("∝", "propto"), ("≪", "ll"),
            ("≫", "gg"), ("≺", "prec"), ("≻", "succ"),
            // Arrows
            ("→", "to"), ("→", "rightarrow"), ("←", "leftarrow"), ("←", "gets"), ("↔", "leftrightarrow"),
            ("↑", "uparrow"), ("↓", "downarrow"), ("⇒", "Rightarrow"), ("⇒", "implies"), ("⇐", "Leftarrow"),
            ("⇔", "Leftrightarrow"), ("⇔", "iff"), ("↦", "mapsto"), ("⟶", "longrightarrow"),
            ("⇌", "rightleftharpoons"), ("⇋", "leftrightharpoons"), ("⇄", "rightleftarrows"),
            ("⇆", "leftrightarrows"), ("⇀", "rightharpoonup"), ("⇁", "rightharpoondown"),
            ("↼", "leftharpoonup"), ("↽", "leftharpoondown"),
            // Sets and logic
            ("∈", "in"), ("∉", "notin"), ("∋", "ni"), ("⊂", "subset"), ("⊃", "supset"), ("⊆", "subseteq"),
            ("⊇", "supseteq"), ("∪", "cup"), ("∩", "cap"), ("∅", "emptyset"), ("∅", "varnothing"),
            ("∧", "land"), ("∧", "wedge"), ("∨", "lor"), ("∨", "vee"), ("¬", "neg"), ("¬", "lnot"),
            ("∀", "forall"), ("∃", "exists"), ("∄", "nexists"), ("⊤", "top"), ("⊥", "bot"), ("⊥", "perp"),
            ("⊼", "barwedge"), ("⊽", "barvee"), ("⊻", "veebar"),
            // Miscellaneous
            ("∞", "infty"), ("∂", "partial"), ("∇", "nabla"), ("∠", "angle"), ("∥", "parallel"), ("∣", "mid"),
            ("⟨", "langle"), ("⟩", "rangle"), ("∴", "therefore"), ("∵", "because"), ("…", "ldots"),
            ("…", "dots"), ("⋯", "cdots"), ("⋮", "vdots"), ("⋱", "ddots"), ("°", "degree"), ("′", "prime"),
            ("ℏ", "hbar"), ("ℓ", "ell"), ("ℜ", "Re"), ("ℑ", "Im"), ("ℵ", "aleph"), ("□", "square"),
            ("△", "triangle"),
            // Characters LaTeX reserves
            ("{", "{"), ("}", "}"), ("%", "%"), ("#", "#"), ("&", "&"), ("$", "$"), ("_", "_"),
            ("\\", "backslash"), ("^", "textasciicircum"), ("~", "textasciitilde"),
            // Spaces
            (" ", " "), (" ", ","), (" ", ";"), (" ", ":"), (" ", "quad"), (" ", "qquad"),
        ];

        var commandOf = new Dictionary<string, string>(StringComparer.Ordinal);
        var symbolOf = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (symbol, command) in table)
        {
            commandOf.TryAdd(symbol, command);
            symbolOf.TryAdd(command, symbol);
        }

        CommandOf = commandOf;
        SymbolOf = symbolOf;
    }
}
