using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media.Imaging;

namespace ElraNex.App.Controls;

/// <summary>
/// Owns the decoded Avalonia <see cref="Bitmap"/> for each unique encoded sheet
/// image. Rendering a sheet must not copy the encoded bytes into a throwaway
/// <see cref="System.IO.MemoryStream"/> or decode a new bitmap on every frame:
/// repaints of a multi-MB raster sheet (the typical case for imported cut sheets)
/// would decode hundreds of megabytes per frame and leave a busy editor unusable.
///
/// Decimating never rewrites or recompresses the encoded bytes: exports keep the
/// original bytes; only the preview decode is scaled, and the decode happens once
/// per unique byte array (identity first, content match as a fallback because the
/// preview's sheet list is rebuilt with freshly allocated arrays whose contents can
/// be identical even though the references differ).
/// </summary>
public sealed class SheetImageCache : IDisposable
{
    /// <summary>Above this natural width the preview decodes a scaled copy instead.</summary>
    public const int MaxDecodeWidthPx = 1440;

    /// <summary>
    /// Keys are compared by identity, and several keys may map to the same Entry after a content
    /// match, so disposal must de-duplicate by Entry.
    /// </summary>
    private readonly Dictionary<byte[], Entry> _entries = new(ReferenceEqualityComparer.Instance);
    private readonly Func<byte[], Bitmap> _decode;

    public SheetImageCache()
        : this(static bytes =>
        {
            using var stream = new System.IO.MemoryStream(bytes, writable: false);
            return new Bitmap(stream);
        })
    {
    }

    /// <summary>
    /// The cache owns every bitmap the decoder returns and disposes it on Retain, Dispose or after
    /// scaling.
    /// </summary>
    public SheetImageCache(Func<byte[], Bitmap> decode)
    {
        _decode = decode;
    }

    public sealed record Entry(Bitmap Bitmap, int NaturalWidth, int NaturalHeight);

    /// <summary>Unique decoded entries currently retained.</summary>
    public int Count => _entries.Count;

    /// <summary>Decodes performed over this cache's lifetime (test visibility).</summary>
    public int DecodeCount { get; private set; }

    /// <summary>
    /// Decoded entry for <paramref name="png"/>, decoding it on first use. The
    /// returned bitmap may be a scaled-down copy of a very wide sheet.
    /// </summary>
    public Entry Get(byte[] png)
    {
        // A null array throws instead of being cached.
        ArgumentNullException.ThrowIfNull(png);

        if (_entries.TryGetValue(png, out var existing))
        {
            return existing;
        }

        // Byte-content fallback: the preview rebuilds its sheet list with freshly
        // allocated arrays, so identity alone would decode the same unchanged
        // image again and again.
        foreach (var (bytes, entry) in _entries)
        {
            if (bytes.Length == png.Length && bytes.AsSpan().SequenceEqual(png))
            {
                // Alias the new array to the existing entry so the next lookup hits by identity
                // without rescanning.
                _entries[png] = entry;
                return entry;
            }
        }

        var decoded = Decode(png);
        _entries[png] = decoded;
        return decoded;
    }

    /// <summary>
    /// Drops every entry whose array is no longer live; a bitmap is disposed only
    /// once no live array shares its entry.
    /// </summary>
    public void Retain(IEnumerable<byte[]> live)
    {
        // Null items in the live set are skipped.
        var keep = new HashSet<byte[]>(ReferenceEqualityComparer.Instance);
        foreach (var bytes in live)
        {
            if (bytes is not null)
            {
                keep.Add(bytes);
            }
        }

        var retained = new HashSet<Entry>(ReferenceEqualityComparer.Instance);
        var removeKeys = new List<byte[]>();
        foreach (var (bytes, entry) in _entries)
        {
            if (keep.Contains(bytes))
            {
                retained.Add(entry);
            }
            else
            {
                removeKeys.Add(bytes);
            }
        }

        foreach (var bytes in removeKeys)
        {
            var entry = _entries[bytes];
            _entries.Remove(bytes);
            // Adding the disposed entry to the set stops a second removed key that shares it from
            // disposing it again.
            if (!retained.Contains(entry))
            {
                entry.Bitmap.Dispose();
                retained.Add(entry);
            }
        }
    }

    public void Dispose()
    {
        // Shared entries appear once per key, so each bitmap is disposed only once.
        var disposed = new HashSet<Entry>(ReferenceEqualityComparer.Instance);
        foreach (var entry in _entries.Values)
        {
            if (disposed.Add(entry))
            {
                entry.Bitmap.Dispose();
            }
        }

        _entries.Clear();
    }

    private Entry Decode(byte[] png)
    {
        DecodeCount++;
        var natural = _decode(png);
        var size = natural.PixelSize;

        // Images up to the limit keep the decoded bitmap as is.
        if (size.Width <= MaxDecodeWidthPx)
        {
            return new Entry(natural, size.Width, size.Height);
        }

        try
        {
            // Height keeps the aspect ratio, e.g. 4000x3000 becomes 1440x1080; Math.Max keeps a
            // very wide, thin image at least 1 px tall.
            var scaledHeight = Math.Max(1, (int)Math.Round(size.Height * (double)MaxDecodeWidthPx / size.Width));
            var scaled = natural.CreateScaledBitmap(new PixelSize(MaxDecodeWidthPx, scaledHeight), BitmapInterpolationMode.HighQuality);
            // The entry still reports the natural size, not the scaled one.
            return new Entry(scaled, size.Width, size.Height);
        }
        finally
        {
            // The full-size decode is always released, including when scaling throws.
            natural.Dispose();
        }
    }
}
