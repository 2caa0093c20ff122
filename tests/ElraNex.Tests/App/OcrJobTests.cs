using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.App.ViewModels;
using ElraNex.App.Views;
using ElraNex.Core.Model;
using ElraNex.Core.Settings;
using ElraNex.Tests.Help;
using SkiaSharp;
using Xunit;

namespace ElraNex.Tests.App;

[Collection(OllamaCollection.Name)]
public sealed class OcrJobTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("elranex-ocr-").FullName;

    public void Dispose()
    {
        PremiumAccess.SetEditionForTesting(null);
        Directory.Delete(_dir, recursive: true);
    }

    [AvaloniaFact]
    public async Task Ocr_mode_checks_the_local_engine_and_an_image_file_becomes_a_text_line()
    {
        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        await using var app = await AppWindowDriver.StartAsync();

        await Run(app.View.FindControl<Button>("GuideTabOcr")!.Command);
        Assert.True(app.Vm.IsOcrMode);
        Assert.Contains(FormulaOcrModel(), app.Vm.StatusText);

        string png = Path.Combine(_dir, "note.png");
        File.WriteAllBytes(png, Png("HELLO WORLD 42"));
        app.Vm.StorageProvider = PickedFile.Picking(png);
        await Run(Menu(app, "MenuEditOcrFile").Command);

        Assert.Equal(["HELLO WORLD 42"], TextLines(app.Vm));
    }

    [AvaloniaFact]
    public async Task Ocr_of_a_pdf_reads_the_pages_chosen_in_the_page_range_dialog()
    {
        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        await using var app = await AppWindowDriver.StartAsync();
        string pdf = Path.Combine(_dir, "two pages.pdf");
        using (var file = File.Create(pdf))
        using (var document = SKDocument.CreatePdf(file))
        {
            foreach (var text in new[] { "FIRST PAGE ONE", "SECOND PAGE TWO" })
            {
                Draw(document.BeginPage(420, 200), text);
                document.EndPage();
            }
        }

        app.Vm.StorageProvider = PickedFile.Picking(pdf);
        var ocr = Run(Menu(app, "MenuEditOcrFile").Command);
        var dialog = await app.WaitForWindowAsync<Window>(w => w.Title == Localizer.T("PdfOcr.Title"));
        var (from, to) = (dialog.GetLogicalDescendants().OfType<TextBox>().First(), dialog.GetLogicalDescendants().OfType<TextBox>().Last());
        Assert.Equal(("1", "2"), (from.Text, to.Text));
        from.Text = "2";
        AppWindowDriver.Click(dialog, "Dialog.Ok");
        await ocr;

        Assert.Equal(["SECOND PAGE TWO"], TextLines(app.Vm));
    }

    [AvaloniaFact]
    public async Task Ocr_from_the_clipboard_reads_the_copied_image()
    {
        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        await using var app = await AppWindowDriver.StartAsync();
        await CopyImageAsync(app, Png("COPIED TEXT 7"));

        await Run(Menu(app, "MenuEditOcrClipboard").Command);

        Assert.Equal(["COPIED TEXT 7"], TextLines(app.Vm));
    }

    [AvaloniaFact]
    public async Task A_pasted_picture_asks_whether_to_paste_it_or_read_it()
    {
        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        await using var app = await AppWindowDriver.StartAsync();
        byte[] picture = Png(null);
        await CopyImageAsync(app, picture);

        var paste = Run(Menu(app, "MenuEditPaste").Command);
        var dialog = await app.WaitForWindowAsync<Window>(w => w.Title == Localizer.T("Dialog.PasteImageTitle"));
        AppWindowDriver.Click(dialog, "Dialog.PasteImage");
        await paste;

        Assert.True(Assert.Single(app.Vm.Lines, l => l.HasGraph).Graph!.HasImportedImage);
    }

    [AvaloniaFact]
    public async Task Ocr_from_the_screen_reads_the_region_dragged_on_the_frozen_x11_screen()
    {
        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        await using var app = await AppWindowDriver.StartAsync();
        var screen = app.Window.Screens.Primary!.Bounds;
        using var x11 = XvfbScreen.Start(screen.Width, screen.Height);
        x11.Show("xclock", "-digital", "-strftime", "SCREEN TEXT 9", "-render", "-face", "DejaVu Sans:size=40",
            "-geometry", "600x100+100+100");

        var ocr = Run(Menu(app, "MenuEditOcrScreen").Command);
        var overlay = await app.WaitForWindowAsync<ScreenRegionCaptureOverlay>();
        overlay.MouseDown(new Point(90, 90), MouseButton.Left);
        overlay.MouseMove(new Point(720, 210));
        overlay.MouseUp(new Point(720, 210), MouseButton.Left);
        await ocr;

        Assert.Equal(["SCREEN TEXT 9"], TextLines(app.Vm));
    }

    [AvaloniaFact]
    public async Task Ocr_is_refused_while_locked_and_a_pasted_image_stays_a_picture()
    {
        await using var app = await AppWindowDriver.StartAsync();
        string png = Path.Combine(_dir, "note.png");
        File.WriteAllBytes(png, Png("HELLO WORLD 42"));
        app.Vm.StorageProvider = PickedFile.Picking(png);
        await CopyImageAsync(app, Png("HELLO WORLD 42"));

        var commands = new[] { "MenuEditOcrFile", "MenuEditOcrClipboard", "MenuEditOcrScreen" }
            .Select(name => Menu(app, name).Command).Append(app.View.FindControl<Button>("GuideTabOcr")!.Command);
        foreach (var command in commands)
        {
            app.Vm.StatusText = string.Empty;
            await Run(command);
            Assert.Equal(Localizer.T("Premium.Locked"), app.Vm.StatusText);
        }

        Assert.False(app.Vm.IsOcrMode);

        Assert.Empty(TextLines(app.Vm));
        await Run(Menu(app, "MenuEditPaste").Command);
        Assert.Empty(app.OpenDialogs());
        Assert.Single(app.Vm.Lines, l => l.HasGraph);
        Assert.Empty(TextLines(app.Vm));
    }

    /// <summary>
    /// An Xvfb screen of its own for the test (the X11 desktop the screen capture reads with xwd),
    /// with DISPLAY pointing at it while it runs.
    /// </summary>
    private sealed class XvfbScreen : IDisposable
    {
        private readonly List<Process> _processes = [];
        private readonly string? _display = Environment.GetEnvironmentVariable("DISPLAY");
        private string _name = string.Empty;

        public static XvfbScreen Start(int width, int height)
        {
            var screen = new XvfbScreen();
            int number = Enumerable.Range(150, 100).First(n => !File.Exists($"/tmp/.X{n}-lock") && !File.Exists($"/tmp/.X11-unix/X{n}"));
            screen._name = ":" + number;
            screen.Show("Xvfb", screen._name, "-screen", "0", $"{width}x{height}x24", "-nolisten", "tcp");
            for (int i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{number}"); i++)
                Thread.Sleep(50);
            Environment.SetEnvironmentVariable("DISPLAY", screen._name);
            return screen;
        }

        public void Show(string program, params string[] args)
        {
            var start = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardError = true };
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            start.Environment["DISPLAY"] = _name;
            _processes.Add(Process.Start(start)!);
            Thread.Sleep(program == "Xvfb" ? 0 : 1000);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DISPLAY", _display);
            // SIGTERM, so that Xvfb removes its lock file and socket.
            foreach (var process in Enumerable.Reverse(_processes))
            {
                kill(process.Id, 15);
                process.WaitForExit();
                process.Dispose();
            }
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);
    }

    private static Task Run(System.Windows.Input.ICommand? command) => ((IAsyncRelayCommand)command!).ExecuteAsync(null);

    private static MenuItem Menu(AppWindowDriver app, string name) => app.View.FindControl<MenuItem>(name)!;

    private static string FormulaOcrModel() => ElraNex.Core.Ocr.FormulaOcr.ModelName;

    private static List<string> TextLines(MainViewModel vm) =>
        vm.Lines.Where(l => l.IsText && l.Text is { IsEmpty: false }).Select(l => l.Text!.PlainText).ToList();

    /// <summary>
    /// Copies an image file's path, which the program reads as the copied image (headless drawing
    /// has no bitmap codec for a copied bitmap).
    /// </summary>
    private async Task CopyImageAsync(AppWindowDriver app, byte[] png)
    {
        string path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllBytes(path, png);
        await app.Window.Clipboard!.SetTextAsync(path);
    }

    /// <summary>Printed text on white, or a picture with nothing to read when <paramref name="text"/> is null.</summary>
    private static byte[] Png(string? text)
    {
        using var bitmap = new SKBitmap(420, 100);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            if (text is null)
            {
                using var fill = new SKPaint { Color = SKColors.SteelBlue, IsAntialias = true };
                canvas.DrawCircle(210, 50, 40, fill);
            }
            else
            {
                Draw(canvas, text);
            }
        }

        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static void Draw(SKCanvas canvas, string text)
    {
        using var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), 36);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        canvas.DrawText(text, 20, 65, font, paint);
    }
}
