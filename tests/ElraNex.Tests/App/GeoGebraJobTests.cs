/*
 * Checks the GeoGebra entries of the File menu in a headless window. Opening GeoGebra hands a URL
 * to xdg-open, and importing a .ggb file adds a graph line built from the file's thumbnail and
 * name. The open path is observed through a small shell script named xdg-open, placed first on
 * PATH, that writes its argument to a file. Each test instance gets its own temporary folder for
 * the script and the generated .ggb. Dispose removes that folder and resets the edition override,
 * so the premium setting does not reach the next test.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.Core.Plotting;
using ElraNex.Core.Settings;
using ElraNex.Tests.Documents;
using SkiaSharp;
using Xunit;

namespace ElraNex.Tests.App;

public sealed class GeoGebraJobTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("elranex-geogebra-").FullName;

    public void Dispose()
    {
        PremiumAccess.SetEditionForTesting(null);
        Directory.Delete(_dir, recursive: true);
    }

    [AvaloniaFact]
    public async Task The_file_menu_opens_geogebra_and_imports_a_ggb_file_as_a_graph_line()
    {
        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        using var sheet = await SheetWindow.ShowNewDocumentAsync("GeoGebra");
        string opened = Path.Combine(_dir, "opened.txt");
        string? path = Environment.GetEnvironmentVariable("PATH");
        // The script writes its first argument to opened.txt, which captures the URL handed to the
        // browser launcher.
        File.WriteAllText(Path.Combine(_dir, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(_dir, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Put first on PATH so this script is found before any system xdg-open. The finally block
        // restores PATH even if the wait fails.
        Environment.SetEnvironmentVariable("PATH", _dir + ":" + path);
        try
        {
            sheet.Menu("MenuFileOpenGeoGebra").Command!.Execute(null);
            // Waits for content and not just for the file, since the file can exist before the
            // script has written to it.
            await SheetWindow.WaitUntilAsync(() => File.Exists(opened) && new FileInfo(opened).Length > 0);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        Assert.Equal(GeoGebraBridge.GeometryUrl(Localizer.Language), File.ReadAllText(opened));
        Assert.Equal(Localizer.T("Msg.GeoGebra_aperto_nel_browser"), sheet.Vm.StatusText);

        string ggb = WriteGgb("parabola.ggb", out byte[] thumbnail);
        sheet.Menu("MenuFileImportGeoGebra").Command!.Execute(null);
        SheetWindow.PickFile(await sheet.DialogAsync(), ggb);
        await SheetWindow.WaitUntilAsync(() => sheet.Vm.Lines.Any(l => l.HasGraph));

        var graph = Assert.Single(sheet.Vm.Lines, l => l.HasGraph).Graph!;
        Assert.Equal(thumbnail, graph.ImagePng);
        // The caption is the file name without its .ggb extension.
        Assert.Equal("parabola", graph.Caption);
        await sheet.WaitForAutosaveAsync();
    }

    [AvaloniaFact]
    public async Task Opening_and_importing_are_refused_while_locked()
    {
        using var sheet = await SheetWindow.ShowNewDocumentAsync("GeoGebra");

        sheet.Menu("MenuFileImportGeoGebra").Command!.Execute(null);
        Assert.False(sheet.HasDialog);
        Assert.Equal(Localizer.T("Premium.Locked"), sheet.Vm.StatusText);
        // Cleared so the next assertion shows that the open command set the message itself.
        sheet.Vm.StatusText = string.Empty;
        sheet.Menu("MenuFileOpenGeoGebra").Command!.Execute(null);
        Assert.Equal(Localizer.T("Premium.Locked"), sheet.Vm.StatusText);
    }

    /// <summary>
    /// Builds a minimal .ggb: a zip with a geogebra.xml entry and a geogebra_thumbnail.png entry
    /// holding a 12×8 PNG. The PNG bytes are returned so they can be compared with the imported
    /// image.
    /// </summary>
    private string WriteGgb(string name, out byte[] thumbnail)
    {
        using (var bitmap = new SKBitmap(12, 8))
        {
            bitmap.Erase(SKColors.SteelBlue);
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            thumbnail = data.ToArray();
        }

        string path = Path.Combine(_dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var xml = new StreamWriter(zip.CreateEntry("geogebra.xml").Open()))
            xml.Write("<geogebra format=\"5.0\"/>");
        using (var png = zip.CreateEntry("geogebra_thumbnail.png").Open())
            png.Write(thumbnail);
        return path;
    }
}
