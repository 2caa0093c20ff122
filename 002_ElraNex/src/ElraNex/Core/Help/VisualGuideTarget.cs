using ElraNex.Core.Localization;

namespace ElraNex.Core.Help;

/// <summary>
/// One tap target in the Visual Guide.
/// </summary>
public sealed record VisualGuideTarget(
    string Id,
    string LabelKey,
    string Topic,
    string ControlName,
    string[] Aliases,
    string? MenuRootName = null,
    string? DescriptionKey = null)
{
    /// <summary>The target is a control of the app's window that the guide can point at.</summary>
    public bool IsUiControl => !string.IsNullOrEmpty(ControlName);

    /// <summary>What the guide says about a target it can't point at: its description, else its label.</summary>
    public string GuideText => CoreLocalizer.T(DescriptionKey ?? LabelKey);
}
