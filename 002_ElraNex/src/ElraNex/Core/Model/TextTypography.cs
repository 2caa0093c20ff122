namespace ElraNex.Core.Model;

/// <summary>Font sizes and families of text lines, on screen and in exports.</summary>
public static class TextTypography
{
    public const string DefaultFontFamily = "Inter";

    public static double DefaultFontSizePx { get; set; } = 16;

    /// <summary>96 px make 72 pt.</summary>
    public static float ToPdfPoints(float px) => px * 72f / 96f;
}
