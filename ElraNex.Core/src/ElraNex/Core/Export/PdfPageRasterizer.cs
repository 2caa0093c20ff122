using PDFtoImage;

// PDFtoImage marks its calls for the platforms PDFium ships for (Linux, Windows, macOS among them),
// which are the platforms the app runs on.
#pragma warning disable CA1416

namespace ElraNex.Core.Export;

/// <summary>Renders PDF pages to PNG for OCR (PDFium through PDFtoImage).</summary>
public static class PdfPageRasterizer
{
    /// <summary>Number of pages; throws when the bytes are not a readable PDF.</summary>
    public static int GetPageCount(byte[] pdfBytes)
    {
        ArgumentNullException.ThrowIfNull(pdfBytes);
        return Conversion.GetPageCount(pdfBytes);
    }

    /// <summary>
    /// Renders page <paramref name="pageIndex"/> (0-based) on white with its longer side
    /// <paramref name="renderSize"/> pixels long (2339 is an A4 page at 200 dpi) and returns the PNG.
    /// </summary>
    public static byte[] RenderPagePng(byte[] pdfBytes, int pageIndex, int renderSize)
    {
        ArgumentNullException.ThrowIfNull(pdfBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(renderSize);
        var size = Conversion.GetPageSize(pdfBytes, pageIndex);
        var options = size.Width > size.Height
            ? new RenderOptions(Width: renderSize, WithAspectRatio: true)
            : new RenderOptions(Height: renderSize, WithAspectRatio: true);
        using var png = new MemoryStream();
        Conversion.SavePng(png, pdfBytes, pageIndex, options: options);
        return png.ToArray();
    }
}
