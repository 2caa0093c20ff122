using ElraNex.Core.Rendering;
using Xunit;

namespace ElraNex.Tests.Rendering;

public class StretchyDelimiterTests
{
    private sealed class Recorder : StretchyDelimiterGeometry.IPathSink
    {
        public List<(char Op, float X, float Y)> Points { get; } = [];
        public void MoveTo(float x, float y) => Points.Add(('M', x, y));
        public void LineTo(float x, float y) => Points.Add(('L', x, y));
        public void CubicTo(float c1x, float c1y, float c2x, float c2y, float x, float y)
        {
            Points.Add(('c', c1x, c1y));
            Points.Add(('c', c2x, c2y));
            Points.Add(('C', x, y));
        }
    }

    [Fact]
    public void Every_delimiter_fills_its_box_and_closers_mirror_openers()
    {
        const float left = 10, top = 0, right = 18, bottom = 60;
        foreach (var (open, close) in new[] { ('(', ')'), ('[', ']'), ('{', '}'), ('⟨', '⟩'), ('|', '|'), ('‖', '‖') })
        {
            var o = new Recorder();
            var c = new Recorder();
            Assert.True(StretchyDelimiterGeometry.Append(open, left, top, right, bottom, o));
            Assert.True(StretchyDelimiterGeometry.Append(close, left, top, right, bottom, c));
            Assert.True(StretchyDelimiterGeometry.WidthFor(20, open) > 0);
            Assert.Equal('M', o.Points[0].Op);
            Assert.All(o.Points, p => Assert.InRange(p.X, left, right));
            Assert.Equal(top, o.Points.Min(p => p.Y));
            Assert.Equal(bottom, o.Points.Max(p => p.Y));
            Assert.Equal(o.Points.Select(p => (p.Op, left + right - p.X, p.Y)).OrderBy(p => p).ToList(),
                c.Points.Select(p => (p.Op, p.X, p.Y)).OrderBy(p => p).ToList());
        }

        var none = new Recorder();
        Assert.False(StretchyDelimiterGeometry.Append('.', left, top, right, bottom, none));
        Assert.Empty(none.Points);
        Assert.True(StretchyDelimiterGeometry.IsAbsBar('|'));
        Assert.False(StretchyDelimiterGeometry.IsAbsBar('('));
    }
}
