/*
 * Holds on/off flags for the toolbar's first-level entries and groups them into formula topics and
 * document modes. Normalize turns any stored value into a usable copy.
 */
namespace ElraNex.Core.Settings;

public sealed class ToolbarFirstLevelVisibility
{
    public bool Base { get; set; } = true;
    public bool Greek { get; set; } = true;
    public bool Log { get; set; } = true;
    public bool Trig { get; set; } = true;
    public bool Analysis { get; set; } = true;
    public bool Symbols { get; set; } = true;
    public bool Logic { get; set; } = true;
    public bool Chemistry { get; set; } = true;
    public bool Matrix { get; set; } = true;
    public bool Text { get; set; } = true;
    public bool Graph { get; set; } = true;
    public bool Draw { get; set; } = true;
    public bool SignChart { get; set; } = true;
    public bool Ocr { get; set; } = true;
    public bool LatexPreview { get; set; } = true;

    /// <summary>
    /// Graph and LatexPreview belong to neither group, so they never affect these checks or the
    /// separator.
    /// </summary>
    public bool AnyFormulaTopic =>
        Base || Greek || Log || Trig || Analysis || Symbols || Logic || Chemistry || Matrix;

    public bool AnyDocumentMode => Text || Draw || SignChart || Ocr;

    public bool ShowModeSeparator => AnyFormulaTopic && AnyDocumentMode;

    /// <summary>
    /// Copies each flag one by one. A new flag must be added here, or clones and Normalize will
    /// reset it to its default.
    /// </summary>
    public ToolbarFirstLevelVisibility Clone() => new()
    {
        Base = Base,
        Greek = Greek,
        Log = Log,
        Trig = Trig,
        Analysis = Analysis,
        Symbols = Symbols,
        Logic = Logic,
        Chemistry = Chemistry,
        Matrix = Matrix,
        Text = Text,
        Graph = Graph,
        Draw = Draw,
        SignChart = SignChart,
        Ocr = Ocr,
        LatexPreview = LatexPreview,
    };

    public static ToolbarFirstLevelVisibility Normalize(ToolbarFirstLevelVisibility? source)
    {
        // Works on a copy, so source is never changed, and null yields all-true defaults.
        // Re-enabling Base keeps at least one formula topic on, and Graph is forced off whatever
        // was stored.
        var n = source?.Clone() ?? new ToolbarFirstLevelVisibility();
        if (!n.AnyFormulaTopic) n.Base = true;
        n.Graph = false;
        return n;
    }
}
