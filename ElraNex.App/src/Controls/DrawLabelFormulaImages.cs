/*
 * Renders formula labels to bitmaps and keeps up to 128 of them in a least-recently-used cache.
 * The key is trimmed text, font size and ink colour. Cache finds a list node and Lru orders nodes
 * from oldest to newest, so the two must always change together. Draw stretches a cached bitmap
 * into the entry's size.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ElraNex.Core.Export;
using ElraNex.Core.Model;
using ElraNex.Core.Plotting;
using SkiaSharp;

namespace ElraNex.App.Controls;

internal static class DrawLabelFormulaImages
{
    // Оверсемплинг резко поднимает чёткость формулы в подписях. В UI формулу
    // растягивают DrawImage, поэтому чем больше исходный PNG, тем меньше мыла.
    private const float Supersample = 3.0f;
    private const int MaxEntries = 128;

    private static readonly Dictionary<(string Text, double FontSizePx, uint InkArgb), LinkedListNode<CacheItem>> Cache = new();
    private static readonly LinkedList<CacheItem> Lru = new();

    private sealed record CacheItem(
        (string Text, double FontSizePx, uint InkArgb) Key,
        Entry Entry);

    public sealed record Entry(Bitmap Bitmap, double Width, double Height);

    public static Entry? TryGet(string label, double fontSizePx, Color ink)
    {
        // Labels that are not formulas return null without touching the cache.
        if (!GeometryLabelText.TryGetFormula(label, out var tree) || tree is null) return null;
        var key = (label.Trim(), fontSizePx, ink.ToUInt32());
        if (Cache.TryGetValue(key, out var hit))
        {
            // A hit moves its node to the end, marking it most recently used.
            Lru.Remove(hit);
            Lru.AddLast(hit);
            return hit.Value.Entry;
        }

        Entry entry;
        try
        {
            var bytes = FormulaImageRenderer.RenderTransparentPng(
                tree, (float)fontSizePx, new SKColor(ink.R, ink.G, ink.B, ink.A), Supersample,
                out var pxW, out var pxH);
            using var ms = new MemoryStream(bytes);
            var bmp = new Bitmap(ms);
            entry = new Entry(bmp, pxW, pxH);
        }
        catch (Exception)
        {
            // A failed render returns null and is not cached, so the same label is rendered again
            // on the next call.
            return null;
        }

        // Before insertion the oldest entries are evicted and their bitmaps disposed until there
        // is room, keeping the count at most 128.
        while (Cache.Count >= MaxEntries && Lru.First is { } first)
        {
            Lru.RemoveFirst();
            Cache.Remove(first.Value.Key);
            first.Value.Entry.Bitmap.Dispose();
        }

        var node = Lru.AddLast(new CacheItem(key, entry));
        Cache[key] = node;
        return entry;
    }

    public static void Draw(DrawingContext context, Entry entry, Point topLeft)
    {
        context.DrawImage(entry.Bitmap,
            new Rect(0, 0, entry.Bitmap.PixelSize.Width, entry.Bitmap.PixelSize.Height),
            new Rect(topLeft.X, topLeft.Y, entry.Width, entry.Height));
    }
}
