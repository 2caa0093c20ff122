using System;

namespace ElraNex.App.Services;

/// <summary>
/// Serializes to memory, then asks the host to hand bytes to the OS.
/// </summary>
public static class BrowserFileDownload
{
    public const string PdfMimeType = "application/pdf";

    public static bool TryDownload(
        IBrowserDocumentPersistence? host,
        string fileName,
        string mimeType,
        Action<System.IO.Stream> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        if (host == null)
            return false;

        using var ms = new System.IO.MemoryStream();
        write(ms);
        // An empty result counts as failure and nothing is passed to the host. Exceptions thrown
        // by write reach the caller.
        if (ms.Length == 0)
            return false;

        return host.DownloadFile(fileName, mimeType, ms.ToArray());
    }
}
