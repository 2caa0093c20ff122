/*
 * Holds a fixed, ordered table of on-screen items (toolbar tabs and buttons, symbols, drawing and
 * sign-chart tools, and menu commands) and picks at most one of them from a free-text question.
 * Build fills the table once through the T helpers when the class is first used, and Targets,
 * IsMenuTarget and Find all read that same table. Find first drops questions that
 * GraffettaAssistant classifies as external-app or calculation requests. It then normalizes the
 * question and every alias through HelpTextTokenizer.RemoveDiacritics and scores each target by
 * its longest alias that stands alone in the question. EnumerateAliases supplies those aliases,
 * adding localized description and label text when the caller passes a localize delegate. A target
 * is returned only when it alone holds the top score; every other outcome is null.
 */
using System.Text.RegularExpressions;

#nullable enable

namespace ElraNex.Core.Help;

/// <summary>Catalog of the on-screen items the visual guide can point to, matched by alias.</summary>
public static class VisualGuideCatalog
{
    /// <summary>
    /// Topic names compared with StringComparer.Ordinal, so membership is case-sensitive: "Text" is
    /// present but "text" is not. The set has twenty names, and every topic used in Build's table,
    /// including the five menu topics "File", "Edit", "View", "Settings" and "Help", is among them.
    /// </summary>
    public static readonly HashSet<string> AllowedTopics = new(StringComparer.Ordinal)
    {
        "Base", "Greek", "Log", "Trig", "Analysis", "Symbols", "Logic", "Chemistry",
        "Matrix", "Text", "Graph", "Draw", "SignChart", "Ocr", "File", "Edit", "View",
        "Settings", "Help", "Template",
    };

    /// <summary>
    /// Filled once by Build during static initialization. Targets and Find both read this single
    /// instance, so nothing in this class changes the table after startup.
    /// </summary>
    private static readonly IReadOnlyList<VisualGuideTarget> _targets = Build();

    /// <summary>
    /// Exposes the same list Find scans, in Build's order. That order fixes the sequence in which
    /// Find records hits but not which target wins, because a tie at the top length gives null
    /// rather than the first entry.
    /// </summary>
    public static IReadOnlyList<VisualGuideTarget> Targets => _targets;

    /// <summary>
    /// True when the target names a menu root or belongs to one of the five menu topics; the
    /// is-pattern applies only to Topic, not to the whole || expression. The two tests differ for
    /// the entries Build creates directly with new: "menu-ocr-file" has topic "Ocr" but
    /// MenuRootName "GuideEditMenu", so it counts as a menu target, while "tab-ocr" has the same
    /// topic and no root, so it does not.
    /// </summary>
    public static bool IsMenuTarget(VisualGuideTarget t)
        => t.MenuRootName != null
           || t.Topic is "File" or "Edit" or "View" or "Settings" or "Help";

    /// <summary>
    /// Each entry passes, in order, an id, a label key, a topic and a fourth string, followed by
    /// one of three shapes. The shapes are a run of alias strings, an alias array plus a
    /// description key, or a menu root name plus an alias array and an optional description key. C#
    /// overload resolution maps each shape to the matching T helper. The entries written with new
    /// pass the same seven values directly, with a null description key.
    /// </summary>
    private static VisualGuideTarget[] Build()
    {
        // Overlapping aliases are settled by length in Find, not by position in this array. For
        // "tangente disegno", "tan" matches through "tangente" (8 characters) and "draw-shape-tan"
        // through "tangente disegno" (16), so the drawing tool wins. Many entries share a label
        // key: most Symbols entries use "Ui.Cnt.empty_27", "sin" and "arcsin" both use "Sym.Sin",
        // and "plus-inf", "minus-inf" and "infty" share "Sym.Infinity". When Find localizes
        // labels, those entries therefore receive the same extra alias text.
        return new[]
        {
            T("tab-base", "Ui.Cnt.Base", "Base", "GuideTabBase",
                "scheda base", "toolbar base", "base tab"),
            T("tab-greek", "Ui.Cnt.Greci", "Greek", "GuideTabGreek",
                "scheda greci", "lettere greche", "greek tab", "greci"),
            T("tab-log", "Ui.Cnt.Log", "Log", "GuideTabLog",
                "scheda log", "log tab"),
            T("tab-trig", "Ui.Cnt.Trig", "Trig", "GuideTabTrig",
                "scheda trig", "trigonometria", "trig tab"),
            T("tab-analysis", "Ui.Cnt.Analisi", "Analysis", "GuideTabAnalysis",
                "scheda analisi", "analisi", "analysis tab"),
            T("tab-symbols", "Ui.Cnt.Simboli", "Symbols", "GuideTabSymbols",
                "scheda simboli", "simboli", "symbols tab"),
            T("tab-logic", "Ui.Cnt.Logica", "Logic", "GuideTabLogic",
                "scheda logica", "logica", "logic tab"),
            T("tab-chemistry", "Ui.Cnt.Chimica", "Chemistry", "GuideTabChemistry",
                "scheda chimica", "chimica", "chemistry tab", "reazioni"),
            T("tab-matrix", "Ui.Cnt.Matrici", "Matrix", "GuideTabMatrix",
                "scheda matrici", "matrici", "matrix tab"),
            T("tab-text", "Ui.Cnt.Testo", "Text", "GuideTabText",
                "scheda testo", "modalità testo", "text mode", "testo"),
            T("tab-draw", "Ui.Cnt.Disegna", "Draw", "GuideTabDraw",
                "scheda disegna", "modalità disegna", "draw mode", "disegna"),
            T("tab-signchart", "Ui.Cnt.Segni", "SignChart", "GuideTabSignChart",
                "scheda segni", "studio dei segni", "sign chart"),
            T("tab-ocr", "Ui.Cnt.OCR", "Ocr", "GuideTabOcr",
                "scheda ocr", "modalità ocr", "ocr mode"),

            T("fraction", "Menu.Math.Fraction", "Base", "GuideFraction",
                "frazione", "fraction", "fracción", "fraction a/b"),
            T("power", "Menu.Math.Power", "Base", "GuidePower",
                "potenza", "apice", "power", "esponente", "exponent"),
            T("subscript", "Menu.Math.Subscript", "Base", "GuideSubscript",
                "pedice", "subscript"),
            T("multiply", "Menu.Math.Multiply", "Base", "GuideMultiply",
                "moltiplicazione", "multiply", "per ·"),
            T("parens", "Menu.Math.Parens", "Base", "GuideParens",
                "parentesi", "parentheses", "tonde"),
            T("brackets", "Menu.Math.Brackets", "Base", "GuideBrackets",
                "quadre", "brackets"),
            T("braces", "Menu.Math.Braces", "Base", "GuideBraces",
                "sistema", "graffa", "braces", "sistema equazioni"),
            T("abs", "Menu.Math.Abs", "Base", "GuideAbs",
                "valore assoluto", "absolute value", "assoluto"),
            T("root", "Menu.Math.Root", "Base", "GuideRoot",
                "radice", "root", "racine", "raíz", "√"),
            T("root-index", "Menu.Math.RootIndex", "Base", "GuideRootIndex",
                "radice con indice", "nth root", "radice n-esima"),
            T("equals", "Ui.Tip.Uguale_oppure_Shift_0", "Base", "GuideEquals",
                "uguale", "equals", "="),
            T("plus", "Ui.Tip.Pi", "Base", "GuidePlus", "più", "plus", "+"),
            T("minus", "Ui.Tip.Meno", "Base", "GuideMinus", "meno", "minus", "−"),
            T("divide", "Ui.Tip.Divisione", "Base", "GuideDivide",
                "divisione", "divide", "÷"),

            T("log", "Sym.Log", "Log", "GuideLogFn", "logaritmo", "logarithm", "log("),
            T("ln", "Sym.Ln", "Log", "GuideLn", "logaritmo naturale", "ln", "natural log"),
            T("log-base", "Sym.LogBase", "Log", "GuideLog",
                "logaritmo in base", "log base", "logₙ"),
            T("exp", "Sym.Exp", "Log", "GuideExp", "esponenziale", "exponential", "e^x", "eˣ"),

            T("sin", "Sym.Sin", "Trig", "GuideSin", "seno", "sin", "sine"),
            T("cos", "Sym.Cos", "Trig", "GuideCos", "coseno", "cos", "cosine"),
            T("tan", "Sym.Tan", "Trig", "GuideTan", "tangente", "tan", "tangent"),
            T("cot", "Ui.Tip.Cotangente_cot", "Trig", "GuideCot", "cotangente", "cot", "cotangent"),
            T("sec", "Ui.Tip.Secante_sec", "Trig", "GuideSec", "secante", "sec", "secant"),
            T("csc", "Ui.Tip.Cosecante_csc", "Trig", "GuideCsc", "cosecante", "csc", "cosecant"),
            T("arcsin", "Sym.Sin", "Trig", "GuideArcsin", "arcoseno", "arcsin", "arcsen"),
            T("arccos", "Sym.Cos", "Trig", "GuideArccos", "arcocoseno", "arccos"),
            T("arctan", "Sym.Tan", "Trig", "GuideArctan", "arcotangente", "arctan"),

            T("cancel", "Menu.Math.Cancel", "Analysis", "GuideCancel",
                "sbarra", "barrato", "semplificazione", "strike", "cancel term"),
            T("sum", "Menu.Math.Sum", "Analysis", "GuideSum",
                "somma", "sum", "sigma somma", "∑"),
            T("product", "Menu.Math.Product", "Analysis", "GuideProduct",
                "prodotto", "product", "Π…"),
            T("integral", "Menu.Math.Integral", "Analysis", "GuideIntegral",
                "integrale", "integral", "intégrale", "∫"),
            T("limit", "Menu.Math.Limit", "Analysis", "GuideLimit", "limite", "limit", "lim"),
            T("limit-right", "Menu.Math.LimitRight", "Analysis", "GuideLimitRight",
                "limite destro", "right-hand limit", "limite da destra"),
            T("limit-left", "Menu.Math.LimitLeft", "Analysis", "GuideLimitLeft",
                "limite sinistro", "left-hand limit", "limite da sinistra"),
            T("limit-pinf", "Menu.Math.LimitPInf", "Analysis", "GuideLimitPInf",
                "limite più infinito", "lim x→+∞"),
            T("limit-ninf", "Menu.Math.LimitNInf", "Analysis", "GuideLimitNInf",
                "limite meno infinito", "lim x→−∞"),
            T("plus-inf", "Sym.Infinity", "Analysis", "GuidePlusInf",
                "più infinito", "+∞", "plus infinity"),
            T("minus-inf", "Sym.Infinity", "Analysis", "GuideMinusInf",
                "meno infinito", "−∞", "minus infinity"),
            T("lim-form-00", "Tpl.lim-form-00", "Analysis", "GuideLimForm00",
                "forma indeterminata 0/0", "0/0"),
            T("lim-form-ii", "Tpl.lim-form-ii", "Analysis", "GuideLimFormIi",
                "forma indeterminata ∞/∞", "∞/∞"),
            T("lim-form-0i", "Tpl.lim-form-0i", "Analysis", "GuideLimForm0i",
                "forma indeterminata 0·∞"),
            T("lim-form-ii-diff", "Tpl.lim-form-ii-diff", "Analysis", "GuideLimFormIiDiff",
                "forma indeterminata ∞−∞"),
            T("lim-form-1i", "Tpl.lim-form-1i", "Analysis", "GuideLimForm1i",
                "forma indeterminata 1^∞"),
            T("lim-asy-h", "Tpl.lim-asy-h", "Analysis", "GuideLimAsyH",
                "asintoto orizzontale", "horizontal asymptote"),
            T("lim-asy-v", "Tpl.lim-asy-v", "Analysis", "GuideLimAsyV",
                "asintoto verticale", "vertical asymptote"),
            T("derivative", "Menu.Math.Derivative", "Analysis", "GuideDerivative",
                "derivata", "derivative", "d/dx"),
            T("partial", "Ui.Tip.Derivata_parziale", "Analysis", "GuidePartial",
                "derivata parziale", "partial derivative", "∂"),
            T("nabla", "Ui.Tip.Nabla", "Analysis", "GuideNabla", "nabla", "gradiente", "∇"),
            T("factorial", "Ui.Tip.Fattoriale", "Analysis", "GuideFactorial",
                "fattoriale", "factorial", "n!"),

            T("f1", "Sym.F1", "Symbols", "GuideF1", "funzione f1", "f₁", "f1"),
            T("f2", "Sym.F2", "Symbols", "GuideF2", "funzione f2", "f₂", "f2"),
            T("pi", "Sym.Pi", "Symbols", "GuidePi", "pi greco", "pi", "π"),
            T("pm", "Ui.Cnt.empty_21", "Symbols", "GuidePm", "più o meno", "plus minus", "±"),
            T("leq", "Sym.LessEqual", "Symbols", "GuideLeq",
                "minore o uguale", "less equal", "≤"),
            T("geq", "Sym.GreaterEqual", "Symbols", "GuideGeq",
                "maggiore o uguale", "greater equal", "≥"),
            T("neq", "Sym.NotEqual", "Symbols", "GuideNeq", "diverso", "not equal", "≠"),
            T("infty", "Sym.Infinity", "Symbols", "GuideInfty", "infinito", "infinity", "∞"),
            T("approx", "Ui.Cnt.empty_26", "Symbols", "GuideApprox",
                "approssimato", "approximately", "≈"),
            T("arrow", "Ui.Tip.Freccia_es_x_a_nei_limiti", "Symbols", "GuideArrow",
                "freccia", "arrow", "→", "freccia destra"),
            T("arrow-left", "Ui.Cnt.empty_27", "Symbols", "GuideArrowLeft",
                "freccia sinistra", "left arrow", "←"),
            T("arrow-both", "Ui.Cnt.empty_27", "Symbols", "GuideArrowBoth",
                "freccia doppia", "double arrow", "↔"),
            T("arrow-up", "Ui.Cnt.empty_27", "Symbols", "GuideArrowUp", "freccia su", "arrow up"),
            T("arrow-down", "Ui.Cnt.empty_27", "Symbols", "GuideArrowDown", "freccia giù", "arrow down"),
            T("arrow-implies-left", "Ui.Cnt.empty_27", "Symbols", "GuideArrowImpliesLeft",
                "implicazione sinistra", "⇐"),
            T("arrow-mapsto", "Ui.Cnt.empty_27", "Symbols", "GuideArrowMapsTo", "mapsto", "va in", "↦"),
            T("equiv", "Ui.Cnt.empty_27", "Symbols", "GuideEquiv",
                "congruente", "equivalent", "≡"),
            T("similar", "Ui.Cnt.empty_27", "Symbols", "GuideSimilar", "simile", "similar", "∼"),
            T("mp", "Ui.Cnt.empty_21", "Symbols", "GuideMp", "meno o più", "minus plus", "∓"),
            T("proportional", "Ui.Cnt.empty_27", "Symbols", "GuideProportional",
                "proporzionale", "proportional", "∝"),
            T("asterisk", "Ui.Cnt.empty_27", "Symbols", "GuideAsterisk", "asterisco", "∗"),
            T("compose", "Ui.Cnt.empty_27", "Symbols", "GuideCompose", "composizione", "compose", "∘"),
            T("element-of", "Ui.Cnt.empty_27", "Symbols", "GuideElementOf",
                "appartiene", "element of", "∈", "appartenenza"),
            T("not-element-of", "Ui.Cnt.empty_27", "Symbols", "GuideNotElementOf",
                "non appartiene", "not element of", "∉"),
            T("subset", "Ui.Cnt.empty_27", "Symbols", "GuideSubset", "sottoinsieme", "subset", "⊂"),
            T("superset", "Ui.Cnt.empty_27", "Symbols", "GuideSuperset",
                "sovrainsieme", "superset", "⊃"),
            T("subset-eq", "Ui.Cnt.empty_27", "Symbols", "GuideSubsetEq",
                "sottoinsieme o uguale", "⊆"),
            T("superset-eq", "Ui.Cnt.empty_27", "Symbols", "GuideSupersetEq",
                "sovrainsieme o uguale", "⊇"),
            T("union", "Ui.Cnt.empty_27", "Symbols", "GuideUnion", "unione", "union", "∪"),
            T("intersection", "Ui.Cnt.empty_27", "Symbols", "GuideIntersection",
                "intersezione insiemi", "intersection set", "∩"),
            T("empty-set", "Ui.Cnt.empty_27", "Symbols", "GuideEmptySet",
                "insieme vuoto", "empty set", "∅"),
            T("angle", "Ui.Cnt.empty_27", "Symbols", "GuideAngle", "angolo", "angle", "∠"),
            T("parallel", "Ui.Cnt.empty_27", "Symbols", "GuideParallel",
                "parallelo", "parallel", "∥"),
            T("divides", "Ui.Cnt.empty_27", "Symbols", "GuideDivides",
                "divisibilità", "divides", "∣"),
            T("angle-bracket-left", "Ui.Cnt.empty_27", "Symbols", "GuideAngleBracketLeft",
                "parentesi angolare sinistra", "⟨"),
            T("angle-bracket-right", "Ui.Cnt.empty_27", "Symbols", "GuideAngleBracketRight",
                "parentesi angolare destra", "⟩"),
            T("therefore", "Ui.Cnt.empty_27", "Symbols", "GuideTherefore",
                "simbolo quindi", "therefore", "∴"),
            T("because", "Ui.Cnt.empty_27", "Symbols", "GuideBecause",
                "simbolo perché", "because", "∵"),
            T("ellipsis", "Ui.Cnt.empty_27", "Symbols", "GuideEllipsis", "puntini", "ellipsis", "…"),
            T("cdots", "Ui.Cnt.empty_27", "Symbols", "GuideCdots",
                "puntini centrati", "cdots", "⋯"),

            T("and", "Ui.Tip.AND_congiunzione", "Logic", "GuideAnd",
                "and", "congiunzione", "∧"),
            T("or", "Ui.Tip.OR_disgiunzione", "Logic", "GuideOr", "or", "disgiunzione", "∨"),
            T("xor", "Ui.Tip.XOR_or_esclusivo", "Logic", "GuideXor",
                "xor", "or esclusivo", "⊕"),
            T("not", "Ui.Tip.NOT_negazione", "Logic", "GuideNot", "not", "negazione", "¬"),
            T("implies", "Ui.Tip.Implicazione", "Logic", "GuideImplies", "implicazione", "implies", "⇒"),
            T("iff", "Ui.Tip.Doppia_implicazione_se_e_solo_se", "Logic", "GuideIff",
                "se e solo se", "iff", "⇔"),
            T("forall", "Ui.Tip.Per_ogni", "Logic", "GuideForall", "per ogni", "forall", "∀"),
            T("exists", "Ui.Tip.Esiste", "Logic", "GuideExists", "esiste", "exists", "∃"),
            T("exists-unique", "Ui.Tip.Esiste_ed_unico", "Logic", "GuideExistsUnique",
                "esiste ed unico", "∃!"),
            T("top", "Ui.Tip.Vero", "Logic", "GuideTop", "vero", "top", "⊤"),
            T("bot", "Ui.Tip.Falso_contraddizione", "Logic", "GuideBot",
                "falso", "bottom", "⊥"),
            T("nand", "Ui.Tip.NAND", "Logic", "GuideNand", "nand", "⊼"),
            T("nor", "Ui.Tip.NOR", "Logic", "GuideNor", "nor", "⊽"),

            T("chem-reaction", "Ui.Tip.Chimica_reazione", "Chemistry", "GuideChemReaction",
                "reazione", "reaction arrow", "freccia reazione"),
            T("chem-inverse", "Ui.Tip.Chimica_inversa", "Chemistry", "GuideChemInverse",
                "reazione inversa", "inverse reaction"),
            T("chem-reversible", "Ui.Tip.Chimica_reversibile", "Chemistry", "GuideChemReversible",
                "reazione reversibile", "reversible"),
            T("chem-eq", "Ui.Tip.Chimica_equilibrio", "Chemistry", "GuideChemEq",
                "equilibrio", "equilibrium", "⇌"),
            T("chem-rev", "Ui.Tip.Chimica_equilibrio_inverso", "Chemistry", "GuideChemRev",
                "equilibrio inverso", "reverse equilibrium", "⇋"),
            T("chem-both", "Ui.Tip.Chimica_doppie", "Chemistry", "GuideChemBoth",
                "doppia freccia", "reversible reaction", "⇄"),
            T("chem-both-inv", "Ui.Tip.Chimica_doppie_inverse", "Chemistry", "GuideChemBothInv",
                "doppia freccia inversa", "⇆"),
            T("chem-gas", "Ui.Tip.Chimica_gas", "Chemistry", "GuideChemGas",
                "gas", "sviluppo di gas", "gas che si sviluppa"),
            T("chem-prec", "Ui.Tip.Chimica_precipitato", "Chemistry", "GuideChemPrec",
                "precipitato", "precipitate"),
            T("chem-deg", "Ui.Tip.Chimica_grado", "Chemistry", "GuideChemDeg",
                "grado", "degree", "°"),
            T("chem-dot", "Ui.Tip.Moltiplicazione_oppure_Shift", "Chemistry", "GuideChemDot",
                "punto medio chimica", "dot chemistry"),
            T("chem-pm", "Ui.Cnt.empty_21", "Chemistry", "GuideChemPm", "più o meno chimica"),
            T("chem-heat", "Ui.Tip.Chimica_calore", "Chemistry", "GuideChemHeat",
                "calore", "delta calore", "Δ calore"),
            T("chem-harpoon", "Ui.Tip.Chimica_arpione", "Chemistry", "GuideChemHarpoon",
                "arpione", "harpoon", "⇀"),
            T("chem-harpoon-down", "Ui.Tip.Chimica_arpione_giu", "Chemistry", "GuideChemHarpoonDown",
                "arpione giù", "⇁"),
            T("chem-harpoon-left", "Ui.Tip.Chimica_arpione_sx", "Chemistry", "GuideChemHarpoonLeft",
                "arpione sinistro", "↼"),
            T("chem-harpoon-left-down", "Ui.Tip.Chimica_arpione_sx_giu", "Chemistry",
                "GuideChemHarpoonLeftDown", "arpione sinistro giù", "↽"),

            T("orbital-up", "Ui.Tip.Orbitale_singolo", "Chemistry", "GuideOrbitalUp",
                "orbitale singolo", "un elettrone", "boxed up", "orbitale"),
            T("orbital-pair", "Ui.Tip.Orbitale_coppia", "Chemistry", "GuideOrbitalPair",
                "coppia elettroni", "elettroni appaiati", "boxed pair", "orbitale coppia"),
            T("orbital-empty", "Ui.Tip.Orbitale_vuoto", "Chemistry", "GuideOrbitalEmpty",
                "orbitale vuoto", "empty orbital"),
            T("orbital-name", "Ui.Tip.Orbita_nome", "Chemistry", "GuideOrbitalName",
                "nome orbitale", "orbitale 1s", "orbitale 2p", "underbrace"),

            T("sys2", "Ui.Tip.Sistema_a_2_equazioni_graffa_sinistra", "Matrix", "GuideSys2",
                "sistema 2 equazioni", "2 eq", "{ 2"),
            T("sys3", "Ui.Tip.Sistema_a_3_equazioni_graffa_sinistra", "Matrix", "GuideSys3",
                "sistema 3 equazioni", "3 eq", "{ 3"),
            T("sys4", "Ui.Tip.Sistema_a_4_equazioni_graffa_sinistra", "Matrix", "GuideSys4",
                "sistema 4 equazioni", "4 eq", "{ 4"),
            T("mat2x2", "Ui.Tip.Matrice_2_2_con_parentesi_tonde_pmatrix", "Matrix", "GuideMat2x2",
                "matrice 2x2", "2×2", "pmatrix 2"),
            T("mat3x3", "Ui.Tip.Matrice_3_3_con_parentesi_tonde_pmatrix", "Matrix", "GuideMat3x3",
                "matrice 3x3", "3×3", "pmatrix 3"),
            T("bmat2x2", "Ui.Tip.Matrice_2_2_con_quadre_bmatrix", "Matrix", "GuideBMat2x2",
                "matrice quadre 2x2", "bmatrix 2"),
            T("bmat3x3", "Ui.Tip.Matrice_3_3_con_quadre_bmatrix", "Matrix", "GuideBMat3x3",
                "matrice quadre 3x3", "bmatrix 3"),
            T("mat2x3", "Ui.Tip.Matrice_2_3_con_parentesi_tonde", "Matrix", "GuideMat2x3",
                "matrice 2x3", "2×3"),
            T("mat3x2", "Ui.Tip.Matrice_3_2_con_parentesi_tonde", "Matrix", "GuideMat3x2",
                "matrice 3x2", "3×2"),

            T("alpha", "Ui.Cnt.empty_41", "Greek", "GuideAlpha", "alpha", "alfa", "α"),
            T("beta", "Ui.Cnt.empty_42", "Greek", "GuideBeta", "beta", "β"),
            T("gamma", "Ui.Cnt.empty_43", "Greek", "GuideGamma", "gamma", "γ"),
            T("delta", "Ui.Cnt.empty_44", "Greek", "GuideDelta", "delta", "δ"),
            T("epsilon", "Ui.Cnt.empty_45", "Greek", "GuideEpsilon", "epsilon", "ε"),
            T("theta", "Ui.Cnt.empty_46", "Greek", "GuideTheta", "theta", "θ"),
            T("lambda", "Ui.Cnt.empty_47", "Greek", "GuideLambda", "lambda", "λ"),
            T("mu", "Ui.Cnt.empty_48", "Greek", "GuideMu", "mu", "μ"),
            T("sigma", "Ui.Cnt.empty_49", "Greek", "GuideSigma", "sigma", "σ"),
            T("phi", "Ui.Cnt.empty_50", "Greek", "GuidePhi", "phi", "φ"),
            T("omega", "Ui.Cnt.empty_51", "Greek", "GuideOmega", "omega", "ω"),
            T("Delta", "Ui.Cnt.empty_52", "Greek", "GuideDeltaCap", "delta maiuscolo", "Δ"),
            T("Sigma", "Ui.Cnt.empty_53", "Greek", "GuideSigmaCap", "sigma maiuscolo", "Σ"),
            T("PiCap", "Ui.Cnt.empty_54", "Greek", "GuidePiCap", "pi maiuscolo", "Π"),
            T("Omega", "Ui.Cnt.empty_55", "Greek", "GuideOmegaCap", "omega maiuscolo", "Ω"),
            T("ThetaCap", "Ui.Cnt.empty_56", "Greek", "GuideThetaCap", "theta maiuscolo", "Θ"),
            T("LambdaCap", "Ui.Cnt.empty_57", "Greek", "GuideLambdaCap", "lambda maiuscolo", "Λ"),
            T("PhiCap", "Ui.Cnt.empty_58", "Greek", "GuidePhiCap", "phi maiuscolo", "Φ"),

            T("zeta", "Ui.Cnt.empty_41", "Greek", "GuideZeta", "zeta", "ζ"),
            T("eta", "Ui.Cnt.empty_41", "Greek", "GuideEta", "eta", "η"),
            T("theta-var", "Ui.Cnt.empty_46", "Greek", "GuideThetaVar", "theta variante", "ϑ"),
            T("iota", "Ui.Cnt.empty_41", "Greek", "GuideIota", "iota", "ι"),
            T("kappa", "Ui.Cnt.empty_41", "Greek", "GuideKappa", "kappa", "κ"),
            T("nu", "Ui.Cnt.empty_41", "Greek", "GuideNu", "nu", "ν"),
            T("xi", "Ui.Cnt.empty_41", "Greek", "GuideXi", "xi", "ξ"),
            T("rho", "Ui.Cnt.empty_41", "Greek", "GuideRho", "rho", "ρ"),
            T("tau", "Ui.Cnt.empty_41", "Greek", "GuideTau", "tau", "τ"),
            T("upsilon", "Ui.Cnt.empty_41", "Greek", "GuideUpsilon", "upsilon", "υ"),
            T("chi", "Ui.Cnt.empty_41", "Greek", "GuideChi", "chi", "χ"),
            T("psi", "Ui.Cnt.empty_41", "Greek", "GuidePsi", "psi", "ψ"),
            T("GammaCap", "Ui.Cnt.empty_41", "Greek", "GuideGammaCap", "gamma maiuscolo", "Γ"),
            T("XiCap", "Ui.Cnt.empty_41", "Greek", "GuideXiCap", "xi maiuscolo", "Ξ"),
            T("PsiCap", "Ui.Cnt.empty_41", "Greek", "GuidePsiCap", "psi maiuscolo", "Ψ"),

            T("bold", "Ui.Tip.Grassetto_Ctrl_B", "Text", "GuideBold", "grassetto", "bold"),
            T("italic", "Ui.Tip.Corsivo_Ctrl_I", "Text", "GuideItalic", "corsivo", "italic"),
            T("underline", "Ui.Tip.Sottolineato_Ctrl_U", "Text", "GuideUnderline",
                "sottolineato", "underline"),
            T("title-size", "Ui.Cnt.Titolo", "Text", "GuideTitleSize", "titolo testo", "preset titolo"),
            T("normal-size", "Ui.Cnt.Normale", "Text", "GuideNormalSize",
                "normale testo", "preset normale"),
            T("align-left", "Ui.Tip.Allinea_a_sinistra", "Text", "GuideAlignLeft",
                "allinea a sinistra", "align left"),
            T("align-center", "Ui.Tip.Allinea_al_centro", "Text", "GuideAlignCenter",
                "allinea al centro", "align center"),

            T("ocr-file", "Ui.Hdr.OCR_da_file", "Ocr", "GuideOcrFile",
                "ocr da file", "ocr from file", "riconosci da file"),
            T("ocr-clipboard", "Ui.Hdr.OCR_da_a_ppunti", "Ocr", "GuideOcrClipboard",
                "ocr da appunti", "ocr from clipboard", "ocr clipboard"),
            T("ocr-screen", "Ui.Hdr.OCR_da_schermo", "Ocr", "GuideOcrScreen",
                "ocr da schermo", "ocr from screen", "cattura schermo"),

            T("draw-select", "Ui.Tip.Seleziona_e_sposta_disegno", "Draw", "GuideDrawSelect",
                new[] { "seleziona disegno", "draw select", "manina", "colore disegno", "linea tratteggiata",
                "tratteggiata", "spessore disegno", "grossetta", "sottile disegno",
                "numeri sugli assi", "piano cartesiano" }, "Guide.Desc.DrawSelect"),
            T("draw-area-select", "Ui.Tip.Seleziona_area", "Draw", "GuideDrawAreaSelect",
                "seleziona area", "area select", "selezione rettangolo", "marquee",
                "seleccionar área", "sélection de zone"),
            T("draw-point", "Ui.Cnt.Punto", "Draw", "GuideDrawPoint",
                new[] { "punto disegno", "draw point", "strumento punto", "crea angolo", "angolo disegno",
                "create angle", "créer un angle", "crear ángulo" }, "Guide.Desc.DrawPoint"),
            T("draw-line", "Ui.Cnt.Linea", "Draw", "GuideDrawLine",
                "linea disegno", "draw line", "strumento linea", "segmento"),
            T("draw-infinite-line", "Ui.Cnt.Retta", "Draw", "GuideDrawInfiniteLine",
                "retta", "draw infinite line", "strumento retta", "infinite line",
                "recta", "droite"),
            T("draw-polygon", "Ui.Cnt.Poligono", "Draw", "GuideDrawPolygon",
                new[] { "poligono", "polygon", "strumento poligono", "draw polygon", "polygone", "polígono" },
                "Guide.Desc.DrawPolygon"),
            T("draw-vector", "Ui.Tip.Due_click_vettore", "Draw", "GuideDrawVector",
                "vettore", "draw vector", "strumento vettore"),
            T("draw-new", "Ui.Cnt.Nuovo_disegno", "Draw", "GuideDrawNew",
                "nuovo disegno", "new drawing", "cancella piano"),
            T("draw-insert", "Ui.Cnt.Inserisci_nel_foglio", "Draw", "GuideDrawInsert",
                "inserisci disegno", "inserisci nel foglio", "insert drawing"),
            T("draw-undo", "Ui.Tip.Annulla_ultimo_tratto", "Draw", "GuideDrawUndo",
                "annulla tratto", "undo stroke"),
            T("draw-redo", "Ui.Tip.Ripristina_ultimo_tratto", "Draw", "GuideDrawRedo",
                "ripristina tratto", "redo stroke", "ripristina disegno"),
            T("draw-fullscreen", "Ui.Tip.Apri_disegno_tutto_schermo", "Draw", "GuideDrawFullscreen",
                new[] { "tutto schermo", "disegno a tutto schermo", "finestra disegno a tutto schermo",
                "fullscreen disegno", "full screen", "draw full screen", "ingrandisci finestra disegno" },
                "Guide.Desc.DrawFullscreen"),
            T("draw-integrated", "Ui.Tip.Torna_disegno_schermo_integrato", "Draw", "GuideDrawIntegrated",
                new[] { "schermo integrato", "finestra integrata", "esci da tutto schermo",
                "disegno accanto al foglio", "integrated window", "exit full screen" },
                "Guide.Desc.DrawIntegrated"),
            T("draw-delete-point", "Ui.Cnt.Elimina_punto", "Draw", "GuideDrawDeletePoint",
                "elimina punto", "delete point", "cancella punto disegno"),
            T("draw-delete-curve", "Ui.Cnt.Elimina_curva", "Draw", "GuideDrawDeleteCurve",
                "elimina curva", "delete curve", "cancella curva"),
            T("draw-cancel-edge", "Ui.Cnt.Cancella", "Draw", "GuideDrawCancelEdge",
                "cancella etichetta", "cancella segmento", "clear label"),
            T("draw-label-symbols", "Ui.Tip.Simboli_etichetta", "Draw", "GuideDrawLabelSymbols",
                new[] { "simboli etichetta", "formule etichetta", "etichetta formula", "α x²",
                "label symbols", "label formulas",
                "simboli sull'etichetta", "formule sull'etichetta" }, "Guide.Desc.DrawLabelSymbols"),
            T("draw-shape-parabola", "Draw.Shape.Parabola", "Draw", "GuideShapeParabola",
                "parabola", "forma parabola"),
            T("draw-shape-circle", "Draw.Shape.Circle", "Draw", "GuideShapeCircle",
                "cerchio", "circle shape"),
            T("draw-shape-ellipse", "Draw.Shape.Ellipse", "Draw", "GuideShapeEllipse",
                "ellisse", "ellipse"),
            T("draw-shape-sin", "Draw.Shape.Sinusoid", "Draw", "GuideShapeSin",
                "sinusoide", "sinusoid", "sine wave", "forma sinusoide", "onda seno"),
            T("draw-shape-tan", "Draw.Shape.Tangent", "Draw", "GuideShapeTan",
                new[] { "tangente disegno", "tangent shape", "tangente curva", "forma tangente",
                "curva tangente" }, "Guide.Desc.DrawShapeTan"),
            T("draw-shape-exp", "Draw.Shape.Exponential", "Draw", "GuideShapeExp",
                "esponenziale disegno", "exponential shape"),
            T("draw-shape-log", "Draw.Shape.Logarithm", "Draw", "GuideShapeLog",
                "logaritmo disegno", "logarithm shape"),
            T("draw-shape-hyp", "Draw.Shape.Hyperbola", "Draw", "GuideShapeHyp",
                "iperbole", "hyperbola"),
            T("draw-shape-cubic", "Draw.Shape.Cubic", "Draw", "GuideShapeCubic", "cubica", "cubic"),

            T("sign-column", "Ui.Cnt.Colonna", "SignChart", "GuideSignColumn",
                "colonna segni", "colonna sull'asse", "sign column"),
            T("sign-move", "Ui.Cnt.Sposta", "SignChart", "GuideSignMove",
                "sposta colonna", "sposta segni", "sign move"),
            T("sign-label", "Ui.Cnt.Etichetta", "SignChart", "GuideSignLabel",
                "etichetta segni", "etichetta colonna", "sign label"),
            T("sign-add-factor", "Ui.Cnt.funzione", "SignChart", "GuideSignAddFactor",
                "aggiungi funzione", "+ funzione", "add factor"),
            T("sign-remove-factor", "Ui.Cnt.funzione_2", "SignChart", "GuideSignRemoveFactor",
                "togli funzione", "− funzione", "remove factor"),
            T("sign-delete", "Ui.Txt.Elimina", "SignChart", "GuideSignDelete",
                "elimina colonna", "cancella colonna segni"),
            T("sign-undo", "Ui.Cnt.Annulla", "SignChart", "GuideSignUndo",
                "annulla segni", "undo sign chart"),
            T("sign-clear", "Ui.Cnt.Svuota", "SignChart", "GuideSignClear",
                "svuota segni", "svuota studio", "clear sign chart"),
            T("sign-apply", "Ui.Cnt.Applica", "SignChart", "GuideSignApply",
                "applica etichetta", "applica segni"),
            T("sign-insert", "Ui.Cnt.Inserisci_nel_foglio", "SignChart", "GuideSignInsert",
                "inserisci segni", "inserisci studio dei segni"),

            T("template-panel", "Ui.Hdr.Pannello_template", "Template", "GuideTemplateToggle",
                "pannello template", "template panel", "mostrami i template"),

            T("new", "Ui.Hdr.Nuovo", "File", "MenuFileNew", "GuideFileMenu",
                new[] { "nuovo documento", "new document", "nuovo file", "crea documento" },
                "Guide.Desc.FileNew"),
            T("open", "Ui.Hdr.Apri", "File", "MenuFileOpen", "GuideFileMenu",
                new[] { "aprire file", "apri documento", "open document", "apri", "aprire" },
                "Guide.Desc.FileOpen"),
            T("save", "Ui.Hdr.Salva", "File", "MenuFileSave", "GuideFileMenu",
                new[] { "salvare", "salva documento", "save document", "salva", "salvo" },
                "Guide.Desc.FileSave"),
            T("save-as", "Ui.Hdr.Salva_con_nome", "File", "MenuFileSaveAs", "GuideFileMenu",
                new[] { "salva con nome", "save as", "salvare con nome" }, "Guide.Desc.FileSaveAs"),
            T("open-geogebra", "Ui.Hdr.Apri_GeoGebra", "File", "MenuFileOpenGeoGebra",
                "GuideFileMenu",
                new[] { "apri geogebra", "open geogebra", "abrir geogebra", "ouvrir geogebra",
                "geogebra", "scheda grafico", "modalità grafico", "graph mode", "menu geogebra" },
                "Guide.Desc.OpenGeoGebra"),
            T("import-graph", "Ui.Hdr.Importa_da_GeoGebra", "File", "MenuFileImportGeoGebra",
                "GuideFileMenu",
                new[] { "importa da geogebra", "import from geogebra", "importar desde geogebra",
                "importer depuis geogebra", "importa grafico", "import graph", "importa png",
                "menu importa grafico" }, "Guide.Desc.ImportFromGeoGebra"),
            T("export-word", "Ui.Hdr.Esporta_Word", "File", "MenuFileExportWord", "GuideFileMenu",
                new[] { "esporta word", "export word", "esportare word", "esporto word", "docx", "file word" },
                "Guide.Desc.FileExportWord"),
            T("export-pdf", "Ui.Hdr.Esporta_PDF", "File", "MenuFileExportPdf", "GuideFileMenu",
                new[] { "esporta pdf", "export pdf", "esportare pdf", "esporto pdf",
                "esportare in pdf", "esporto in pdf", "esporta in pdf",
                "salva in pdf", "salva pdf", "pdf", "esportazione pdf" }, "Guide.Desc.FileExportPdf"),
            T("print", "Ui.Hdr.S_tampa", "File", "MenuFilePrint", "GuideFileMenu",
                new[] { "stampa", "print", "stampare", "stampo" }, "Guide.Desc.FilePrint"),
            T("exit", "Ui.Hdr.Esci", "File", "MenuFileExit", "GuideFileMenu",
                new[] { "esci", "exit", "quit", "chiudi programma" }, "Guide.Desc.FileExit"),

            T("undo", "Ui.Hdr.Annulla", "Edit", "MenuEditUndo", "GuideEditMenu",
                new[] { "annulla", "undo" }),
            T("redo", "Ui.Hdr.Ripristina", "Edit", "MenuEditRedo", "GuideEditMenu",
                new[] { "ripristina", "redo" }),
            T("copy", "Ui.Hdr.Copia", "Edit", "MenuEditCopy", "GuideEditMenu", new[] { "copia", "copy" }),
            T("cut", "Ui.Hdr.Taglia", "Edit", "MenuEditCut", "GuideEditMenu", new[] { "taglia", "cut" }),
            T("paste", "Ui.Hdr.Incolla", "Edit", "MenuEditPaste", "GuideEditMenu",
                new[] { "incolla", "paste" }),
            T("new-line", "Ui.Hdr.Nuova_riga", "Edit", "MenuEditNewLine", "GuideEditMenu",
                new[] { "nuova riga", "new line" }),
            T("new-column", "Ui.Hdr.Nuova_colonna", "Edit", "MenuEditNewColumn", "GuideEditMenu",
                new[] { "nuova colonna", "new column", "aggiungi colonna", "colonna formula", "colonna",
                "column button" }, "Guide.Desc.NewColumn"),
            T("separator", "Ui.Hdr.Separatore", "Edit", "MenuEditSeparator", "GuideEditMenu",
                new[] { "separatore", "separator line" }),
            T("duplicate", "Ui.Hdr.Duplica", "Edit", "MenuEditDuplicate", "GuideEditMenu",
                new[] { "duplica", "duplicate" }),
            T("delete-line", "Ui.Hdr.Cancella_riga", "Edit", "MenuEditDeleteLine", "GuideEditMenu",
                new[] { "cancella riga", "delete line", "elimina riga" }),
            T("move-up", "Ui.Hdr.Sposta_riga_in_alto", "Edit", "MenuEditMoveUp", "GuideEditMenu",
                new[] { "sposta riga in alto", "move line up" }),
            T("move-down", "Ui.Hdr.Sposta_riga_in_basso", "Edit", "MenuEditMoveDown", "GuideEditMenu",
                new[] { "sposta riga in basso", "move line down" }),
            new VisualGuideTarget("menu-ocr-file", "Ui.Hdr.OCR_da_file", "Ocr", "MenuEditOcrFile",
                new[] { "ocr menu file", "menu ocr file" }, "GuideEditMenu", null),
            new VisualGuideTarget("menu-ocr-clip", "Ui.Hdr.OCR_da_a_ppunti", "Ocr", "MenuEditOcrClipboard",
                new[] { "ocr menu appunti" }, "GuideEditMenu", null),
            new VisualGuideTarget("menu-ocr-screen", "Ui.Hdr.OCR_da_schermo", "Ocr", "MenuEditOcrScreen",
                new[] { "ocr menu schermo" }, "GuideEditMenu", null),
            new VisualGuideTarget("menu-insert-draw", "Ui.Hdr.Inserisci_disegno", "Draw",
                "MenuEditInsertDraw", new[] { "menu inserisci disegno" }, "GuideEditMenu", null),
            new VisualGuideTarget("menu-undo-stroke", "Ui.Hdr.Annulla_tratto", "Draw",
                "MenuEditUndoStroke", new[] { "menu annulla tratto" }, "GuideEditMenu", null),
            new VisualGuideTarget("menu-new-draw", "Ui.Hdr.Nuovo_disegno", "Draw", "MenuEditNewDraw",
                new[] { "menu nuovo disegno" }, "GuideEditMenu", null),

            T("zoom-in", "Ui.Hdr.Zoom", "View", "MenuViewZoomIn", "GuideViewMenu",
                new[] { "zoom +", "zoom in", "ingrandire" }),
            T("zoom-out", "Ui.Hdr.Zoom_2", "View", "MenuViewZoomOut", "GuideViewMenu",
                new[] { "zoom −", "zoom out", "rimpicciolire" }),
            T("zoom-100", "Ui.Hdr.Zoom_100", "View", "MenuViewZoomReset", "GuideViewMenu",
                new[] { "zoom 100", "zoom 100%" }),
            T("show-pages", "Ui.Hdr.Mostra_pagine", "View", "MenuViewShowPages", "GuideViewMenu",
                new[] { "mostra pagine", "show pages" }),
            T("view-template", "Ui.Hdr.Pannello_template", "View", "MenuViewTemplatePanel",
                "GuideViewMenu", new[] { "menu pannello template" }),
            T("calculator", "Ui.Hdr.Calcolatrice", "View", "MenuViewCalculator",
                "GuideViewMenu", new[] { "calcolatrice", "calculator" }),

            T("preferences", "Ui.Hdr.Preferenze", "Settings", "MenuSettingsPreferences", "GuideSettingsMenu",
                new[] { "preferenze", "preferences", "settaggi preferenze", "anteprima edizione",
                "edition preview", "funzioni premium", "premium", "stellina premium" },
                "Guide.Desc.Preferences"),
            T("shortcuts", "Ui.Hdr.Scorciatoie", "Settings", "MenuSettingsShortcuts", "GuideSettingsMenu",
                new[] { "scorciatoie", "keyboard shortcuts settings" }),

            T("manual", "Ui.Hdr.Manuale_utente", "Help", "MenuHelpManual", "GuideHelpMenu",
                new[] { "manuale utente", "user manual" }),
            T("quick-commands", "Ui.Hdr.Comandi_veloci", "Help", "MenuHelpShortcuts", "GuideHelpMenu",
                new[] { "comandi veloci", "quick commands" }),
            T("mate-menu", "Ui.Hdr.Graffetta", "Help", "MenuHelpGraffetta", "GuideHelpMenu",
                new[] { "menu mate", "assistente mate" }),
            T("update", "Ui.Hdr.Aggiorna", "Help", "MenuHelpUpdate", "GuideHelpMenu",
                new[] { "aggiorna", "aggiornamento", "aggiorna programma", "update", "check for updates",
                "controlla aggiornamenti" }, "Guide.Desc.Update"),
            T("about", "Ui.Hdr.Informazioni_su_Stone_Mate", "Help", "MenuHelpAbout", "GuideHelpMenu",
                new[] { "informazioni", "about" }),
        };
    }

    /// <summary>
    /// Plain overload: every argument after the fourth becomes the alias array, with no menu root
    /// and no description key. It is chosen for calls like T("sin", ..., "seno", "sin", "sine"),
    /// where the aliases are listed as separate strings.
    /// </summary>
    private static VisualGuideTarget T(string id, string labelKey, string topic, string? speechKey,
        params string[] aliases)
        => new(id, labelKey, topic, speechKey, aliases, null, null);

    /// <summary>
    /// Chosen when the fifth argument is a string[] followed by a description key. The params
    /// overload cannot take this call because, with a sixth argument, its expanded form would need
    /// single strings. The menu overload cannot take it either, because it needs a string in fifth
    /// position. The result has no menu root, so IsMenuTarget decides by topic alone.
    /// </summary>
    private static VisualGuideTarget T(string id, string labelKey, string topic, string? speechKey,
        string[] aliases, string descriptionKey)
        => new(id, labelKey, topic, speechKey, aliases, null, descriptionKey);

    /// <summary>
    /// Menu overload: the fifth argument becomes MenuRootName, the alias array follows, and
    /// descriptionKey defaults to null. In Build these calls pass a "Menu..." name fourth and a
    /// "Guide...Menu" root fifth; for example "save" gets root "GuideFileMenu" and description key
    /// "Guide.Desc.FileSave". A non-null root makes IsMenuTarget true whatever the topic.
    /// </summary>
    private static VisualGuideTarget T(string id, string labelKey, string topic, string? speechKey,
        string menuRootName, string[] aliases, string? descriptionKey = null)
        => new(id, labelKey, topic, speechKey, aliases, menuRootName, descriptionKey);

    /// <summary>Find the single target whose longest alias occurs in the question.</summary>
    public static VisualGuideTarget? Find(string question, Func<string, string>? localize = null)
    {
        // Runs before any other test, so even a question that names a tool alias returns null when
        // GraffettaAssistant classifies it as an external-app request.
        if (GraffettaAssistant.IsExternalAppRequest(question))
            return null;

        // Set when the question, as given and untrimmed, starts with a location phrase, matched
        // case-insensitively. The phrases are "mostrami", "dove trovo", "dove si trova", "dov'è"
        // (apostrophe optional, straight or curly), "show me", "where is", "dónde" or "où".
        // Because of the ^ anchor and the lack of trimming, a question with leading spaces does
        // not set it. Its only role is to bypass the IsMathSolveRequest check below.
        bool locationRequest = Regex.IsMatch(
            question,
            @"^(mostrami|dove (trovo|si trova)|dov['’]?è|show me|where is|dónde|où)\b",
            RegexOptions.IgnoreCase);
        // Set when "come", "how", "como" or "comment" appears as a whole word and one of the
        // listed alternatives appears later on the same line, also bounded by \b on both sides.
        // The .* does not cross a newline without Singleline. For example, "come esporto in pdf"
        // sets it through "pdf". Like locationRequest, it only lifts the math-solve veto.
        bool howToSaveOrOpen = Regex.IsMatch(
            question,
            @"\b(come|how|como|comment)\b.*\b(esport|salv|stamp|apr|menu|menù|file|pdf|word)\b",
            RegexOptions.IgnoreCase);
        // True only when the whole trimmed question equals some hard-coded alias, compared
        // ordinal-ignore-case with no diacritic removal. "Seno" matches the "sin" entry's alias
        // "seno", but "il seno" does not. Localized aliases from EnumerateAliases are not
        // consulted here.
        bool hasExplicitToolAlias = _targets.Any(t =>
            t.Aliases.Contains(question.Trim(), StringComparer.OrdinalIgnoreCase));

        // Any of these verbs as a whole word ends the search, whatever the three flags say. For
        // example, "mostrami come calcola l'integrale" still returns null because of "calcola".
        if (Regex.IsMatch(question, @"\b(calcola|risolvi|solve|calculate|calcule|resuelve)\b",
                RegexOptions.IgnoreCase))
        {
            return null;
        }

        // Any one of the three flags is enough to skip GraffettaAssistant.IsMathSolveRequest. So
        // "dove trovo la radice", or a bare alias such as "√", is treated as a lookup even if that
        // classifier would call it math. The classifier gets a veto only when all three flags are
        // false.
        if (!locationRequest && !hasExplicitToolAlias && !howToSaveOrOpen &&
            GraffettaAssistant.IsMathSolveRequest(question))
            return null;

        // The question is normalized once: trimmed, lower-cased with the invariant culture (so no
        // locale-specific casing rules apply), then passed through RemoveDiacritics. Each alias
        // below gets the same lower-casing and RemoveDiacritics call, so both sides are compared
        // in the same form.
        string normalized = HelpTextTokenizer.RemoveDiacritics(
            question.Trim().ToLowerInvariant());
        // Holds one entry per target that matched at all, paired with the normalized length of its
        // longest matching alias; that length alone decides the winner.
        var hits = new List<(VisualGuideTarget Target, int Length)>();
        // Every target is scored with no early exit, since a later target may hold a longer
        // matching alias than an earlier one.
        foreach (var target in Targets)
        {
            // Zero means no alias of this target has matched yet; positive values come only from
            // non-empty normalized aliases.
            int best = 0;
            // Hard-coded aliases come first and localized ones after. Only the maximum length is
            // kept, so this order does not change the score.
            foreach (var alias in EnumerateAliases(target, localize))
            {
                // Aliases are not trimmed here. Spaces inside an alias such as "{ 2" or "sistema 2
                // equazioni" must appear the same way in the question.
                string normalizedAlias = HelpTextTokenizer.RemoveDiacritics(
                    alias.ToLowerInvariant());
                // A zero-length alias could only contribute length 0, which never counts as a hit,
                // so it is skipped before a pattern is built. For instance, a localized label made
                // only of underscores and "…" reaches this point as an empty string.
                if (normalizedAlias.Length == 0)
                {
                    continue;
                }

                // The alias must stand alone: the lookbehind and lookahead reject a letter or
                // digit from any script directly before or after it. Regex.Escape makes symbols
                // such as "+", "(" or "{" literal. Unlike \b, this also works for aliases that
                // begin or end with a symbol. So "log" does not match inside "logaritmo" (followed
                // by "a"), while "ln" matches in "ln(x)". Likewise "+" does not match in "2+3"
                // (preceded by "2") but does in "dove trovo il +".
                if (Regex.IsMatch(normalized,
                        "(?<![\\p{L}\\p{N}])" + Regex.Escape(normalizedAlias) + "(?![\\p{L}\\p{N}])"))
                {
                    // Keeps the longest matching alias for this target, counted in UTF-16
                    // characters of the normalized alias, so a single-symbol alias like "∫" scores
                    // 1.
                    best = Math.Max(best, normalizedAlias.Length);
                }
            }

            // A target that matched nothing is left out rather than stored with 0, so hits.Max
            // below never sees a zero.
            if (best > 0)
            {
                // Each target is added at most once, because the inner loop has already folded all
                // its aliases into one maximum.
                hits.Add((target, best));
            }
        }

        // Reached when no alias of any target stands alone in the question.
        if (hits.Count == 0)
        {
            // This is the same null the earlier screens return, so a caller cannot tell a filtered
            // question from one that named no item.
            return null;
        }

        // For "mostrami la radice con indice", "root" scores 6 through "radice" and "root-index"
        // scores 17 through "radice con indice". The top length is 17, and only root-index reaches
        // it.
        int longest = hits.Max(h => h.Length);
        // Collects every target tied at the top length; Distinct collapses equal entries before
        // counting them.
        var bestTargets = hits.Where(h => h.Length == longest)
            .Select(h => h.Target)
            .Distinct()
            .ToArray();
        // Ambiguity yields null instead of a guess. With localize, "draw-insert" and "sign-insert"
        // share the label key "Ui.Cnt.Inserisci_nel_foglio". If that key resolves to text equal to
        // draw-insert's alias "inserisci nel foglio", a question containing it gives both targets
        // 20 and the result is null.
        return bestTargets.Length == 1 ? bestTargets[0] : null;
    }

    /// <summary>
    /// Lazily yields the strings Find tests for one target: the hard-coded aliases, then, only when
    /// localize is supplied, the localized description and label. Because this is an iterator,
    /// localize runs inside Find's loop. It is called up to twice per target on every Find call,
    /// and never when localize is null.
    /// </summary>
    private static IEnumerable<string> EnumerateAliases(
        VisualGuideTarget target, Func<string, string>? localize)
    {
        // Hard-coded aliases are yielded unchanged; Find does the lower-casing and diacritic
        // removal.
        foreach (string alias in target.Aliases)
        {
            yield return alias;
        }
        // Without a localizer, only the phrases written in Build take part in matching.
        if (localize is null)
        {
            yield break;
        }

        // Description and label keys resolved in the active UI language
        // provide extra matching vocabulary.
        if (target.DescriptionKey is { Length: > 0 })
        {
            // Only entries built with a description key reach this point, for example "save" with
            // "Guide.Desc.FileSave". The localized text is matched as one whole alias, so it
            // counts only when the question contains the entire description; its length then
            // competes like any other alias.
            string description = localize(target.DescriptionKey);
            // Blank text, or a result equal to the key itself (ordinal comparison), is treated as
            // having no translation, so the raw key never becomes a matchable alias.
            if (!string.IsNullOrWhiteSpace(description)
                && description != target.DescriptionKey)
            {
                // Trimmed so the question needs no surrounding spaces to match, and so the score
                // length counts only the text itself.
                yield return description.Trim();
            }
        }

        // The label is looked up for every target, including the many that share a label key.
        // Those targets then receive identical label text and can tie in Find.
        string label = localize(target.LabelKey);
        if (!string.IsNullOrWhiteSpace(label) && label != target.LabelKey)
        {
            // Underscores and "…" are removed from the localized label before matching. For
            // example, a label such as "_Salva con nome…" becomes "Salva con nome", which after
            // Find's lower-casing equals the "save-as" alias "salva con nome".
            yield return label
                .Replace("_", string.Empty, StringComparison.Ordinal)
                .Replace("…", string.Empty, StringComparison.Ordinal)
                .Trim();
        }
    }
}
