/*
 * Captures part of the X11 screen by running xwd for a full root-window dump, decoding the dump
 * into a SkiaSharp bitmap and cutting out the requested rectangle as PNG. CaptureRegionPngAsync
 * drives the process and the cropping. DecodeXwd parses the header and unpacks each pixel, with
 * Channel rescaling each colour field to 8 bits. Failures of xwd or an unreadable dump surface as
 * exceptions, while a rectangle wholly off screen yields null.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using Avalonia;
using SkiaSharp;

namespace ElraNex.App.Services;

/// <summary>
/// Reads screen pixels on an X11 desktop: <c>xwd -root</c> (Debian's x11-apps) dumps the root
/// window, and the requested rectangle of it is returned as PNG.
/// </summary>
internal static class DesktopPixelCapture
{
    /// <summary>A Wayland session, where X11 root-window grabs see nothing of other programs.</summary>
    public static bool IsWaylandSession()
    {
        // XDG_SESSION_TYPE decides whenever it is set, even to another value; the presence of
        // WAYLAND_DISPLAY counts only when it is missing.
        var type = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE");
        if (!string.IsNullOrEmpty(type))
            return string.Equals(type, "wayland", StringComparison.OrdinalIgnoreCase);
        return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
    }

    /// <summary>PNG of <paramref name="bounds"/> (root-window pixels), clipped to the screen.</summary>
    public static async Task<byte[]?> CaptureRegionPngAsync(PixelRect bounds, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsFreeBSD())
            throw new PlatformNotSupportedException("Screen capture needs an X11 desktop.");

        var start = new ProcessStartInfo("xwd") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("-root");
        start.ArgumentList.Add("-silent");
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("xwd did not start.");
        using var dump = new MemoryStream();
        // Standard error is read concurrently while standard output is copied, so neither pipe can
        // fill up and stall xwd.
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.StandardOutput.BaseStream.CopyToAsync(dump, cancellationToken).ConfigureAwait(false);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        if (process.ExitCode != 0)
            throw new InvalidOperationException("xwd: " + (await errorTask.ConfigureAwait(false)).Trim());

        using var root = DecodeXwd(dump.ToArray());
        // Example: bounds at x 1900 and 200 wide, on a 1920-wide root, clip to 20 pixels wide;
        // bounds fully outside give an empty clip and a null result.
        var clip = SKRectI.Intersect(SKRectI.Create(bounds.X, bounds.Y, bounds.Width, bounds.Height),
            SKRectI.Create(0, 0, root.Width, root.Height));
        if (clip.Width <= 0 || clip.Height <= 0)
            return null;
        using var image = SKImage.FromBitmap(root);
        using var region = image.Subset(clip);
        using var png = region?.Encode(SKEncodedImageFormat.Png, 100);
        return png?.ToArray();
    }

    /// <summary>
    /// A true-colour ZPixmap XWD file (header fields big-endian, pixels in the file's byte order,
    /// 16, 24 or 32 bits a pixel) as a bitmap.
    /// </summary>
    internal static SKBitmap DecodeXwd(byte[] data)
    {
        uint H(int field) => BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(field * 4, 4));
        // The dump must hold at least 100 bytes before the header is read, which covers the 20
        // fields read here (up to byte 80).
        if (data.Length < 100 || H(1) != 7 || H(2) != 2)
            throw new InvalidOperationException("xwd gave no ZPixmap image.");

        int headerSize = (int)H(0), width = (int)H(4), height = (int)H(5);
        bool msbFirst = H(7) == 1;
        int bitsPerPixel = (int)H(11), bytesPerLine = (int)H(12), visualClass = (int)H(13);
        uint redMask = H(14), greenMask = H(15), blueMask = H(16);
        int colors = (int)H(19);
        if (visualClass is not (4 or 5) || bitsPerPixel is not (16 or 24 or 32))
            throw new InvalidOperationException($"Unsupported screen format ({bitsPerPixel} bits, visual {visualClass}).");

        // Pixel rows start after the header and a colour table of 12 bytes per entry; the size
        // check uses long, so bytesPerLine times height cannot overflow.
        int offset = headerSize + colors * 12;
        if (offset + (long)bytesPerLine * height > data.Length)
            throw new InvalidOperationException("The xwd image is truncated.");

        int bytesPerPixel = bitsPerPixel / 8;
        var bitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        var pixels = new SKColor[width * height];
        for (int y = 0; y < height; y++)
        {
            int row = offset + y * bytesPerLine;
            for (int x = 0; x < width; x++)
            {
                uint value = 0;
                int at = row + x * bytesPerPixel;
                // Bytes are combined in the file's order: bytes 11 22 33 give 0x112233 when
                // msbFirst is set, else 0x332211.
                for (int b = 0; b < bytesPerPixel; b++)
                    value |= (uint)data[at + b] << (8 * (msbFirst ? bytesPerPixel - 1 - b : b));
                pixels[y * width + x] = new SKColor(Channel(value, redMask), Channel(value, greenMask), Channel(value, blueMask));
            }
        }

        bitmap.Pixels = pixels;
        return bitmap;
    }

    /// <summary>The masked bits of a pixel scaled to 0–255.</summary>
    private static byte Channel(uint value, uint mask)
    {
        if (mask == 0)
            return 0;
        // Example: a 16-bit red mask 0xF800 gives a shift of 11 and a max of 31, so a field of 16
        // becomes 16*255/31 = 131, and 31 becomes 255.
        int shift = System.Numerics.BitOperations.TrailingZeroCount(mask);
        uint max = mask >> shift;
        return (byte)(((value & mask) >> shift) * 255 / max);
    }
}
