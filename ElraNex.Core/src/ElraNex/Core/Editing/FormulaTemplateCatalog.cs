/*
 * Holds a fixed formulary of one custom topic for the user's own formulas, eight built-in topics,
 * and the built-in templates, each tied to its topic by TopicId. Topics lists the custom topic
 * ahead of the built-in ones. ForTopic filters templates by topic id and keeps their declaration
 * order, and Find looks a template up by its own id. Custom-topic checks use exact ordinal
 * comparison. NormalizeCustomTopicId maps any id that is not a known custom topic to "custom".
 */
namespace ElraNex.Core.Editing;

/// <summary>
/// The formulary: built-in topics with the templates <see cref="FormulaTemplateBuilder"/> builds,
/// plus the custom topics that hold the user's own formulas.
/// </summary>
public static class FormulaTemplateCatalog
{
    /// <summary>The custom topic every user formula without a known topic falls back to.</summary>
    public const string DefaultCustomTopicId = "custom";

    /// <summary>
    /// With a single entry here, IsCustomTopic and NormalizeCustomTopicId accept exactly "custom".
    /// Any entry added here also appears ahead of the built-in topics in Topics.
    /// </summary>
    private static readonly FormulaTemplateTopic[] CustomTopicList =
    [
        new(DefaultCustomTopicId, "My formulas"),
    ];

    /// <summary>
    /// These ids must equal the TopicId values of the templates below. ForTopic compares them with
    /// ==, which is ordinal and case-sensitive, so "Eq" would find nothing.
    /// </summary>
    private static readonly FormulaTemplateTopic[] BuiltInTopics =
    [
        new("eq", "Equations"),
        new("ineq", "Inequalities"),
        new("geo", "Analytic geometry"),
        new("an", "Analysis"),
        new("lim", "Limits"),
        new("trig", "Trigonometry"),
        new("log", "Logarithms and exponentials"),
        new("logic", "Logic"),
    ];

    /// <summary>
    /// Order within a topic is the order ForTopic returns. Find takes the first match, so a
    /// duplicated template id would hide the later entry. The same pattern may appear under two
    /// topics, for example "an-lim" and "lim-xa".
    /// </summary>
    private static readonly FormulaTemplateDefinition[] Templates =
    [
        new("eq-first", "eq", "First-degree equation", "□x + □ = □"),
        new("eq-second", "eq", "Second-degree equation", "□x² + □x + □ = 0"),
        new("eq-generic", "eq", "Equation", "□ = □"),
        new("eq-proportion", "eq", "Proportion", "□ : □ = □ : □"),
        new("sys-2x2", "eq", "System of 2 equations", "{ □ ; □"),
        new("sys-3x3", "eq", "System of 3 equations", "{ □ ; □ ; □"),
        new("sys-4x4", "eq", "System of 4 equations", "{ □ ; □ ; □ ; □"),
        new("sys-2x2-linear", "eq", "Linear system 2×2", "{ □x + □y = □ ; □x + □y = □"),
        new("ineq-ge", "ineq", "Inequality ≥ 0", "□ ≥ 0"),
        new("ineq-le", "ineq", "Inequality ≤ 0", "□ ≤ 0"),
        new("ineq-between", "ineq", "Comparison", "□ ≤ □"),
        new("ineq-sign", "ineq", "Sign study", "f(□) ≥ 0"),
        new("ineq-sign-chart", "ineq", "Sign chart", "+ − +"),
        new("geo-point", "geo", "Point", "P(□; □)"),
        new("geo-line", "geo", "Line", "y = □x + □"),
        new("geo-distance", "geo", "Distance", "d = □"),
        new("an-lim", "an", "Limit", "lim x→□ □"),
        new("an-deriv", "an", "Derivative", "d/dx □"),
        new("an-int", "an", "Integral", "∫□^□"),
        new("an-sum", "an", "Sum", "Σ□^□"),
        new("an-fprime", "an", "Derivative function", "f'(x) = □"),
        new("lim-xa", "lim", "Limit as x → a", "lim x→□ □"),
        new("lim-xa-eq", "lim", "Limit equal to", "lim x→□ □ = □"),
        new("lim-right", "lim", "Right-hand limit", "lim x→□⁺ □"),
        new("lim-left", "lim", "Left-hand limit", "lim x→□⁻ □"),
        new("lim-pinf", "lim", "Limit as x → +∞", "lim x→+∞ □"),
        new("lim-ninf", "lim", "Limit as x → −∞", "lim x→−∞ □"),
        new("lim-cont", "lim", "Continuity", "lim x→□ f(x) = f(□)"),
        new("lim-form-00", "lim", "Form 0/0", "0/0"),
        new("lim-form-ii", "lim", "Form ∞/∞", "∞/∞"),
        new("lim-form-0i", "lim", "Form 0·∞", "0 · ∞"),
        new("lim-form-ii-diff", "lim", "Form ∞ − ∞", "∞ − ∞"),
        new("lim-form-1i", "lim", "Form 1^∞", "1^∞"),
        new("lim-form-00p", "lim", "Form 0⁰", "0⁰"),
        new("lim-form-i0", "lim", "Form ∞⁰", "∞⁰"),
        new("lim-asy-h", "lim", "Horizontal asymptote", "y = □"),
        new("lim-asy-v", "lim", "Vertical asymptote", "x = □"),
        new("lim-asy-o", "lim", "Oblique asymptote", "y = □x + □"),
        new("trig-sin", "trig", "Sine", "sin(□)"),
        new("trig-cos", "trig", "Cosine", "cos(□)"),
        new("trig-tan", "trig", "Tangent", "tan(□)"),
        new("trig-identity", "trig", "Fundamental identity", "sin²(□) + cos²(□) = 1"),
        new("log-ln", "log", "Natural logarithm", "ln(□)"),
        new("log-log", "log", "Logarithm", "log(□)"),
        new("log-base", "log", "Logarithm in base", "log□(□)"),
        new("log-exp", "log", "Exponential", "e^□"),
        new("logic-and", "logic", "And", "□ ∧ □"),
        new("logic-or", "logic", "Or", "□ ∨ □"),
        new("logic-implies", "logic", "Implies", "□ ⇒ □"),
        new("logic-iff", "logic", "If and only if", "□ ⇔ □"),
        new("logic-forall", "logic", "For all", "∀□"),
        new("logic-exists", "logic", "Exists", "∃□"),
    ];

    /// <summary>Custom topics first, so the user's formulary opens first; then the built-in ones.</summary>
    public static IReadOnlyList<FormulaTemplateTopic> Topics { get; } = [.. CustomTopicList, .. BuiltInTopics];

    /// <summary>
    /// This is the backing array itself behind a read-only interface. Topics, by contrast, is a new
    /// collection made by spreading both arrays once, at type initialization.
    /// </summary>
    public static IReadOnlyList<FormulaTemplateTopic> CustomTopics { get; } = CustomTopicList;

    /// <summary>
    /// Null returns false without scanning. The match is exact and ordinal, so " custom" or
    /// "Custom" are not custom topics; input that may carry whitespace should go through
    /// NormalizeCustomTopicId.
    /// </summary>
    public static bool IsCustomTopic(string? topicId) =>
        topicId is not null && CustomTopicList.Any(t => string.Equals(t.Id, topicId, StringComparison.Ordinal));

    /// <summary>A known custom topic id as it is; anything else (null, blank, unknown) becomes the default custom topic.</summary>
    public static string NormalizeCustomTopicId(string? topicId)
    {
        // Trimming first lets " custom " map to "custom". A null id stays null and, like "" or an
        // unknown id, is rejected by IsCustomTopic.
        var trimmed = topicId?.Trim();
        // The null-forgiving operator holds because IsCustomTopic is true only for non-null input.
        // A built-in id such as "geo" is not a custom topic, so it becomes "custom" too.
        return IsCustomTopic(trimmed) ? trimmed! : DefaultCustomTopicId;
    }

    /// <summary>The built-in templates of a topic in panel order; none for a custom topic.</summary>
    public static IReadOnlyList<FormulaTemplateDefinition> ForTopic(string? topicId) =>
        topicId is null ? [] : Templates.Where(t => t.TopicId == topicId).ToList();

    /// <summary>
    /// Searches built-in templates only, by exact ordinal id, and returns null when no template
    /// matches.
    /// </summary>
    public static FormulaTemplateDefinition? Find(string id) =>
        Templates.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.Ordinal));
}
