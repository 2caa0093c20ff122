namespace ElraNex.Core.Rendering;

/// <summary>
/// Outlines of delimiters that stretch to any height: ( ) [ ] { } | ‖ ⟨ ⟩. The paths are meant to
/// be stroked (not filled) with <see cref="StrokeFor"/> and round caps; '.' is the invisible side
/// of a one-sided fence and draws nothing.
/// </summary>
public static class StretchyDelimiterGeometry
{
    /// <summary>Receives path commands in the caller's drawing API (Avalonia, SkiaSharp).</summary>
    public interface IPathSink
    {
        void MoveTo(float x, float y);
        void LineTo(float x, float y);
        void CubicTo(float c1x, float c1y, float c2x, float c2y, float x, float y);
    }

    /// <summary>Vertical bars of |x| and ‖x‖, which sit closer to their content.</summary>
    public static bool IsAbsBar(char delimiter) => delimiter is '|' or '‖';

    public static float StrokeFor(float fontSize) => Math.Max(1f, fontSize * 0.065f);

    /// <summary>The width a delimiter takes beside its content; 0 for '.' and unknown characters.</summary>
    public static float WidthFor(float fontSize, char delimiter)
    {
        var em = Math.Max(1f, fontSize);
        return delimiter switch
        {
            '(' or ')' => em * 0.38f,
            '[' or ']' => em * 0.32f,
            '{' or '}' => em * 0.42f,
            '|' => em * 0.22f,
            '‖' => em * 0.34f,
            '⟨' or '⟩' => em * 0.36f,
            _ => 0f,
        };
    }

    /// <summary>
    /// Writes the outline of <paramref name="delimiter"/> filling the box into
    /// <paramref name="sink"/>. Returns false, writing nothing, for '.', characters it does not
    /// know and an empty box.
    /// </summary>
    public static bool Append(char delimiter, float left, float top, float right, float bottom, IPathSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        if (right <= left || bottom <= top)
        {
            return false;
        }

        // Closing delimiters are their opening twins mirrored across the box's middle.
        var mirrored = new MirrorSink(sink, left + right);
        switch (delimiter)
        {
            case '(': Parenthesis(left, top, right, bottom, sink); return true;
            case ')': Parenthesis(left, top, right, bottom, mirrored); return true;
            case '[': Bracket(left, top, right, bottom, sink); return true;
            case ']': Bracket(left, top, right, bottom, mirrored); return true;
            case '{': Brace(left, top, right, bottom, sink); return true;
            case '}': Brace(left, top, right, bottom, mirrored); return true;
            case '⟨': Angle(left, top, right, bottom, sink); return true;
            case '⟩': Angle(left, top, right, bottom, mirrored); return true;
            case '|':
                Bar((left + right) * 0.5f, top, bottom, sink);
                return true;
            case '‖':
                var inset = (right - left) * 0.25f;
                Bar(left + inset, top, bottom, sink);
                Bar(right - inset, top, bottom, sink);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Two quarter bows joined by a straight middle, so a tall parenthesis keeps the curvature of
    /// a short one instead of bulging.
    /// </summary>
    private static void Parenthesis(float left, float top, float right, float bottom, IPathSink sink)
    {
        var w = right - left;
        var bow = Math.Min((bottom - top) * 0.5f, w * 2.4f);
        sink.MoveTo(right, top);
        sink.CubicTo(left + w * 0.35f, top + bow * 0.25f, left, top + bow * 0.6f, left, top + bow);
        sink.LineTo(left, bottom - bow);
        sink.CubicTo(left, bottom - bow * 0.6f, left + w * 0.35f, bottom - bow * 0.25f, right, bottom);
    }

    private static void Bracket(float left, float top, float right, float bottom, IPathSink sink)
    {
        var x = left + (right - left) * 0.2f;
        sink.MoveTo(right, top);
        sink.LineTo(x, top);
        sink.LineTo(x, bottom);
        sink.LineTo(right, bottom);
    }

    /// <summary>Hooks at both ends on the right, a spine down the middle and a point at the left.</summary>
    private static void Brace(float left, float top, float right, float bottom, IPathSink sink)
    {
        var spine = (left + right) * 0.5f;
        var mid = (top + bottom) * 0.5f;
        var hook = Math.Min((right - left) * 0.9f, (bottom - top) * 0.22f);
        var reach = spine - left;
        sink.MoveTo(right, top);
        sink.CubicTo(spine + (right - spine) * 0.2f, top, spine, top + hook * 0.3f, spine, top + hook);
        sink.LineTo(spine, mid - hook);
        sink.CubicTo(spine, mid - hook * 0.35f, spine - reach * 0.4f, mid, left, mid);
        sink.CubicTo(spine - reach * 0.4f, mid, spine, mid + hook * 0.35f, spine, mid + hook);
        sink.LineTo(spine, bottom - hook);
        sink.CubicTo(spine, bottom - hook * 0.3f, spine + (right - spine) * 0.2f, bottom, right, bottom);
    }

    private static void Angle(float left, float top, float right, float bottom, IPathSink sink)
    {
        sink.MoveTo(right, top);
        sink.LineTo(left + (right - left) * 0.1f, (top + bottom) * 0.5f);
        sink.LineTo(right, bottom);
    }

    private static void Bar(float x, float top, float bottom, IPathSink sink)
    {
        sink.MoveTo(x, top);
        sink.LineTo(x, bottom);
    }

    /// <summary>Passes commands on with x reflected: x becomes <paramref name="xSum"/> − x.</summary>
    private sealed class MirrorSink(IPathSink inner, float xSum) : IPathSink
    {
        public void MoveTo(float x, float y) => inner.MoveTo(xSum - x, y);
        public void LineTo(float x, float y) => inner.LineTo(xSum - x, y);
        public void CubicTo(float c1x, float c1y, float c2x, float c2y, float x, float y)
            => inner.CubicTo(xSum - c1x, c1y, xSum - c2x, c2y, xSum - x, y);
    }
}
