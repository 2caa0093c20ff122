using System.Diagnostics;
using System.IO.Compression;
using ElraNex.Core.Model;
using SkiaSharp;

namespace ElraNex.Core.Plotting;

/// <summary>
/// Opens GeoGebra's page (and other links) in the system's opener, and turns an image or a
/// GeoGebra .ggb file (a zip whose preview is geogebra_thumbnail.png) into a graph line.
/// </summary>
public static class GeoGebraBridge
{
    private const string GeometryBaseUrl = "https://www.geogebra.org/geometry";
    private const string GgbThumbnailEntry = "geogebra_thumbnail.png";

    /// <summary>GeoGebra's geometry app; languages other than English ask for their own UI.</summary>
    public static string GeometryUrl(string? language)
    {
        var lang = (language ?? string.Empty).Trim().ToLowerInvariant();
        return lang.Length == 0 || lang == "en" ? GeometryBaseUrl : $"{GeometryBaseUrl}?lang={lang}";
    }

    public static bool TryOpenGeometry(string? language, out string? error) =>
        TryOpenUrl(GeometryUrl(language), out error);

    /// <summary>
    /// Hands the address to xdg-open (Linux), open (macOS) or the shell (Windows). Success means
    /// only that the opener started; otherwise error holds the reason.
    /// </summary>
    public static bool TryOpenUrl(string? url, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(url))
        {
            error = "empty address";
            return false;
        }

        try
        {
            var start = OperatingSystem.IsLinux() ? new ProcessStartInfo("xdg-open")
                : OperatingSystem.IsMacOS() ? new ProcessStartInfo("open")
                : new ProcessStartInfo(url) { UseShellExecute = true };
            if (!start.UseShellExecute)
                start.ArgumentList.Add(url);
            using var process = Process.Start(start);
            if (process is null && !start.UseShellExecute)
            {
                error = $"{start.FileName} did not start";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// A .ggb (recognised by its zip signature) gives its preview picture; any other bytes must
    /// be an image. The caption is the file name without its extension.
    /// </summary>
    public static EmbeddedGraph ImportBytes(byte[] bytes, string? fileName)
    {
        var caption = Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
        if (string.IsNullOrWhiteSpace(caption))
            caption = "GeoGebra";
        return FromPngBytes(IsZip(bytes) ? ReadGgbThumbnail(bytes) : bytes, caption);
    }

    /// <summary>Any image SkiaSharp can read becomes a PNG graph line; anything else throws.</summary>
    public static EmbeddedGraph FromPngBytes(byte[] bytes, string caption)
    {
        // SKBitmap.Decode throws on data no codec recognises, so the codec is looked for first.
        using var codec = SKCodec.Create(new SKMemoryStream(bytes))
            ?? throw new InvalidDataException("The data is not a readable image.");
        using var bitmap = SKBitmap.Decode(codec)
            ?? throw new InvalidDataException("The data is not a readable image.");
        var png = IsPng(bytes) ? bytes : EncodePng(bitmap);
        return EmbeddedGraph.FromImportedImage(png, caption);
    }

    private static byte[] ReadGgbThumbnail(byte[] bytes)
    {
        using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, GgbThumbnailEntry, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("The GeoGebra file has no preview picture (geogebra_thumbnail.png).");
        using var stream = entry.Open();
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    private static byte[] EncodePng(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static bool IsZip(byte[] b) => b.Length >= 4 && b[0] == 0x50 && b[1] == 0x4B && b[2] == 0x03 && b[3] == 0x04;

    private static bool IsPng(byte[] b) => b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47;
}
