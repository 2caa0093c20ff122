namespace ElraNex.Core.Export;

/// <summary>
/// The A4 page the exports write and the sheet shows its page guides for: in PDF points (1/72
/// inch) and in screen pixels (1/96 inch).
/// </summary>
public static class ExportPageMetrics
{
    public const float PageWidthPoints = 595.28f;
    public const float PageHeightPoints = 841.89f;

    /// <summary>48 pt (64 px) on every side, the margin the sheet leaves beside its lines.</summary>
    public const float MarginPoints = 48f;

    public const int PageWidthPx = 794;
    public const int PageHeightPx = 1123;

    public static float ContentWidthPoints => PageWidthPoints - 2 * MarginPoints;

    public static float ContentHeightPoints => PageHeightPoints - 2 * MarginPoints;
}
