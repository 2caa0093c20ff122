using ElraNex.Core.Model;

namespace ElraNex.App.Services;

/// <summary>
/// The font families the text toolbar offers for text lines. A family missing on the machine is
/// drawn with the faces TextTypography lists as its fallbacks.
/// </summary>
public static class SheetTextFontCatalog
{
    public static IReadOnlyList<string> UiOptions { get; } =
    [
        TextTypography.DefaultFontFamily,
        "DejaVu Sans",
        "DejaVu Serif",
        "DejaVu Sans Mono",
        "Liberation Sans",
        "Liberation Serif",
    ];
}
