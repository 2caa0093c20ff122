/*
 * Tests the OCR features through the main window: OCR mode checking the local engine, reading an
 * image file, a chosen page range of a PDF, a clipboard image and a region dragged on an X11
 * screen. It also covers the question a pasted picture raises and the refusals while the premium
 * gate is locked. Inputs are made on the spot with SkiaSharp (PNGs with printed text and a
 * two-page PDF) and with a live Xvfb display showing xclock text. Commands run as async relay
 * commands and are awaited only after the dialogs they open have been answered. Recognised text
 * ends up as text lines, which TextLines reads back.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Dialogs.Internal;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.App.ViewModels;
using ElraNex.App.Views;
using ElraNex.Core.Ocr;
using ElraNex.Core.Settings;
using ElraNex.Tests.Documents;
using ElraNex.Tests.Help;
using SkiaSharp;
using Xunit;

namespace ElraNex.Tests.App;

[Collection(OllamaCollection.Name)]
public sealed class OcrJobTests : IDisposable
{
    /// <summary>
    /// A temporary folder per test instance for the generated files. Dispose deletes it and clears
    /// the edition override.
    /// </summary>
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
        using var sheet = await SheetWindow.ShowNewDocumentAsync("OCR");

        await Run(sheet.Window.ShellView!.FindControl<Button>("GuideTabOcr")!.Command);
        Assert.True(sheet.Vm.IsOcrMode);
        // After checking the engine, OCR mode reports the model name in the status text.
        Assert.Contains(FormulaOcr.ModelName, sheet.Vm.StatusText);

        string png = Path.Combine(_dir, "note.png");
        File.WriteAllBytes(png, Png("HELLO WORLD 42"));
        // Started without awaiting, because the command waits on the file chooser, which must be
        // answered first.
        var ocr = Run(sheet.Menu("MenuEditOcrFile").Command);
        SheetWindow.PickFile(await sheet.DialogAsync(), png);
        await ocr;

        Assert.Equal(["HELLO WORLD 42"], TextLines(sheet.Vm));
        await sheet.WaitForAutosaveAsync();
    }

    [AvaloniaFact]
    public async Task Ocr_of_a_pdf_reads_the_pages_chosen_in_the_page_range_dialog()
    {
        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        using var sheet = await SheetWindow.ShowNewDocumentAsync("OCR");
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

        var ocr = Run(sheet.Menu("MenuEditOcrFile").Command);
        var chooser = await sheet.DialogAsync();
        // PDF files show under the chooser's PDF filter.
        var files = chooser.GetLogicalDescendants().OfType<StyledElement>().Select(e => e.DataContext).OfType<ManagedFileChooserViewModel>().First();
        files.SelectedFilter = files.Filters.Single(f => f.Name == "PDF");
        SheetWindow.PickFile(chooser, pdf);
        var pages = await sheet.DialogAsync();
        Assert.Equal(Localizer.T("PdfOcr.Title"), pages.Title);
        var boxes = pages.GetLogicalDescendants().OfType<TextBox>().ToList();
        // The range boxes start at the first and last page. Setting the first box to 2 reads only
        // the second page.
        Assert.Equal(["1", "2"], boxes.Select(b => b.Text));
        boxes[0].Text = "2";
        SheetWindow.Click(pages, Localizer.T("Dialog.Ok"));
        await ocr;

        Assert.Equal(["SECOND PAGE TWO"], TextLines(sheet.Vm));
        await sheet.WaitForAutosaveAsync();
    }

    [AvaloniaFact]
    public async Task Ocr_from_the_clipboard_reads_the_copied_image()
    {
        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        using var sheet = await SheetWindow.ShowNewDocumentAsync("OCR");
        await CopyImageAsync(sheet, Png("COPIED TEXT 7"));

        await Run(sheet.Menu("MenuEditOcrClipboard").Command);

        Assert.Equal(["COPIED TEXT 7"], TextLines(sheet.Vm));
        await sheet.WaitForAutosaveAsync();
    }

    [AvaloniaFact]
    public async Task A_pasted_picture_asks_whether_to_paste_it_or_read_it()
    {
        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        using var sheet = await SheetWindow.ShowNewDocumentAsync("OCR");
        await CopyImageAsync(sheet, Png(null));

        // Pasting an image while unlocked asks first. Choosing to paste keeps it as an imported
        // picture on a graph line.
        var paste = Run(sheet.Menu("MenuEditPaste").Command);
        var ask = await sheet.DialogAsync();
        Assert.Equal(Localizer.T("Dialog.PasteImageTitle"), ask.Title);
        SheetWindow.Click(ask, Localizer.T("Dialog.PasteImage"));
        await paste;

        Assert.True(Assert.Single(sheet.Vm.Lines, l => l.HasGraph).Graph!.HasImportedImage);
        await sheet.WaitForAutosaveAsync();
    }

    [AvaloniaFact]
    public async Task Ocr_from_the_screen_reads_the_region_dragged_on_the_frozen_x11_screen()
    {
        PremiumAccess.SetEditionForTesting(EditionPreviewMode.Premium);
        using var sheet = await SheetWindow.ShowNewDocumentAsync("OCR");
        // The Xvfb screen is made the same size as the window's primary screen.
        var screen = sheet.Window.Screens.Primary!.Bounds;
        using var x11 = XvfbScreen.Start(screen.Width, screen.Height);
        // xclock with a fixed strftime format shows constant text in a 600×100 window placed at
        // (100, 100).
        x11.Show("xclock", "-digital", "-strftime", "SCREEN TEXT 9", "-render", "-face", "DejaVu Sans:size=40",
            "-geometry", "600x100+100+100");
        ScreenRegionCaptureOverlay? overlay = null;
        // A class handler on the window-opened event catches the capture overlay when it appears.
        // Disposing the subscription removes the handler.
        using var opened = Window.WindowOpenedEvent.AddClassHandler(typeof(ScreenRegionCaptureOverlay),
            (window, _) => overlay = (ScreenRegionCaptureOverlay)window!);

        var ocr = Run(sheet.Menu("MenuEditOcrScreen").Command);
        await SheetWindow.WaitUntilAsync(() => overlay is not null);
        var frozen = overlay!;
        // The drag from (90, 90) to (720, 210) encloses the xclock window, which spans 100 to 700
        // across and 100 to 200 down.
        frozen.MouseDown(new Point(90, 90), MouseButton.Left);
        frozen.MouseMove(new Point(720, 210));
        frozen.MouseUp(new Point(720, 210), MouseButton.Left);
        await ocr;

        Assert.Equal(["SCREEN TEXT 9"], TextLines(sheet.Vm));
        await sheet.WaitForAutosaveAsync();
    }

    [AvaloniaFact]
    public async Task Ocr_is_refused_while_locked_and_a_pasted_image_stays_a_picture()
    {
        using var sheet = await SheetWindow.ShowNewDocumentAsync("OCR");
        await CopyImageAsync(sheet, Png("HELLO WORLD 42"));

        // All three OCR menu commands and the OCR tab button are tried. Each must refuse with the
        // locked message and open no dialog.
        var commands = new[] { "MenuEditOcrFile", "MenuEditOcrClipboard", "MenuEditOcrScreen" }
            .Select(name => sheet.Menu(name).Command).Append(sheet.Window.ShellView!.FindControl<Button>("GuideTabOcr")!.Command);
        foreach (var command in commands)
        {
            sheet.Vm.StatusText = string.Empty;
            await Run(command);
            Assert.False(sheet.HasDialog);
            Assert.Equal(Localizer.T("Premium.Locked"), sheet.Vm.StatusText);
        }

        Assert.False(sheet.Vm.IsOcrMode);
        Assert.Empty(TextLines(sheet.Vm));
        // While locked, paste asks nothing and the image becomes a picture line with no text read
        // from it.
        await Run(sheet.Menu("MenuEditPaste").Command);
        Assert.False(sheet.HasDialog);
        Assert.Single(sheet.Vm.Lines, l => l.HasGraph);
        Assert.Empty(TextLines(sheet.Vm));
        await sheet.WaitForAutosaveAsync();
    }

    /// <summary>
    /// An Xvfb screen of its own for the test (the X11 desktop the screen capture reads with xwd),
    /// with DISPLAY pointing at it while it runs.
    /// </summary>
    private sealed class XvfbScreen : IDisposable
    {
        private readonly List<Process> _processes = [];
        /// <summary>
        /// The DISPLAY value from before the test, which Dispose restores.
        /// </summary>
        private readonly string? _display = Environment.GetEnvironmentVariable("DISPLAY");
        private string _name = string.Empty;

        public static XvfbScreen Start(int width, int height)
        {
            var screen = new XvfbScreen();
            // The first display number from 150 upward that has neither a lock file nor a socket,
            // so a display already in use is not chosen.
            int number = Enumerable.Range(150, 100).First(n => !File.Exists($"/tmp/.X{n}-lock") && !File.Exists($"/tmp/.X11-unix/X{n}"));
            screen._name = ":" + number;
            screen.Show("Xvfb", screen._name, "-screen", "0", $"{width}x{height}x24", "-nolisten", "tcp");
            // Polls for Xvfb's socket up to 100 times at 50 ms, about five seconds in all.
            for (int i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{number}"); i++)
                Thread.Sleep(50);
            // Set for the whole process only once the server is up, so the app's screen capture
            // finds this display.
            Environment.SetEnvironmentVariable("DISPLAY", screen._name);
            return screen;
        }

        public void Show(string program, params string[] args)
        {
            var start = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardError = true };
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            // Each child process gets this screen's DISPLAY directly, because the process-wide
            // variable is set only after Xvfb starts.
            start.Environment["DISPLAY"] = _name;
            _processes.Add(Process.Start(start)!);
            // Clients get a second to show their window before the test goes on. Xvfb itself is
            // waited for by the socket check in Start.
            Thread.Sleep(program == "Xvfb" ? 0 : 1000);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DISPLAY", _display);
            // SIGTERM, so that Xvfb removes its lock file and socket.
            foreach (var process in Enumerable.Reverse(_processes))
            {
                // Processes are stopped newest first, so clients end before the Xvfb server they
                // use. Each one is waited for before the next.
                kill(process.Id, 15);
                process.WaitForExit();
                process.Dispose();
            }
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);
    }

    /// <summary>
    /// Every command here is an async relay command. The cast lets a test await the whole
    /// operation, dialogs included.
    /// </summary>
    private static Task Run(System.Windows.Input.ICommand? command) => ((IAsyncRelayCommand)command!).ExecuteAsync(null);

    /// <summary>
    /// Lines that are not text, such as graph lines, and empty text lines are left out.
    /// </summary>
    private static List<string> TextLines(MainViewModel vm) =>
        vm.Lines.Where(l => l.IsText && l.Text is { IsEmpty: false }).Select(l => l.Text!.PlainText).ToList();

    private static async Task CopyImageAsync(SheetWindow sheet, byte[] png)
    {
        using var stream = new MemoryStream(png);
        // The PNG bytes are decoded into an Avalonia Bitmap and placed on the window's clipboard.
        await sheet.Window.Clipboard!.SetBitmapAsync(new Bitmap(stream));
    }

    /// <summary>Printed text on white, or a picture with nothing to read when <paramref name="text"/> is null.</summary>
    private static byte[] Png(string? text)
    {
        // Every generated picture is 420×100, while the PDF pages are 420×200.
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
        // Text is drawn in DejaVu Sans at size 36, with its left edge at x = 20 and its baseline
        // at y = 65.
        canvas.DrawText(text, 20, 65, font, paint);
    }
}
