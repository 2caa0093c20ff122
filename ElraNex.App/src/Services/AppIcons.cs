/*
 * Loads branding images from the assembly's Avalonia resources on first use and caches them in
 * static fields. A load failure returns null instead of throwing, so callers must handle a missing
 * image.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ElraNex.App.Services;

/// <summary>Application branding: taskbar, windows, and the in-app About dialog.</summary>
internal static class AppIcons
{
    private static readonly string TaskbarUri =
        Asset("icon-taskbar.png");

    private static readonly string AboutUri =
        Asset("icon-about.png");

    private static readonly string AppIcoUri =
        Asset("app.ico");

    private static WindowIcon? _windowIcon;
    private static Bitmap? _aboutBitmap;

    private static string Asset(string fileName)
    {
        var asmName = typeof(AppIcons).Assembly.GetName().Name;
        // Builds an avares URI from the assembly's own name, so asset paths resolve within this
        // assembly.
        return $"avares://{asmName}/Assets/{fileName}";
    }

    public static WindowIcon? WindowIcon =>
        _windowIcon ??= LoadWindowIcon(AppIcoUri) ?? LoadWindowIcon(TaskbarUri);

    public static Bitmap? AboutBitmap =>
        _aboutBitmap ??= LoadBitmap(AboutUri);

    private static WindowIcon? LoadWindowIcon(string uri)
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri(uri));
            return new WindowIcon(stream);
        }
        catch
        {
            return null;
        }
    }

    private static Bitmap? LoadBitmap(string uri)
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri(uri));
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }
}
