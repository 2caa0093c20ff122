using System.IO.Compression;
using ElraNex.Core.Plotting;
using SkiaSharp;
using Xunit;

namespace ElraNex.Tests.Plotting;

public class GeoGebraBridgeTests
{
    private static byte[] Image(SKEncodedImageFormat format, int width = 8, int height = 5)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.SteelBlue);
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(format, 90).ToArray();
    }

    /// <summary>A .ggb file without its preview picture.</summary>
    private static byte[] GgbWithoutPreview()
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        using (var xml = new StreamWriter(zip.CreateEntry("geogebra.xml").Open()))
            xml.Write("<geogebra format=\"5.0\"/>");

        return ms.ToArray();
    }

    [Fact]
    public void A_jpeg_is_stored_as_png()
    {
        var graph = GeoGebraBridge.ImportBytes(Image(SKEncodedImageFormat.Jpeg), "photo.jpg");

        using var decoded = SKBitmap.Decode(graph.ImagePng);
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], graph.ImagePng![..4]);
        Assert.Equal((8, 5), (decoded.Width, decoded.Height));
    }

    [Fact]
    public void A_ggb_without_preview_or_bytes_that_are_no_image_are_refused()
    {
        Assert.Throws<InvalidDataException>(() => GeoGebraBridge.ImportBytes(GgbWithoutPreview(), "empty.ggb"));
        Assert.Throws<InvalidDataException>(() => GeoGebraBridge.FromPngBytes("not an image"u8.ToArray(), "x"));
    }
}
