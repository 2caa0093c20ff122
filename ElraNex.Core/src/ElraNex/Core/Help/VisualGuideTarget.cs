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
    string? DescriptionKey = null);
