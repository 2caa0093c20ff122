namespace ElraNex.Core.Rendering;

/// <summary>
/// Outline of a square-root sign that stretches to its radicand: a short tick, a stroke down to
/// the bottom, a long stroke up to the top and the vinculum over the radicand. Stroked like
/// <see cref="StretchyDelimiterGeometry"/>.
/// </summary>
public static class StretchyRadicalGeometry
{
    /// <summary>The width of the sign left of the radicand.</summary>
    public static float SurdWidthFor(float fontSize) => Math.Max(6f, fontSize * 0.6f);

    public static float StrokeFor(float fontSize) => Math.Max(1f, fontSize * 0.06f);

    /// <summary>The space between the vinculum and the top of the radicand.</summary>
    public static float VinculumGapFor(float fontSize) => Math.Max(1.5f, fontSize * 0.1f);

    /// <summary>
    /// Writes the sign from <paramref name="x0"/> to <paramref name="surdRight"/>, where it meets
    /// the vinculum at <paramref name="yTop"/>, and the vinculum on to
    /// <paramref name="vinculumRight"/>. The tick stays near the bottom however tall the sign is.
    /// </summary>
    public static void Append(float x0, float yTop, float surdRight, float yBottom, float vinculumRight, StretchyDelimiterGeometry.IPathSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        var w = Math.Max(0f, surdRight - x0);
        var tickY = yBottom - Math.Min((yBottom - yTop) * 0.45f, w * 0.9f);
        sink.MoveTo(x0, tickY + w * 0.1f);
        sink.LineTo(x0 + w * 0.22f, tickY);
        sink.LineTo(x0 + w * 0.5f, yBottom);
        sink.LineTo(surdRight, yTop);
        sink.LineTo(Math.Max(surdRight, vinculumRight), yTop);
    }
}
