using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.Core.Model;
using ElraNex.Core.Plotting;
using ElraNex.Core.Settings;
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
        await using var app = await AppWindowDriver.StartAsync();
        string opened = Path.Combine(_dir, "opened.txt");
        string? path = Environment.GetEnvironmentVariable("PATH");
        File.WriteAllText(Path.Combine(_dir, "xdg-open"), $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(_dir, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", _dir + ":" + path);
        try
        {
            Menu(app, "MenuFileOpenGeoGebra").Command!.Execute(null);
            await AppWindowDriver.WaitUntilAsync(() => File.Exists(opened) && new FileInfo(opened).Length > 0);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }

        Assert.Equal(GeoGebraBridge.GeometryUrl(Localizer.Language), File.ReadAllText(opened));
        Assert.Equal(Localizer.T("Msg.GeoGebra_aperto_nel_browser"), app.Vm.StatusText);

        app.Vm.StorageProvider = PickedFile.Picking(WriteGgb("parabola.ggb", out byte[] thumbnail));
        await ((IAsyncRelayCommand)Menu(app, "MenuFileImportGeoGebra").Command!).ExecuteAsync(null);

        var graph = Assert.Single(app.Vm.Lines, l => l.Graph?.ImagePng?.SequenceEqual(thumbnail) == true).Graph!;
        Assert.Equal("parabola", graph.Caption);
    }

    [AvaloniaFact]
    public async Task Opening_and_importing_are_refused_while_locked()
    {
        await using var app = await AppWindowDriver.StartAsync();
        app.Vm.StorageProvider = PickedFile.Picking(WriteGgb("parabola.ggb", out byte[] thumbnail));

        await ((IAsyncRelayCommand)Menu(app, "MenuFileImportGeoGebra").Command!).ExecuteAsync(null);
        Assert.DoesNotContain(app.Vm.Lines, l => l.Graph?.ImagePng?.SequenceEqual(thumbnail) == true);
        Menu(app, "MenuFileOpenGeoGebra").Command!.Execute(null);
        Assert.Equal(Localizer.T("Premium.Locked"), app.Vm.StatusText);
    }

    private static MenuItem Menu(AppWindowDriver app, string name) => app.View.FindControl<MenuItem>(name)!;

    private string WriteGgb(string name, out byte[] thumbnail)
    {
        using (var bitmap = new SKBitmap(12, 8))
        {
            // A colour of its own, so the picture is told from those of earlier runs' documents.
            bitmap.Erase(new SKColor((uint)Random.Shared.Next() | 0xFF000000));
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
