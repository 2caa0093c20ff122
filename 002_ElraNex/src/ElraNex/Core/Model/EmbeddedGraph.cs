using ElraNex.Core.Plotting;

namespace ElraNex.Core.Model;

/// <summary>
/// The payload of a graph line: a function graph (expression and viewport), or an image, with the
/// scene JSON of a drawing or sign chart when the image was made from one.
/// </summary>
public sealed class EmbeddedGraph(
    string expression,
    double xMin,
    double xMax,
    double? yMin,
    double? yMax,
    byte[]? imagePng = null,
    double? displayWidthPx = null,
    string? sceneJson = null)
{
    /// <summary>The expression of a function graph, or the caption of an image.</summary>
    public string Expression { get; } = expression;
    public string Caption => Expression;
    public double XMin { get; } = xMin;
    public double XMax { get; } = xMax;
    public double? YMin { get; } = yMin;
    public double? YMax { get; } = yMax;
    public byte[]? ImagePng { get; } = imagePng;
    public double? DisplayWidthPx { get; } = displayWidthPx;
    public string? SceneJson { get; } = sceneJson;

    public GraphViewport ToViewport() => new(XMin, XMax, YMin, YMax);
}
