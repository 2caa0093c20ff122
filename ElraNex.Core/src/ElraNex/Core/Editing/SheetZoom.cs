namespace ElraNex.Core.Editing;

/// <summary>Zoom factor of the sheet: 1.0 is 100 %, changed in steps of 10 %.</summary>
public static class SheetZoom
{
    public const double Default = 1.0;
    public const double Min = 0.5;
    public const double Max = 4.0;
    public const double Step = 0.1;

    /// <summary>Non-finite values fall back to <see cref="Default"/>; others are bounded to Min..Max.</summary>
    public static double Clamp(double zoom)
    {
        if (double.IsNaN(zoom) || double.IsInfinity(zoom))
            return Default;
        return Math.Clamp(zoom, Min, Max);
    }

    public static int ToPercent(double zoom) => (int)Math.Round(Clamp(zoom) * 100, MidpointRounding.AwayFromZero);

    /// <summary>Next step up on the 10 % grid: 1.0 → 1.1, 1.04 → 1.1.</summary>
    public static double ZoomIn(double zoom) =>
        Clamp(Math.Round((Math.Floor(Math.Round(Clamp(zoom) / Step, 6)) + 1) * Step, 2));

    /// <summary>Next step down on the 10 % grid: 1.0 → 0.9, 1.04 → 1.0.</summary>
    public static double ZoomOut(double zoom) =>
        Clamp(Math.Round((Math.Ceiling(Math.Round(Clamp(zoom) / Step, 6)) - 1) * Step, 2));
}
