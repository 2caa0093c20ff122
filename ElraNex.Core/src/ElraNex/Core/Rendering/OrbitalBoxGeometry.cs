/*
 * Sizes the bordered box for an orbital symbol from a font size and traces its arrows as path
 * commands. Measure gives the Metrics, and AppendArrows draws into the inner rectangle a caller
 * passes, sending segments to the sink through DrawUpArrow and DrawDownArrow.
 */
using ElraNex.Core.Model;

namespace ElraNex.Core.Rendering;

/// <summary>CPU geometry for quantum orbital square boxes.</summary>
public static class OrbitalBoxGeometry
{
    /// <summary>
    /// Width adds Gap and Border on both sides of the inner area, while Height adds only the two
    /// borders.
    /// </summary>
    public readonly struct Metrics
    {
        public float Gap { get; init; }
        public float Border { get; init; }
        public float Arrow { get; init; }
        public float InnerWidth { get; init; }
        public float InnerHeight { get; init; }
        public float Width => Gap + Border + InnerWidth + Border + Gap;
        public float Height => Border + InnerHeight + Border;
    }

    /// <summary>
    /// Each size scales with fontSize but keeps a floor. At fontSize 20 a Pair gets an inner area
    /// of 20.4 × 32.232, Gap 3.6 and Border 1.15 (its floor), so Width is 41.732 and Height is
    /// 22.7.
    /// </summary>
    public static Metrics Measure(OrbitalKind kind, float fontSize)
    {
        float innerH = Math.Max(15f, fontSize * 1.02f);
        float innerW = kind == OrbitalKind.Pair ? innerH * 1.58f : innerH;
        return new Metrics
        {
            Gap = Math.Max(3.5f, fontSize * 0.18f),
            Border = Math.Max(1.15f, fontSize * 0.055f),
            Arrow = Math.Max(1.35f, fontSize * 0.07f),
            InnerWidth = innerW,
            InnerHeight = innerH,
        };
    }

    public static void AppendArrows(
        OrbitalKind kind,
        float left, float top, float right, float bottom,
        StretchyDelimiterGeometry.IPathSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        if (kind == OrbitalKind.Empty) return;

        float iw = right - left;
        float ih = bottom - top;
        // Empty kinds and zero or inverted rectangles draw nothing.
        if (iw <= 0f || ih <= 0f) return;

        float pad = ih * 0.18f;
        float cy = top + pad;
        float by = bottom - pad;

        if (kind == OrbitalKind.Up)
        {
            float cx = (left + right) * 0.5f;
            float incl = iw * 0.22f;
            DrawUpArrow(cx, cy, by, incl, sink);
            return;
        }

        // Every kind other than Empty or Up gets an up and a down arrow, each 28% of the width,
        // with a 10% gap between them and the pair centred. At width 30, x0 sits 5.1 in and the
        // shafts stand at x0 + 4.2 and x0 + 15.6.
        float a = iw * 0.28f;
        float gap = iw * 0.10f;
        float totalA = a * 2f + gap;
        float x0 = left + (iw - totalA) * 0.5f;
        float incl2 = a * 0.48f;

        DrawUpArrow(x0 + a * 0.5f, cy, by, incl2, sink);
        DrawDownArrow(x0 + a + gap + a * 0.5f, cy, by, incl2, sink);
    }

    private static void DrawUpArrow(
        float cx, float tipY, float baseY, float incl,
        StretchyDelimiterGeometry.IPathSink sink)
    {
        // The head legs reach back 38% of the shaft length from the tip, and the MoveTo starts
        // each head as its own open subpath.
        float headH = (baseY - tipY) * 0.38f;
        sink.MoveTo(cx, baseY);
        sink.LineTo(cx, tipY);
        sink.MoveTo(cx - incl, tipY + headH);
        sink.LineTo(cx, tipY);
        sink.LineTo(cx + incl, tipY + headH);
    }

    private static void DrawDownArrow(
        float cx, float tipY, float baseY, float incl,
        StretchyDelimiterGeometry.IPathSink sink)
    {
        float headH = (baseY - tipY) * 0.38f;
        sink.MoveTo(cx, tipY);
        sink.LineTo(cx, baseY);
        sink.MoveTo(cx - incl, baseY - headH);
        sink.LineTo(cx, baseY);
        sink.LineTo(cx + incl, baseY - headH);
    }
}
