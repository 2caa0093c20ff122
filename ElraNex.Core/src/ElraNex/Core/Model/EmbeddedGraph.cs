using System.Text.Json;
using ElraNex.Core.Plotting;

namespace ElraNex.Core.Model;

/// <summary>
/// The payload of a graph line: a function graph (expression and viewport), or an image, with the
/// scene JSON of a drawing or sign chart when the image was made from one. Which scene a JSON holds
/// is read from the JSON itself: a sign chart (<c>SceneDocument</c>) has zeros and factors, a
/// drawing (<c>Workbook</c>) does not.
/// </summary>
public sealed class EmbeddedGraph
{
    /// <summary>Widths a user can give a graph by dragging its handle.</summary>
    public const double MinDisplayWidthPx = 160;
    public const double MaxDisplayWidthPx = 1400;

    /// <summary>Widest natural width shown when no width was set (a function plot's nominal width).</summary>
    public const double DefaultMaxDisplayWidthPx = 520;

    private static readonly string[] SignChartKeys = ["zeros", "factors", "productSigns", "productColumnMarks"];

    public EmbeddedGraph(
        string expression,
        double xMin,
        double xMax,
        double? yMin,
        double? yMax,
        byte[]? imagePng = null,
        double? displayWidthPx = null,
        string? sceneJson = null)
    {
        Expression = expression ?? string.Empty;
        XMin = xMin;
        XMax = xMax;
        YMin = yMin;
        YMax = yMax;
        ImagePng = imagePng;
        DisplayWidthPx = displayWidthPx;
        SceneJson = string.IsNullOrWhiteSpace(sceneJson) ? null : sceneJson;
        HasSignChartScene = SceneJson is not null && LooksLikeSignChart(SceneJson);
    }

    /// <summary>The expression of a function graph, or the caption of an image.</summary>
    public string Expression { get; }
    public string Caption => Expression;
    public double XMin { get; }
    public double XMax { get; }
    public double? YMin { get; }
    public double? YMax { get; }
    public byte[]? ImagePng { get; }

    /// <summary>The width the user gave the graph on the sheet; null shows its natural width.</summary>
    public double? DisplayWidthPx { get; set; }

    public string? SceneJson { get; }

    public bool HasImportedImage => ImagePng is { Length: > 0 };
    public bool HasSignChartScene { get; }
    public bool HasDrawScene => SceneJson is not null && !HasSignChartScene;
    public string? DrawSceneJson => HasDrawScene ? SceneJson : null;
    public string? SignChartSceneJson => HasSignChartScene ? SceneJson : null;

    /// <summary>An image line (an imported picture, or the image of a drawing or sign chart).</summary>
    public static EmbeddedGraph FromImportedImage(byte[] png, string caption, string? sceneJson = null)
    {
        ArgumentNullException.ThrowIfNull(png);
        return new EmbeddedGraph(caption ?? string.Empty, -10, 10, -10, 10, png, null, sceneJson);
    }

    /// <summary>A width clamped to <see cref="MinDisplayWidthPx"/>..<see cref="MaxDisplayWidthPx"/>.</summary>
    public static double NormalizeDisplayWidthPx(double widthPx) =>
        double.IsFinite(widthPx) ? Math.Clamp(widthPx, MinDisplayWidthPx, MaxDisplayWidthPx) : DefaultMaxDisplayWidthPx;

    /// <summary>The width set by the user, else the natural width up to <paramref name="maxWidthPx"/>.</summary>
    public double ResolveDisplayWidthPx(double naturalWidth, double maxWidthPx = DefaultMaxDisplayWidthPx)
    {
        if (DisplayWidthPx is { } width)
            return NormalizeDisplayWidthPx(width);
        var natural = double.IsFinite(naturalWidth) && naturalWidth > 0 ? naturalWidth : maxWidthPx;
        return Math.Min(natural, maxWidthPx);
    }

    /// <summary>The display size keeping the natural aspect ratio.</summary>
    public (double Width, double Height) ResolveDisplaySizePx(double naturalWidth, double naturalHeight)
    {
        var width = ResolveDisplayWidthPx(naturalWidth);
        var aspect = naturalHeight / Math.Max(1d, naturalWidth);
        return (width, width * aspect);
    }

    public GraphViewport ToViewport() => new(XMin, XMax, YMin, YMax);

    private static bool LooksLikeSignChart(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                if (SignChartKeys.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch (JsonException)
        {
            // Unreadable JSON counts as a drawing, whose loader then reports it.
        }

        return false;
    }
}
