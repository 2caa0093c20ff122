/*
 * Names the drawing tools: selection, points, lines, vectors, infinite lines, area selection and
 * polygons.
 */
namespace ElraNex.App.ViewModels;

public enum DrawTool
{
    Select,
    Point,
    Line,
    Vector,
    InfiniteLine,
    AreaSelect,
    Polygon
}

