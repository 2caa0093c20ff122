/*
 * Implements the editor's user commands: saving, help and settings windows, printing, zoom,
 * formula OCR, clipboard editing, inline styling, alignment, LaTeX snippet insertion and row or
 * column breaks. Each [RelayCommand] method becomes a command property generated by
 * CommunityToolkit.Mvvm, and the Async suffix is dropped from its name, so SaveDocumentAsync backs
 * SaveDocumentCommand. The editing commands all work on EditableDocument: they read
 * SelectedParagraphIndex and the paragraph's TextModel selection, rewrite the paragraph or its
 * XmlData, then call UpdateParagraphRuns or UpdateParagraphLayout and set IsDocumentDirty. Saving
 * copies MediaItems into a DocxDocument, converts it to XML bytes with DocumentConverter and
 * writes them through DocumentModel.SaveToFileAsync with DocumentPassword. Most failures end in
 * ShowFloatingMessage, but the OCR commands swallow errors without any message.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElraNex.Core;
using ElraNex.Core.Cryptography;
using ElraNex.Core.Formulas.Conversion;
using ElraNex.Core.Formulas.Models;
using ElraNex.Core.Formulas.Parsing;
using ElraNex.Core.Formulas.Rendering;
using ElraNex.Core.Layout;
using ElraNex.Core.PageTypes;
using ElraNex.Core.Printing;
using ElraNex.Core.Rendering;
using ElraNex.Core.Rendering.Accessibility;
using ElraNex.Core.TextRendering;

namespace ElraNex.App.ViewModels;

/// <summary>
/// Main ViewModel for the ElraNex document editor.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Saves to CurrentFilename, or to the relative name "document.easy" when it is null or
    /// whitespace; a relative name resolves against the process working directory. Any exception is
    /// shown as a floating message and never reaches the command caller.
    /// </summary>
    [RelayCommand]
    private async Task SaveDocumentAsync()
    {
        // Clearing IsDocumentDirty is the last step in the try block, so a failure at any earlier
        // step leaves the document marked dirty.
        try
        {
            // Create document model using factory method
            var document = new DocumentModel();

            // Use current filename or default
            string filename = string.IsNullOrWhiteSpace(CurrentFilename)
                ? "document.easy"
                : CurrentFilename;

            // tempDoc only gathers data for serialization here; the bytes are written through the
            // separate DocumentModel instance created above.
            var tempDoc = new DocxDocument { FilePath = filename };

            // Import MediaItems from app to document
            tempDoc.MediaItems.Clear();
            // Each app-side media item is turned into a core MediaItem so its bytes and pixel size
            // go into the serialized document.
            foreach (var item in MediaItems)
            {
                // A null or zero-length stored hash falls back to a SHA-256 digest of the image
                // bytes, always 32 bytes long; SHA256.HashData throws on null input, and the catch
                // below reports that error.
                var mediaHash = item.Hash != null && item.Hash.Length > 0
                    ? item.Hash
                    : System.Security.Cryptography.SHA256.HashData(item.ImageData);
                // Identity fields go through the constructor, and the image bytes and pixel
                // dimensions are set by the object initializer.
                var mediaItem = new ElraNex.Core.MediaItem(item.Guid, item.Type, item.CreatedAt, item.SourcePath, mediaHash)
                {
                    Data = item.ImageData,
                    Width = item.Width,
                    Height = item.Height
                };
                // Because MediaItems was cleared just before this loop, only the items added here
                // reach the document.
                tempDoc.AddMedia(mediaItem);
            }

            // Convert document to XML data
            byte[] documentData = DocumentConverter.ToXmlData(tempDoc);

            // Save to file
            await document.SaveToFileAsync(filename, documentData, DocumentPassword);

            // The message shows the full path that was used, including the default name when none
            // was set.
            ShowFloatingMessage($"Document saved to: {filename}");
            // Runs only after SaveToFileAsync has completed without throwing.
            IsDocumentDirty = false;
        }
        catch (Exception ex)
        {
            // Only the exception message is shown; the exception type and stack are dropped.
            ShowFloatingMessage($"Error saving document: {ex.Message}");
        }
    }
    /// <summary>
    /// Asks for a target path through the main window's storage provider, then serializes exactly
    /// as SaveDocumentAsync does. On success it updates CurrentFilename so later plain saves go to
    /// the chosen file. Path.GetFileName returns null only for a null CurrentFilename, so the
    /// suggested name "document" is used only in that case.
    /// </summary>
    [RelayCommand]
    private async Task SaveDocumentAsAsync()
    {
        // Failures in the dialog, the serialization or the write all end in the same error message
        // as a plain save.
        try
        {
            // Get the main window from the application
            var topLevel = Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                ? desktop.MainWindow
                : null;

            // Null when the app does not run under the classic desktop lifetime, or when that
            // lifetime has no MainWindow yet.
            if (topLevel == null)
            {
                ShowFloatingMessage("Cannot show save dialog: No main window found.");
                return;
            }

            // Check if window has storage provider capability
            if (topLevel.StorageProvider == null)
            {
                // Without a storage provider no picker can be shown, so the command stops before
                // doing any work.
                ShowFloatingMessage("Cannot show save dialog: Storage provider not available.");
                return;
            }

            // Show save file dialog using SaveFilePickerAsync
            var result = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save Document As",
                SuggestedFileName = Path.GetFileName(CurrentFilename) ?? "document",
                DefaultExtension = "easy",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("EasyDocx Files (.easy)")
                    {
                        // The first file type is the default filter; "*" in the second one lets
                        // any file be chosen, and DefaultExtension adds ".easy" where the platform
                        // supports it.
                        Patterns = new[] { "*.easy" }
                    },
                    new FilePickerFileType("All Files (*.*)")
                    {
                        Patterns = new[] { "*" }
                    }
                }
            });

            // A null result means the user dismissed the picker, so the method returns quietly
            // with no message.
            if (result == null)
            {
                return;
            }

            // Get file path from FilePickerFile
            string? filePath = result.TryGetLocalPath();
            
            // TryGetLocalPath gives null for storage items that have no local file system path;
            // that case is reported as a cancelled save.
            if (string.IsNullOrEmpty(filePath))
            {
                ShowFloatingMessage("Save cancelled: No file selected.");
                return;
            }

            // Save document to selected location
            var document = new DocumentModel();
            // The same temporary-document approach as in SaveDocumentAsync, but FilePath is the
            // path the user picked.
            var tempDoc = new DocxDocument { FilePath = filePath };

            // Import media items
            tempDoc.MediaItems.Clear();
            foreach (var item in MediaItems)
            {
                // The same hash fallback as in SaveDocumentAsync: a missing or empty hash becomes
                // a SHA-256 digest of the image bytes.
                var mediaHash = item.Hash != null && item.Hash.Length > 0
                    ? item.Hash
                    : System.Security.Cryptography.SHA256.HashData(item.ImageData);
                var mediaItem = new ElraNex.Core.MediaItem(item.Guid, item.Type, item.CreatedAt, item.SourcePath, mediaHash)
                {
                    Data = item.ImageData,
                    Width = item.Width,
                    Height = item.Height
                };
                tempDoc.AddMedia(mediaItem);
            }

            // Convert and save
            byte[] documentData = DocumentConverter.ToXmlData(tempDoc);
            // The current DocumentPassword applies to the new file as well, so Save As does not
            // change protection.
            await document.SaveToFileAsync(filePath, documentData, DocumentPassword);

            // Update current filename
            CurrentFilename = filePath;
            // Only the file name part is shown; CurrentFilename keeps the full path for the next
            // plain save.
            ShowFloatingMessage($"Document saved as: {Path.GetFileName(filePath)}");
            // Cleared only after the write and the filename update have both succeeded.
            IsDocumentDirty = false;
        }
        catch (Exception ex)
        {
            ShowFloatingMessage($"Error saving document: {ex.Message}");
        }
    }
    /// <summary>
    /// Opens the documentation window without an owner, as a non-modal window. The main window
    /// lookup serves only as a check that a desktop window exists.
    /// </summary>
    [RelayCommand]
    private async Task OpenUserManualAsync()
    {
        try
        {
            // Get the main window from the application
            var topLevel = Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                ? desktop.MainWindow
                : null;

            // The found window is not passed on; without it the command shows a message and
            // creates no documentation window.
            if (topLevel == null)
            {
                ShowFloatingMessage("Cannot show user manual: No main window found.");
                return;
            }

            // Create documentation window with default mode (starts at top)
            var docWindow = new DocumentationWindow();
            
            // Set position and size
            docWindow.Position = new Avalonia.PixelPoint(100, 100);
            // Width and Height are in device-independent units, whereas Position is in screen
            // pixels at (100, 100).
            docWindow.Width = 900;
            // This size matches the one used by OpenKeyboardShortcutsDocAsync.
            docWindow.Height = 700;
            
            // Load user manual content
            await docWindow.LoadUserManualAsync();
            
            // Show non-modal
            docWindow.Show();
        }
        catch (Exception ex)
        {
            // Errors from loading the manual content arrive here too, because LoadUserManualAsync
            // is awaited inside the try block.
            ShowFloatingMessage($"Error showing user manual: {ex.Message}");
        }
    }
    /// <summary>
    /// Shows the same documentation window as OpenUserManualAsync; the only difference is
    /// scrollToAnchor: true in the constructor.
    /// </summary>
    [RelayCommand]
    private async Task OpenKeyboardShortcutsDocAsync()
    {
        try
        {
            // Get the main window from the application
            var topLevel = Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                ? desktop.MainWindow
                : null;

            // The main window serves only as a presence check; the window is opened non-modal and
            // without an owner.
            if (topLevel == null)
            {
                ShowFloatingMessage("Cannot show keyboard shortcuts: No main window found.");
                return;
            }

            // Create documentation window with scrollToAnchor=true (starts at anchor)
            var docWindow = new DocumentationWindow(scrollToAnchor: true);
            
            // Set position and size (same as user manual for consistency)
            docWindow.Position = new Avalonia.PixelPoint(100, 100);
            // Same position and size as the user manual window.
            docWindow.Width = 900;
            docWindow.Height = 700;
            
            // Load user manual content (contains keyboard shortcuts section)
            await docWindow.LoadUserManualAsync();
            
            // Show non-modal
            docWindow.Show();
        }
        catch (Exception ex)
        {
            // Any failure while building, loading or showing the window is reported here.
            ShowFloatingMessage($"Error showing keyboard shortcuts: {ex.Message}");
        }
    }
    /// <summary>
    /// Returns at once while the update check keeps running; any exception thrown by
    /// CheckForAppUpdateAsync is not observed by this command.
    /// </summary>
    [RelayCommand]
    private void CheckForAppUpdate()
    {
        // Fire and forget - intentional (same pattern as ocrCommand)
        _ = CheckForAppUpdateAsync();
    }

    /// <summary>
    /// Shows the About window as a modal dialog owned by the main window and passes it
    /// AppVersionService.CurrentVersion.
    /// </summary>
    [RelayCommand]
    private async Task ShowAboutAsync()
    {
        try
        {
            // Get the main window from the application
            var topLevel = Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                ? desktop.MainWindow
                : null;

            // ShowDialog needs an owner window, so without a main window the command stops with a
            // message.
            if (topLevel == null)
            {
                ShowFloatingMessage("Cannot show About dialog: No main window found.");
                return;
            }

            // Create About window with current version
            var aboutWindow = new AboutWindow(AppVersionService.CurrentVersion);
            
            // Show as dialog (modal)
            await aboutWindow.ShowDialog(topLevel);
        }
        catch (Exception ex)
        {
            // The message also covers exceptions thrown while the dialog was open, since
            // ShowDialog is awaited.
            ShowFloatingMessage($"Error showing About dialog: {ex.Message}");
        }
    }
    /// <summary>
    /// Does its work synchronously and returns a completed Task, which lets it share the async
    /// command shape of its neighbours.
    /// </summary>
    [RelayCommand]
    private Task OpenSystemCalculatorAsync()
    {
        // TryOpenSystemCalculator reports success as a bool; only a false result produces the
        // message.
        if (!TryOpenSystemCalculator())
        {
            // The message is the only feedback when no calculator is found; nothing is thrown.
            ShowFloatingMessage("Could not find a Calculator app on this system.");
        }
        return Task.CompletedTask;
    }
    /// <summary>
    /// Opens a modal settings dialog built on settings that are freshly loaded from storage on
    /// every call. The view model gets two callbacks: onApply runs ApplySettingsToUiAsync and
    /// saveSettings calls SaveToFile, so the dialog controls when changes reach the UI and when
    /// they are written.
    /// </summary>
    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        try
        {
            var topLevel = Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                ? desktop.MainWindow
                : null;

            // ShowDialog needs an owner, so the command stops with a message when no main window
            // exists.
            if (topLevel == null)
            {
                ShowFloatingMessage("Cannot show settings: No main window found.");
                return;
            }

            // LoadOrDefault runs on every opening, so the dialog always starts from the stored
            // settings rather than from an earlier dialog's edits.
            var settings = AppSettings.LoadOrDefault();
            // The view model is attached through the object initializer, so it is in place before
            // the window is shown.
            var window = new SettingsWindow
            {
                DataContext = new SettingsWindowViewModel(
                    settings,
                    onApply: async s => await ApplySettingsToUiAsync(s),
                    saveSettings: s => s.SaveToFile())
            };

            // Awaiting the modal dialog keeps the command running; by default CommunityToolkit
            // async commands refuse concurrent runs, so the command cannot execute again until the
            // dialog closes.
            await window.ShowDialog(topLevel);
        }
        catch (Exception ex)
        {
            ShowFloatingMessage($"Error opening settings: {ex.Message}");
        }
    }
    /// <summary>
    /// Opens the same settings dialog as OpenSettingsAsync with the same callbacks, but selects the
    /// KeyboardShortcuts category once the window has opened.
    /// </summary>
    [RelayCommand]
    private async Task OpenShortcutsSettingsAsync()
    {
        try
        {
            var topLevel = Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                ? desktop.MainWindow
                : null;

            // The message text matches the one used for the shortcuts documentation command.
            if (topLevel == null)
            {
                ShowFloatingMessage("Cannot show keyboard shortcuts: No main window found.");
                return;
            }

            // Settings are reloaded from storage here as well, independently of any other open
            // dialog.
            var settings = AppSettings.LoadOrDefault();
            // Window and view model are created separately because the Opened handler below needs
            // a reference to the view model.
            var window = new SettingsWindow();
            var vm = new SettingsWindowViewModel(
                settings,
                onApply: async s => await ApplySettingsToUiAsync(s),
                saveSettings: s => s.SaveToFile());
            // The view model is attached before the Opened handler is registered and before
            // ShowDialog is called.
            window.DataContext = vm;
            // The category is changed only after the window's Opened event and is posted through
            // the UI dispatcher, so the change happens once the window is showing.
            window.Opened += async (_, _) => await Dispatcher.UIThread.InvokeAsync(() => vm.SelectedCategory = SettingsCategory.KeyboardShortcuts);

            // The await returns only when the dialog is closed.
            await window.ShowDialog(topLevel);
        }
        catch (Exception ex)
        {
            ShowFloatingMessage($"Error opening keyboard shortcuts settings: {ex.Message}");
        }
    }
    /// <summary>
    /// Renders the whole document to a single image with the page layout taken from settings,
    /// converts it to a SkiaSharp bitmap and hands that bitmap to PrintService. The print outcome
    /// is reported through a floating message.
    /// </summary>
    [RelayCommand]
    private async Task PrintDocumentAsync()
    {
        try
        {
            // PrepareDocumentForExport supplies the XML that the image renderer reads.
            var docXml = PrepareDocumentForExport();
            var settings = AppSettings.LoadOrDefault();
            // Page width, height, type name and texture come from the current layout, and the
            // renderer's DPI is settings.Print.ImageScaling clamped into 1..300, so a setting of 0
            // renders at 1 and a setting of 600 renders at 300.
            var (pageWidth, pageHeight, pageTypeName, pageTexture) = GetCurrentPageLayout(settings);

            // Render to bitmap (same as Save as Image) and print it; print pipeline rasterizes to 1bpp
            using var image = DocumentImageRenderer.RenderDocumentToImage(
                docXml,
                _richTextRenderer,
                scaledDpi: (uint)Math.Clamp(settings.Print.ImageScaling, 1u, 300u),
                pageWidth: pageWidth,
                pageHeight: pageHeight,
                pageTypeName: pageTypeName,
                pageTexture: pageTexture);

            // Both the rendered image and its Skia conversion are using declarations, so both are
            // disposed when the method exits, after printing has been awaited.
            using var bitmap = ElraNex.Core.Rendering.SkiaBridge.ToSKBitmap(image);

            // The print service returns a success flag and an optional error text rather than
            // throwing.
            var (printSuccess, printError) = await PrintService.TryPrintImageAsync(bitmap);
            // A failed print without error text falls back to the generic "Print failed." message.
            ShowFloatingMessage(printSuccess
                ? "Print job sent successfully."
                : printError ?? "Print failed.");
        }
        catch (Exception ex)
        {
            // Rendering or conversion exceptions land here; print failures come back through the
            // tuple instead.
            ShowFloatingMessage($"Error preparing print: {ex.Message}");
        }
    }
    /// <summary>
    /// Steps up from the zoom level stored in settings.Editor.ZoomLevel as returned by
    /// LoadOrDefault. When the helper says the whole percent lies on its grid, the helper picks the
    /// next value; otherwise 0.1 is added and the result is clamped to the allowed range.
    /// </summary>
    [RelayCommand]
    private void ZoomIn()
    {
        var settings = AppSettings.LoadOrDefault();
        // Converts the factor to a whole percent, for example 0.9 becomes 90 and 1.254 becomes
        // 125.
        int currentPercent = (int)Math.Round(settings.Editor.ZoomLevel * 100.0);
        if (TextZoomDecimalZoomStepping.CurrentPercentAlignsToHundredthGrid(currentPercent))
        {
            // The helper's result goes straight into ZoomLevel and is not clamped again here.
            ZoomLevel = TextZoomDecimalZoomStepping.StepUpIntegerPercentToLargerWhenOffGrid(currentPercent);
            return;
        }

        // For example, 1.0 becomes 1.1; a level already at MaxZoomLevel stays at MaxZoomLevel.
        ZoomLevel = Math.Clamp(settings.Editor.ZoomLevel + 0.1, AppSettings.MinZoomLevel, AppSettings.MaxZoomLevel);
    }

    /// <summary>
    /// Mirrors ZoomIn: the same grid check chooses between the helper's step-down value and
    /// subtracting 0.1 with clamping.
    /// </summary>
    [RelayCommand]
    private void ZoomOut()
    {
        var settings = AppSettings.LoadOrDefault();
        // Uses the same whole-percent rounding as ZoomIn, so both directions test the same value.
        int currentPercent = (int)Math.Round(settings.Editor.ZoomLevel * 100.0);
        if (TextZoomDecimalZoomStepping.CurrentPercentAlignsToHundredthGrid(currentPercent))
        {
            // As in ZoomIn, the helper's result is assigned without clamping.
            ZoomLevel = TextZoomDecimalZoomStepping.StepDownIntegerPercentToSmallerWhenOffGrid(currentPercent);
            return;
        }

        // For example, 1.0 becomes 0.9; a level at MinZoomLevel stays at MinZoomLevel.
        ZoomLevel = Math.Clamp(settings.Editor.ZoomLevel - 0.1, AppSettings.MinZoomLevel, AppSettings.MaxZoomLevel);
    }

    [RelayCommand]
    private void ResetZoom()
    {
        // Sets a factor of 1.0, which is 100 percent under the percent conversion used by the zoom
        // commands.
        ZoomLevel = 1.0;
    }

    [RelayCommand]
    private void TogglePageGuides()
    {
        // Flips the guide visibility; repeated calls alternate between the two states.
        ShowPageGuides = !ShowPageGuides;
    }

    [RelayCommand]
    private void InsertTextLine()
    {
        // FormulaInput inserts the new line into EditableDocument itself, so this command only
        // forwards the document.
        FormulaInput.InsertLineTypeLine(EditableDocument);
    }

    [RelayCommand]
    private void InsertSeparatorLine()
    {
        FormulaInput.InsertLineSeparatorLine(EditableDocument);
    }

    [RelayCommand]
    private void InsertFormulaLine()
    {
        // The formula line is inserted the same way whether or not LaTeX mode is on.
        FormulaInput.InsertLineMathLine(EditableDocument);

        if (LatexFormulaMode)
        {
            // The token is only ever incremented, so each formula line inserted in LaTeX mode
            // yields a value different from the earlier ones.
            _latexBarFocusRequestToken++;
        }
    }

    /// <summary>
    /// Runs only in LaTeX formula mode with a RemoteLatexFormulaEngine. The user picks one image,
    /// the file is streamed to the engine with a MIME type taken from its extension, and any
    /// non-blank LaTeX that comes back is inserted as math text. All failures are dropped without a
    /// message.
    /// </summary>
    [RelayCommand]
    private async Task OcrFormulaFromFileAsync()
    {
        if (!LatexFormulaMode)
        {
            return;
        }

        // Binds the engine as remote; any other engine type makes OCR a silent no-op.
        if (LatexFormulaEngine is not RemoteLatexFormulaEngine remote)
        {
            return;
        }

        try
        {
            var topLevel = Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                ? desktop.MainWindow
                : null;
            // Without a main window there is no storage provider to open, so the command returns
            // with no message.
            if (topLevel is null)
            {
                return;
            }

            var options = new FilePickerOpenOptions
            {
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Images")
                    {
                        Patterns = new[] { "*.png", "*.jpg", "*.jpeg" }
                    }
                }
            };

            var result = await topLevel.StorageProvider.OpenFilePickerAsync(options);
            // Covers both a dismissed picker and an empty selection.
            if (result is null || result.Count == 0)
            {
                return;
            }

            var pick = result[0];
            // Only picks backed by a file URI have a LocalPath that File.OpenRead can use.
            if (!pick.Path.IsFile)
            {
                return;
            }

            var filePath = pick.Path.LocalPath;
            // The stream stays open until the remote request has been awaited and is disposed when
            // the method exits.
            await using var stream = File.OpenRead(filePath);
            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            // The extension is lower-cased first, so "scan.JPG" maps to image/jpeg; any other
            // extension is sent as application/octet-stream.
            var mimeType = extension switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                _ => "application/octet-stream"
            };

            // The engine receives the open stream directly; nothing is buffered into memory here.
            var latex = await remote.GenerateLatexFromImageAsync(stream, mimeType);
            // A null, empty or whitespace-only result inserts nothing.
            if (!string.IsNullOrWhiteSpace(latex))
            {
                FormulaInput.InsertLineMathText(EditableDocument, latex);
            }
        }
        catch
        {
            // Ignore errors from file picker or HTTP; no UI feedback by requirement.
        }
    }

    /// <summary>
    /// Same gating and insertion as the file-based OCR, but the image comes from a screen capture
    /// and is encoded to PNG in memory before it is sent.
    /// </summary>
    [RelayCommand]
    private async Task OcrFormulaFromScreenAsync()
    {
        if (!LatexFormulaMode)
        {
            return;
        }

        if (LatexFormulaEngine is not RemoteLatexFormulaEngine remote)
        {
            return;
        }

        try
        {
            // Obtains the capture instance that CreateAvaloniaBitmapFromSoftwareBitmapInstance
            // converts in the next step.
            var instance = SoftwareBitmapInstance.CaptureRelatedInstance();
            var bitmap = CreateAvaloniaBitmapFromSoftwareBitmapInstance(instance);
            // A null bitmap ends the command silently, like every other failure in this method.
            if (bitmap is null)
            {
                return;
            }

            using var memoryStream = new MemoryStream();
            // Avalonia's Bitmap.Save writes PNG data, which matches the image/png type sent with
            // the request.
            bitmap.Save(memoryStream);
            // Rewinds to byte 0 after writing; otherwise the engine would read from the end of the
            // stream and get no data.
            memoryStream.Position = 0;

            // The MIME type is fixed because the bitmap was just encoded as PNG.
            var latex = await remote.GenerateLatexFromImageAsync(memoryStream, "image/png");
            if (!string.IsNullOrWhiteSpace(latex))
            {
                FormulaInput.InsertLineMathText(EditableDocument, latex);
            }
        }
        catch
        {
            // Ignore errors from capture or HTTP; no UI feedback by requirement.
        }
    }

    /// <summary>
    /// Same gating as the other OCR commands; reads a bitmap from the clipboard, re-encodes it as
    /// PNG and sends it to the remote engine.
    /// </summary>
    [RelayCommand]
    private async Task OcrFormulaFromClipboardAsync()
    {
        if (!LatexFormulaMode)
        {
            return;
        }

        if (LatexFormulaEngine is not RemoteLatexFormulaEngine remote)
        {
            return;
        }

        try
        {
            // The clipboard is reached through the application instance; when it is missing the
            // command does nothing.
            var clipboard = Avalonia.Application.Current?.Clipboard;
            if (clipboard is null)
            {
                return;
            }

            // Asks only for the bitmap format, so text on the clipboard gives no usable value
            // here.
            var values = await clipboard.TryGetDataAsync(new[] { DataFormats.Bitmap });
            // The property pattern rejects both a null result and an empty array.
            if (values is not { Length: > 0 })
            {
                return;
            }

            // Only the first returned value is used; a value of any other type becomes null and
            // the command stops.
            var bitmap = values[0] as Avalonia.Media.Imaging.Bitmap;
            if (bitmap is null)
            {
                return;
            }

            using var memoryStream = new MemoryStream();
            // Re-encodes the clipboard bitmap as PNG so the format always matches the image/png
            // type sent below.
            bitmap.Save(memoryStream);
            // Rewinding is needed for the same reason as in the screen OCR: the stream position is
            // at the end after Save.
            memoryStream.Position = 0;

            var latex = await remote.GenerateLatexFromImageAsync(memoryStream, "image/png");
            if (!string.IsNullOrWhiteSpace(latex))
            {
                FormulaInput.InsertLineMathText(EditableDocument, latex);
            }
        }
        catch
        {
            // Ignore errors from clipboard or HTTP; no UI feedback by requirement.
        }
    }

    /// <summary>
    /// Copies plain text from the current paragraph's TextModel: the selected range when there is a
    /// non-empty selection, otherwise the whole paragraph. Style markup is not copied; only
    /// PlainText reaches the clipboard.
    /// </summary>
    [RelayCommand]
    private async Task CopyToClipboardAsync()
    {
        // No document means nothing to copy and no message.
        if (EditableDocument is null)
        {
            return;
        }

        var clipboard = Avalonia.Application.Current?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        var paragraphs = EditableDocument.Paragraphs;
        var selectedIndex = EditableDocument.SelectedParagraphIndex;
        var charIndex = EditableDocument.CurrentCharIndex;

        // A selection index outside the paragraph list, including -1, copies nothing.
        if (selectedIndex < 0 || selectedIndex >= paragraphs.Count)
        {
            return;
        }

        var paragraph = paragraphs[selectedIndex];
        var textModel = paragraph.TextModel;
        // A paragraph without a TextModel is treated as empty and produces no clipboard write.
        if (textModel is null)
        {
            // Treat as empty when no span model exists yet.
            return;
        }

        // PlainText serves as the source both for the whole-paragraph copy and for the selection
        // slice.
        var fullText = textModel.PlainText;
        string textToCopy = fullText;
        bool copyingSelection = false;

        // If we have a caret inside non-empty text, copy only the selected range; otherwise copy whole paragraph.
        if (fullText.Length > 0 && charIndex >= 0 && charIndex <= fullText.Length && textModel.TryGetSelection(out var start, out var end) && start < end)
        {
            // The range is end-exclusive: with "Hello", start 1 and end 3 copy "el". This branch
            // is taken only when the caret index lies within 0..text length and the selection is
            // non-empty.
            textToCopy = fullText[start..end];
            copyingSelection = true;
        }

        // An empty paragraph with no selection leaves the clipboard unchanged and shows no
        // message.
        if (string.IsNullOrEmpty(textToCopy))
        {
            return;
        }

        // The floating message below appears only after the clipboard write has completed.
        await clipboard.SetTextAsync(textToCopy);

        if (copyingSelection)
        {
            // Stores the paragraph's text model in the field used after the popup to clear the
            // selection; a whole-paragraph copy sets this field to null instead.
            _clipboardTextClearSelectionAfterPopup = textModel;
            ShowFloatingMessage("Copied selection");
        }
        else
        {
            _clipboardTextClearSelectionAfterPopup = null;
            ShowFloatingMessage("Copied paragraph text to clipboard");
        }
    }

    /// <summary>
    /// Cuts only a real selection within the current paragraph: the selected text is put on the
    /// clipboard, then the text model is edited, the caret is moved and the paragraph's runs and
    /// layout are rebuilt.
    /// </summary>
    [RelayCommand]
    private async Task CutToClipboardAsync()
    {
        if (EditableDocument is null)
        {
            return;
        }

        var clipboard = Avalonia.Application.Current?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        // The caret index read here is replaced later by the value mapped from the selection
        // start.
        var paragraphs = EditableDocument.Paragraphs;
        var selectedIndex = EditableDocument.SelectedParagraphIndex;
        var charIndex = EditableDocument.CurrentCharIndex;

        if (selectedIndex < 0 || selectedIndex >= paragraphs.Count)
        {
            return;
        }

        var paragraph = paragraphs[selectedIndex];
        var textModel = paragraph.TextModel;
        if (textModel is null)
        {
            // Nothing to cut when no span model exists yet.
            return;
        }

        var fullText = textModel.PlainText;
        // An empty paragraph has nothing to cut.
        if (fullText.Length == 0)
        {
            return;
        }

        // Without a selection the command does nothing; it does not fall back to cutting the whole
        // paragraph as copy does with the paragraph text.
        if (!textModel.HasSelection)
        {
            // Nothing to cut without a current selection.
            return;
        }

        // A failed lookup or a collapsed or reversed range ends the command here.
        if (!textModel.TryGetSelection(out var start, out var end) || start >= end)
        {
            return;
        }

        // End-exclusive slice: with "abcdef", start 2 and end 4 give "cd".
        var textToCut = fullText[start..end];
        if (string.IsNullOrEmpty(textToCut))
        {
            return;
        }

        // Cut only the selection: set clipboard and remove the selected range.
        await clipboard.SetTextAsync(textToCut);
        // The text is removed only after the clipboard write has finished, so a clipboard failure
        // leaves the paragraph unchanged.
        textModel.DeleteBackward(1); // remove one Unicode rune to collapse caret at start
        // Maps the selection start through textModel.CiToRa, and the result becomes the caret's
        // character index.
        charIndex = textModel.CiToRa(start);
        // The caret stays in the same paragraph at the mapped position.
        EditableDocument.CaretPosition = new TextCaretPosition(selectedIndex, charIndex);

        // Runs are rebuilt before layout, so the layout works from the edited text.
        EditableDocument.UpdateParagraphRuns(selectedIndex);
        EditableDocument.UpdateParagraphLayout(selectedIndex);
        // Marked dirty only after the edit has actually been applied.
        IsDocumentDirty = true;

        ShowFloatingMessage("Cut selection to clipboard");
    }

    /// <summary>
    /// Pastes either a paragraph fragment encoded in the clipboard text or plain text. A fragment
    /// is cloned from its origin document when found, or from this document, and inserted before
    /// the selected paragraph with adjusted break types; plain text becomes one new paragraph.
    /// Afterwards the caret goes to the last inserted paragraph, runs are rebuilt for every
    /// paragraph and layout is refreshed.
    /// </summary>
    [RelayCommand]
    private async Task PasteFromClipboardAsync()
    {
        if (EditableDocument is null)
        {
            return;
        }

        var clipboard = Avalonia.Application.Current?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        // Only the text format is requested; fragment data also arrives as text and is recognized
        // below.
        var values = await clipboard.TryGetDataAsync(new[] { DataFormats.Text });
        if (values is not { Length: > 0 })
        {
            return;
        }

        // A non-string value or an empty string ends the paste without a message.
        var text = values[0] as string;
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var paragraphs = EditableDocument.Paragraphs;
        var selectedIndex = EditableDocument.SelectedParagraphIndex;
        var charIndex = EditableDocument.CurrentCharIndex;

        List<DocumentParagraph> cloned;
        int lastParagraphIndex;
        int lastCharInLast;

        // A decode that fails yields no value, and the text is then pasted as plain text.
        var clipFragment = ClipboardParagraphFragmentData.TryDecodeFromClipboardText(text);
        if (clipFragment.HasValue)
        {
            IReadOnlyList<DocumentParagraph> sourceParagraphs;
            // Fragments carry the id of the document they came from; when that document cannot be
            // found, the current document's paragraphs serve as the clone source.
            if (EditableDocument.FindOriginDocument(clipFragment.Value.OriginDocumentId) is { } origin)
            {
                sourceParagraphs = origin.Paragraphs;
            }
            else
            {
                sourceParagraphs = paragraphs;
            }

            // The clones are separate paragraph objects, so the source document is not changed by
            // the paste.
            cloned = clipFragment.Value.CloneFragmentForInsert(sourceParagraphs);
            if (cloned.Count == 0)
            {
                // An empty clone list gets one placeholder paragraph, so the indexing below always
                // has at least one paragraph.
                cloned.Add(DocumentParagraph.CreateTextThenEmpty());
            }

            var destinationParagraph =
                (selectedIndex >= 0 && selectedIndex < paragraphs.Count)
                    ? paragraphs[selectedIndex]
                    : null;
            // Uses the destination paragraph's break type; with no destination it becomes 'L' when
            // the first clone's break type is a letter or digit, otherwise a space.
            char separator = destinationParagraph?.BreakType
                             ?? ((cloned.Count > 0 && char.IsLetterOrDigit(cloned[0].BreakType))
                                 ? 'L'
                                 : ' ');

            // In an empty document the clones are appended unchanged, keeping their own break
            // types.
            if (paragraphs.Count == 0)
            {
                for (var i = 0; i < cloned.Count; i++)
                {
                    var p = cloned[i];
                    // A new paragraph is built from the clone's fields instead of adding the clone
                    // object itself.
                    paragraphs.Add(new DocumentParagraph(
                        p.Lines,
                        p.BreakType,
                        p.MaxLineLength,
                        p.Title,
                        p.Runs,
                        p.XmlData,
                        p.EmbeddedMediaGuid,
                        p.TextAlign,
                        p.Number,
                        p.NumberingStyle,
                        p.NumberSequenceStart,
                        p.NumberingScope,
                        p.NumberingGroup,
                        p.LinesLineParity));
                }

                // Caret target is the last appended paragraph.
                lastParagraphIndex = paragraphs.Count - 1;
                var lastParagraph0 = paragraphs[lastParagraphIndex];
                // The end-of-text position comes from the TextModel length, or from the summed
                // line lengths when there is no model, for example lines "ab" and "cde" give 5.
                lastCharInLast = lastParagraph0.TextModel?.PlainTextLength
                         ?? lastParagraph0.Lines.Sum(line => line.Text.Length);
            }
            else if (selectedIndex >= 0 && selectedIndex < paragraphs.Count)
            {
                // Each clone is inserted at selectedIndex + i, so the whole fragment lands in
                // order before the paragraph that was selected.
                for (var i = 0; i < cloned.Count; i++)
                {
                    var stored = cloned[i];
                    DocumentParagraph toInsert;
                    if (i == 0)
                    {
                        // The first pasted paragraph takes the separator only when
                        // LineBreakKind.IsTail accepts it; otherwise it keeps its stored break
                        // type.
                        toInsert = new DocumentParagraph(
                            stored.Lines,
                            LineBreakKind.IsTail(separator) ? separator : stored.BreakType,
                            stored.MaxLineLength,
                            stored.Title,
                            stored.Runs,
                            stored.XmlData,
                            stored.EmbeddedMediaGuid,
                            stored.TextAlign,
                            stored.Number,
                            stored.NumberingStyle,
                            stored.NumberSequenceStart,
                            stored.NumberingScope,
                            stored.NumberingGroup,
                            stored.LinesLineParity);
                    }
                    else
                    {
                        // Later paragraphs inherit the previous clone's break type when it is a
                        // tail kind and otherwise take the separator, so tail breaks carry over
                        // between neighbouring pasted paragraphs.
                        var prev = cloned[i - 1];
                        toInsert = new DocumentParagraph(
                            stored.Lines,
                            LineBreakKind.IsTail(prev.BreakType) ? prev.BreakType : separator,
                            stored.MaxLineLength,
                            stored.Title,
                            stored.Runs,
                            stored.XmlData,
                            stored.EmbeddedMediaGuid,
                            stored.TextAlign,
                            stored.Number,
                            stored.NumberingStyle,
                            stored.NumberSequenceStart,
                            stored.NumberingScope,
                            stored.NumberingGroup,
                            stored.LinesLineParity);
                    }

                    // Inserting at increasing indices keeps clone order; the paragraph that was
                    // selected moves down by cloned.Count.
                    paragraphs.Insert(selectedIndex + i, toInsert);
                }

                // For example, selectedIndex 3 and 2 clones put the caret in paragraph 4.
                lastParagraphIndex = selectedIndex + cloned.Count - 1;
                var lastParagraph = paragraphs[lastParagraphIndex];
                // Caret goes to the end of the last pasted paragraph, using the same length
                // fallback as the empty-document branch.
                lastCharInLast = lastParagraph.TextModel?.PlainTextLength
                                 ?? lastParagraph.Lines.Sum(line => line.Text.Length);
                // Alignment data for later paragraphs is shifted by the number of inserted
                // paragraphs so it stays with the paragraphs it belongs to.
                FormulaInput.ShiftParagraphAlignmentsForInsertAt(EditableDocument, selectedIndex, cloned.Count);
            }
            else
            {
                // A non-empty document with no valid selection rejects the paste and changes
                // nothing.
                ShowFloatingMessage("No current paragraph to paste into.");
                return;
            }
        }
        else
        {
            // CRLF is converted first and bare CR afterwards, so "a\r\nb" becomes "a\nb" and not
            // "a\n\nb".
            var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
            // A trailing newline produces an empty last segment: "a\n" splits into "a" and "".
            var segments = normalized.Split('\n');

            DocumentParagraph body;
            switch (segments.Length)
            {
                case 0:
                    return;
                case 1:
                    // One segment means text without any line break.
                    body = DocumentParagraph.CreateTextThenEmpty(segments[0]);
                    break;
                case 2:
                    // For example, "x\ny" arrives here as the two segments "x" and "y".
                    body = DocumentParagraph.CreateTextThenEmpty(segments[0], segments[1]);
                    break;
                default:
                    // Three or more segments are handed over as a whole array.
                    body = DocumentParagraph.CreateTextThenEmpty(segments);
                    break;
            }

            if (paragraphs.Count == 0)
            {
                // In an empty document the new paragraph becomes the only one.
                paragraphs.Add(body);
                lastParagraphIndex = paragraphs.Count - 1;
            }
            else if (selectedIndex >= 0 && selectedIndex < paragraphs.Count)
            {
                // The new paragraph goes before the selected one, which moves down by one.
                paragraphs.Insert(selectedIndex, body);
                lastParagraphIndex = selectedIndex;
            }
            else
            {
                // Same rejection as in the fragment path when the selection index is invalid.
                ShowFloatingMessage("No current paragraph to paste into.");
                return;
            }

            var targetParagraph = paragraphs[lastParagraphIndex];
            // Builds a fresh text model from the new paragraph's lines; it is used to compute the
            // caret position.
            var base2 = FormulaInput.BuildTextModelFromLines(targetParagraph.Lines);
            if (base2 is not null && segments.Length > 0)
            {
                var insertedLength0 = segments[0].Length;
                // The old caret index is clamped into 0..length, so a caret beyond the new text
                // does not go past its end.
                var clampedPos0 = Math.Clamp(charIndex, 0, base2.PlainTextLength);
                // Calls ReplaceRange at the clamped position with the length of the first segment.
                base2.ReplaceRange(clampedPos0, insertedLength0);
            }

            // The model's length is preferred; without a model the summed line lengths are used.
            var finalTextLength = base2?.PlainTextLength
                                   ?? targetParagraph.Lines.Sum(line => line.Text.Length);

            // With a newline, the caret goes before the last segment, floored at 0 and capped at
            // the total length: if the length is 4 and the last segment is "cd", the caret goes to
            // 2. Without a newline it goes to the end.
            lastCharInLast = Math.Min(
                Math.Max(finalTextLength - (normalized.LastIndexOf('\n') >= 0
                    ? segments[^1].Length
                    : 0), 0),
                finalTextLength);
        }

        // The selection index and the caret are both moved to the last pasted paragraph, so they
        // stay consistent.
        EditableDocument.SelectedParagraphIndex = lastParagraphIndex;
        EditableDocument.CaretPosition = new TextCaretPosition(lastParagraphIndex, lastCharInLast);

        // Update runs and layout for all affected paragraphs.
        for (var i = 0; i < paragraphs.Count; i++)
        {
            // Every paragraph's runs are rebuilt, since the insert shifted the index of every
            // paragraph after the paste point.
            EditableDocument.UpdateParagraphRuns(i);
        }

        // Uses the pre-paste selectedIndex, which in the insert branches is now the index of the
        // first pasted paragraph.
        EditableDocument.UpdateParagraphLayout(selectedIndex);

        IsDocumentDirty = true;
    }

    /// <summary>
    /// The "b" tag is passed to the toggle helper; its bool result is ignored.
    /// </summary>
    [RelayCommand]
    private void ToggleBold()
    {
        _ = TryToggleBoldStyleForParagraph("b");
    }

    /// <summary>
    /// Toggles bold for the edited paragraph. Returns false if there is no selection, no paragraph model, or nothing changed.
    /// </summary>
    private bool TryToggleBoldStyleForParagraph(string styleTag)
    {
        // Computes an inclusive character range from the current selection and asks the markup
        // query whether styleTag is already active there. It then either removes the tag from that
        // range or wraps the range in it, and pushes the new XmlData through
        // UpdateParagraphXmlData. It returns false, with no change, whenever a guard fails or the
        // XML comes out unchanged.
        if (EditableDocument is null)
        {
            return false;
        }

        var selectedIndex = EditableDocument.SelectedParagraphIndex;
        var paragraphs = EditableDocument.Paragraphs;

        if (selectedIndex < 0 || selectedIndex >= paragraphs.Count)
        {
            return false;
        }

        // HasParagraphSelection must be true before any range is computed.
        if (!HasParagraphSelection)
        {
            return false;
        }

        var paragraph = paragraphs[selectedIndex];
        var textModel = paragraph.TextModel;
        if (textModel is null)
        {
            return false;
        }

        // A paragraph model that reports no selection ends the toggle.
        if (!textModel.TryGetSelection(out var caretStart, out var caretEnd))
        {
            return false;
        }

        int searchEnd;
        // A collapsed caret styles a single character: pending start + 1 when a pending start
        // exists, otherwise caretStart + 1; for example, caret 4 with nothing pending gives the
        // range 4..5.
        if (caretStart == caretEnd)
        {
            // Caret at the insertion point (e.g. end of text after Ctrl+A copies a selection but
            // selection is collapsed): style subsequent typing if pending is on, else next char.
            // Bold may already be active in merged ancestor spans with no direct run yet,
            // so include pending-start as valid search context.
            var pending = EditableDocument.PendingLocalParagraphStyleStartChar;
            searchEnd = pending.HasValue ? pending.Value + 1 : caretStart + 1;
        }
        else
        {
            var query0 = paragraph.TextModel?.PlainTextLength
                         ?? paragraph.Lines.Sum(line => line.Text.Length);
            // Turns the exclusive end into an inclusive one: selection 2..6 in a 10-character
            // paragraph gives 2..5.
            searchEnd = Math.Min(caretEnd, query0) - 1;
        }

        var query = paragraph.TextModel?.PlainTextLength
                    ?? paragraph.Lines.Sum(line => line.Text.Length);
        // Rejects ranges outside the text; a collapsed caret at the end of a 5-character paragraph
        // gives searchEnd 6, which fails this check.
        if (caretStart < 0 || searchEnd < 0 || caretStart > searchEnd || searchEnd >= query)
        {
            return false;
        }

        // The pending style start is taken into account unless the save flag is set, in which case
        // it counts only when the last collapsed-caret tag equals this tag.
        var includeLocalStylePending =
            !_saveIncludeLocalStylePendingAfterLastBoldOrUnderlineToggle
            || string.Equals(_lastCollapsedCaretCaretStyleTag, styleTag, StringComparison.Ordinal);

        // Returns the tags active over caretStart..searchEnd; a null result is read as "not
        // active", and the next step then adds the tag.
        var before = ElraNex.Core.DocumentMarkupQueries.ParagraphActiveStyleTagsAcrossCharRange(
            paragraph.XmlData,
            caretStart,
            searchEnd,
            includeLocalStylePending ? EditableDocument.PendingLocalParagraphStyleStartChar : null);
        // Decides the toggle direction: an active tag is removed, a missing one is added.
        var isSelectionActive = before.HasValue && before.Value.Contains(styleTag);

        // Both editors take the inclusive range and return new XML text; the original XmlData is
        // not changed in place.
        var modifiedXml = isSelectionActive
            ? ElraNex.Core.DocumentMarkupEditing.RemoveAllOpenStyleTagForCharRangeInclusive(
                paragraph.XmlData,
                styleTag,
                caretStart,
                searchEnd)
            : ElraNex.Core.DocumentMarkupEditing.EnsureStyleTagAroundSelectionInclusive(
                paragraph.XmlData,
                styleTag,
                caretStart,
                searchEnd);

        // Ordinal string comparison; unchanged XML returns false and leaves the dirty flag alone.
        if (modifiedXml == paragraph.XmlData)
        {
            return false;
        }

        // The paragraph is updated with the same inclusive range, both adjustment flags off, and
        // the horizontal caret bound.
        EditableDocument.UpdateParagraphXmlData(
            selectedIndex,
            modifiedXml,
            caretStart,
            searchEnd,
            adjustSelectionToClampedExistingSpanThenClampCaretWhenSelectionEmpty: false,
            adjustCaretOblicly: false,
            caretInclusiveRaUpperBound: HorizontalCaretInclusiveRaUpperBound);
        IsDocumentDirty = true;
        return true;
    }

    /// <summary>
    /// Turns popup input protection on and schedules it to switch off after PopupInputProtectionMs.
    /// Each call cancels the previous timer, so calls at 0 ms and 100 ms with a 300 ms window keep
    /// protection on until about 400 ms.
    /// </summary>
    private void AddPopupInputProtection()
    {
        // Set protection flag and schedule reset when popup-triggered input protection expires.
        _isPopupInputProtected = true;
        
        // Cancel any existing protection expiration task
        _popupInputProtectionExpirationCts?.Cancel();
        // A fresh token source per call, so cancelling it affects only the delay scheduled here.
        _popupInputProtectionExpirationCts = new CancellationTokenSource();
        // The token is captured locally, so the continuation checks its own call's token even
        // after the field has been replaced.
        var cancellationToken = _popupInputProtectionExpirationCts.Token;
        
        // Schedule reset after PopupInputProtectionMs
        _popupInputProtectionExpirationTask = Task.Delay(PopupInputProtectionMs, cancellationToken)
            .ContinueWith(t =>
            {
                // ContinueWith receives the same token and therefore does not run once it is
                // cancelled; this check is a further guard before clearing the flag.
                if (!cancellationToken.IsCancellationRequested)
                {
                    _isPopupInputProtected = false;
                }
                // Only the continuation of the latest call runs, so it never clears a newer call's
                // task reference.
                _popupInputProtectionExpirationTask = null;
                return Task.CompletedTask;
            }, cancellationToken);
    }

    /// <summary>
    /// The "i" tag goes to the italic helper; its result is ignored.
    /// </summary>
    [RelayCommand]
    private void ToggleItalic()
    {
        _ = TryToggleItalicStyleForParagraph("i");
    }

    /// <summary>
    /// Toggles italic for the edited paragraph. Returns false if there is no selection, no paragraph model, or nothing changed.
    /// </summary>
    private bool TryToggleItalicStyleForParagraph(string styleTag)
    {
        // Follows the same range, query and edit steps as the bold toggle, with the text length
        // read directly from textModel.
        if (EditableDocument is null)
        {
            return false;
        }

        var selectedIndex = EditableDocument.SelectedParagraphIndex;
        var paragraphs = EditableDocument.Paragraphs;

        if (selectedIndex < 0 || selectedIndex >= paragraphs.Count)
        {
            return false;
        }
        // As with bold, nothing is styled unless HasParagraphSelection holds.
        if (!HasParagraphSelection)
        {
            return false;
        }

        var paragraph = paragraphs[selectedIndex];
        var textModel = paragraph.TextModel;
        if (textModel is null)
        {
            return false;
        }

        if (!textModel.TryGetSelection(out var caretStart, out var caretEnd))
        {
            return false;
        }

        int searchEnd;
        if (caretStart == caretEnd)
        {
            // Caret at the insertion point (e.g. end of text after Ctrl+A copies a selection but
            // selection is collapsed): style subsequent typing if pending is on, else next char.
            // Italic may already be active in merged ancestor spans with no direct run yet,
            // so include pending-start as valid search context.
            var pending = EditableDocument.PendingLocalParagraphStyleStartChar;
            // Uses the same collapsed-caret rule as bold: one character at pending start or at
            // caretStart.
            searchEnd = pending.HasValue ? pending.Value + 1 : caretStart + 1;
        }
        else
        {
            var queryLen = textModel.PlainTextLength;
            // Inclusive end again: selection 0..3 becomes 0..2.
            searchEnd = Math.Min(caretEnd, queryLen) - 1;
        }

        var queryLen2 = textModel.PlainTextLength;
        // A collapsed caret at the very end of the text is rejected here, as in the bold toggle.
        if (caretStart < 0 || searchEnd < 0 || caretStart > searchEnd || searchEnd >= queryLen2)
        {
            return false;
        }

        // The same pending-style gate is applied as in the bold toggle, compared against "i" here.
        var includeLocalStylePending =
            !_saveIncludeLocalStylePendingAfterLastBoldOrUnderlineToggle
            || string.Equals(_lastCollapsedCaretCaretStyleTag, styleTag, StringComparison.Ordinal);

        var before = ElraNex.Core.DocumentMarkupQueries.ParagraphActiveStyleTagsAcrossCharRange(
            paragraph.XmlData,
            caretStart,
            searchEnd,
            includeLocalStylePending ? EditableDocument.PendingLocalParagraphStyleStartChar : null);
        // A null tag set counts as not active, so the tag is then added.
        var isSelectionActive = before.HasValue && before.Value.Contains(styleTag);

        var modifiedXml = isSelectionActive
            ? ElraNex.Core.DocumentMarkupEditing.RemoveAllOpenStyleTagForCharRangeInclusive(
                paragraph.XmlData,
                styleTag,
                caretStart,
                searchEnd)
            : ElraNex.Core.DocumentMarkupEditing.EnsureStyleTagAroundSelectionInclusive(
                paragraph.XmlData,
                styleTag,
                caretStart,
                searchEnd);

        // Identical XML means nothing changed, so the document is not marked dirty.
        if (modifiedXml == paragraph.XmlData)
        {
            return false;
        }

        // Pushes the rewritten XML with the same options the bold toggle uses.
        EditableDocument.UpdateParagraphXmlData(
            selectedIndex,
            modifiedXml,
            caretStart,
            searchEnd,
            adjustSelectionToClampedExistingSpanThenClampCaretWhenSelectionEmpty: false,
            adjustCaretOblicly: false,
            caretInclusiveRaUpperBound: HorizontalCaretInclusiveRaUpperBound);
        IsDocumentDirty = true;
        return true;
    }

    /// <summary>
    /// The "u" tag goes to the underline helper; its result is ignored.
    /// </summary>
    [RelayCommand]
    private void ToggleUnderline()
    {
        _ = TryToggleUnderlineStyleForParagraph("u");
    }

    /// <summary>
    /// Toggles underline for the edited paragraph. Returns false if there is no selection, no paragraph model, or nothing changed.
    /// </summary>
    private bool TryToggleUnderlineStyleForParagraph(string styleTag)
    {
        // Same structure as the bold toggle, including the fallback that sums line lengths.
        if (EditableDocument is null)
        {
            return false;
        }

        var selectedIndex = EditableDocument.SelectedParagraphIndex;
        var paragraphs = EditableDocument.Paragraphs;

        if (selectedIndex < 0 || selectedIndex >= paragraphs.Count)
        {
            return false;
        }

        // Styling requires HasParagraphSelection, as for bold and italic.
        if (!HasParagraphSelection)
        {
            return false;
        }

        var paragraph = paragraphs[selectedIndex];
        var textModel = paragraph.TextModel;
        if (textModel is null)
        {
            return false;
        }

        if (!textModel.TryGetSelection(out var caretStart, out var caretEnd))
        {
            return false;
        }

        int searchEnd;
        if (caretStart == caretEnd)
        {
            // Caret at the insertion point (e.g. end of text after Ctrl+A copies a selection but
            // selection is collapsed): style subsequent typing if pending is on, else next char.
            // Underline may already be active in merged ancestor spans with no direct run yet,
            // so include pending-start as valid search context.
            var pending = EditableDocument.PendingLocalParagraphStyleStartChar;
            // A collapsed caret covers one character at pending start or at caretStart.
            searchEnd = pending.HasValue ? pending.Value + 1 : caretStart + 1;
        }
        else
        {
            var query = paragraph.TextModel?.PlainTextLength
                        ?? paragraph.Lines.Sum(line => line.Text.Length);
            // For example, a selection of 1..8 in a 5-character paragraph becomes 1..4 after the
            // min and the -1.
            searchEnd = Math.Min(caretEnd, query) - 1;
        }

        var query2 = paragraph.TextModel?.PlainTextLength
                     ?? paragraph.Lines.Sum(line => line.Text.Length);
        // Validates the inclusive range against the full text length.
        if (caretStart < 0 || searchEnd < 0 || caretStart > searchEnd || searchEnd >= query2)
        {
            return false;
        }

        // Pending start is honoured under the same condition as in the other two toggles.
        var includeLocalStylePending =
            !_saveIncludeLocalStylePendingAfterLastBoldOrUnderlineToggle
            || string.Equals(_lastCollapsedCaretCaretStyleTag, styleTag, StringComparison.Ordinal);

        var before = ElraNex.Core.DocumentMarkupQueries.ParagraphActiveStyleTagsAcrossCharRange(
            paragraph.XmlData,
            caretStart,
            searchEnd,
            includeLocalStylePending ? EditableDocument.PendingLocalParagraphStyleStartChar : null);
        // An active underline over the range is removed; otherwise it is added.
        var isSelectionActive = before.HasValue && before.Value.Contains(styleTag);

        var modifiedXml = isSelectionActive
            ? ElraNex.Core.DocumentMarkupEditing.RemoveAllOpenStyleTagForCharRangeInclusive(
                paragraph.XmlData,
                styleTag,
                caretStart,
                searchEnd)
            : ElraNex.Core.DocumentMarkupEditing.EnsureStyleTagAroundSelectionInclusive(
                paragraph.XmlData,
                styleTag,
                caretStart,
                searchEnd);

        // Unchanged markup returns false without touching the document.
        if (modifiedXml == paragraph.XmlData)
        {
            return false;
        }

        // Same update call as the other style toggles.
        EditableDocument.UpdateParagraphXmlData(
            selectedIndex,
            modifiedXml,
            caretStart,
            searchEnd,
            adjustSelectionToClampedExistingSpanThenClampCaretWhenSelectionEmpty: false,
            adjustCaretOblicly: false,
            caretInclusiveRaUpperBound: HorizontalCaretInclusiveRaUpperBound);
        IsDocumentDirty = true;
        return true;
    }

    [RelayCommand]
    private void SetNormalTextSize()
    {
        // Passes size value 2 to the size helper and ignores the result.
        _ = TrySetTextSizeForParagraph(2);
    }

    /// <summary>
    /// Sets text size for the edited paragraph. Returns false if there is no selection, no paragraph model, or nothing changed.
    /// </summary>
    private bool TrySetTextSizeForParagraph(int newSize)
    {
        // Looks up the text-size state over the inclusive selection range and writes newSize only
        // when that state is a plain number different from newSize. Unlike the style toggles, a
        // collapsed caret here ignores the pending style start when computing the range.
        if (EditableDocument is null)
        {
            return false;
        }

        var selectedIndex = EditableDocument.SelectedParagraphIndex;
        var paragraphs = EditableDocument.Paragraphs;

        if (selectedIndex < 0 || selectedIndex >= paragraphs.Count)
        {
            return false;
        }
        // Requires HasParagraphSelection, like the style toggles.
        if (!HasParagraphSelection)
        {
            return false;
        }

        DocumentParagraph paragraph = paragraphs[selectedIndex];

        // Binds the paragraph's model; a paragraph without one cannot be resized.
        if (paragraph.TextModel is not { } textModel)
            return false;

        if (!textModel.TryGetSelection(out var caretStart, out var caretEnd))
        {
            return false;
        }

        int searchEnd;
        // caret == selection.End when the selection anchor sits at one end.
        if (caretStart == caretEnd)
        {
            // A collapsed caret always covers caretStart..caretStart+1, whether or not a pending
            // start exists.
            searchEnd = caretStart + 1;
        }
        else
        {
            var query = textModel.PlainTextLength;
            // Inclusive end: selection 3..7 becomes 3..6.
            searchEnd = Math.Min(caretEnd, query) - 1;
        }

        // A caret at the end of the text gives searchEnd = length + 1 and is rejected.
        if (caretStart < 0 || searchEnd < 0 || caretStart > searchEnd || searchEnd >= textModel.PlainTextLength)
        {
            return false;
        }

        // The pending start is always passed to this query; the text model is passed only when
        // XmlData is non-empty.
        var before = ElraNex.Core.DocumentMarkupQueries.TextSizeStateAcrossCharRange(
            paragraph.XmlData,
            caretStart,
            searchEnd,
            EditableDocument.PendingLocalParagraphStyleStartChar,
            paragraph.XmlData.Length > 0 ? textModel : null);

        // Null state means the size could not be determined, so nothing is changed.
        if (before is null)
        {
            return false;
        }
        // A range in the arbitrary half-point size state is left as it is and not overwritten.
        if (string.Equals(before, TextSizeState.ArbitraryFontSizeHalfPoints, StringComparison.Ordinal))
        {
            return false;
        }
        // For example, a state of "2" with newSize 2 is a no-op; a state that does not parse goes
        // on to the edit.
        if (int.TryParse(before, out var current) && current == newSize)
        {
            return false;
        }

        // Writes newSize over the inclusive range and returns new XML.
        var modifiedXml = ElraNex.Core.DocumentMarkupEditing.SetTextSizeForCharRangeInclusive(
            paragraph.XmlData,
            newSize,
            caretStart,
            searchEnd);

        // If the XML is unchanged, the document is not marked dirty.
        if (modifiedXml == paragraph.XmlData)
        {
            return false;
        }

        // Same update options as the style toggles.
        EditableDocument.UpdateParagraphXmlData(
            selectedIndex,
            modifiedXml,
            caretStart,
            searchEnd,
            adjustSelectionToClampedExistingSpanThenClampCaretWhenSelectionEmpty: false,
            adjustCaretOblicly: false,
            caretInclusiveRaUpperBound: HorizontalCaretInclusiveRaUpperBound);
        IsDocumentDirty = true;
        return true;
    }

    [RelayCommand]
    private void SetTitleTextSize()
    {
        // Passes size value 6 to the size helper and ignores the result.
        _ = TrySetTextSizeForParagraph(6);
    }

    /// <summary>
    /// Replaces the selected paragraph with a copy whose TextAlign is "left", then rebuilds its
    /// runs and layout. The comparison ignores case, so an existing "Left" counts as already set
    /// and nothing changes.
    /// </summary>
    [RelayCommand]
    private void AlignTextLeft()
    {
        if (EditableDocument is null)
        {
            return;
        }

        var selectedIndex = EditableDocument.SelectedParagraphIndex;
        var paragraphs = EditableDocument.Paragraphs;

        // An invalid selection index, including -1, does nothing.
        if (selectedIndex < 0 || selectedIndex >= paragraphs.Count)
        {
            return;
        }

        var paragraph = paragraphs[selectedIndex];

        if (!string.Equals(paragraph.TextAlign, "left", StringComparison.OrdinalIgnoreCase))
        {
            // DocumentParagraph is changed through a with-expression, so the list slot gets a new
            // paragraph instead of being edited in place.
            paragraphs[selectedIndex] = paragraph with { TextAlign = "left" };
            // Runs are rebuilt before layout, as in the other editing commands.
            EditableDocument.UpdateParagraphRuns(selectedIndex);
            EditableDocument.UpdateParagraphLayout(selectedIndex);
            // Set only when the alignment actually changed.
            IsDocumentDirty = true;
        }
    }

    /// <summary>
    /// Same steps as AlignTextLeft with "center"; an existing "Center" in any letter case is left
    /// unchanged.
    /// </summary>
    [RelayCommand]
    private void AlignTextCenter()
    {
        if (EditableDocument is null)
        {
            return;
        }

        var selectedIndex = EditableDocument.SelectedParagraphIndex;
        var paragraphs = EditableDocument.Paragraphs;

        if (selectedIndex < 0 || selectedIndex >= paragraphs.Count)
        {
            return;
        }

        var paragraph = paragraphs[selectedIndex];

        if (!string.Equals(paragraph.TextAlign, "center", StringComparison.OrdinalIgnoreCase))
        {
            // Replaces the paragraph with a copy through a with-expression, then refreshes runs
            // and layout.
            paragraphs[selectedIndex] = paragraph with { TextAlign = "center" };
            EditableDocument.UpdateParagraphRuns(selectedIndex);
            EditableDocument.UpdateParagraphLayout(selectedIndex);
            IsDocumentDirty = true;
        }
    }

    [RelayCommand]
    private void InsertFraction()
    {
        // Each snippet command passes a fixed LaTeX string to FormulaInput.InsertLatexSnippet,
        // which also receives EditableDocument.
        FormulaInput.InsertLatexSnippet(EditableDocument, @"\frac{a}{b}");
    }

    [RelayCommand]
    private void InsertRoot()
    {
        FormulaInput.InsertLatexSnippet(EditableDocument, @"\sqrt{x}");
    }

    [RelayCommand]
    private void InsertRootIndex()
    {
        // Inserts the \sqrtp command with two argument groups, the first for the index and the
        // second for the radicand placeholder.
        FormulaInput.InsertLatexSnippet(EditableDocument, @"\sqrtp{n}{x}");
    }

    [RelayCommand]
    private void InsertCancel()
    {
        FormulaInput.InsertLatexSnippet(EditableDocument, @"\cancel{x}");
    }

    [RelayCommand]
    private void InsertOrbital(string? symbolName)
    {
        // The name is lower-cased first, so "FG" selects the "fg" snippet; a null name becomes an
        // empty string and matches nothing.
        var normalized = (symbolName ?? string.Empty).ToLowerInvariant();
        string? snippet = normalized switch
        {
            "s" => @"$s^{n\ell m_s}$",
            "d" => @"$d^{n\ell m_s}$",
            "fg" => @"$f^{n\mathrm{g}m_s}$",
            "hk" => @"$h^{n\mathrm{k}m_s}$",
            "ik" => @"$i^{n\mathrm{k}m_s}$",
            "il" => @"$i^{n\ell m_s}$",
            "jl" => @"$j^{n\ell m_s}$",
            "jm" => @"$j^{n\mathrm{m}m_s}$",
            "kj" => @"$k^{n\mathrm{j}m_s}$",
            "kn" => @"$k^{n\mathrm{n}m_s}$",
            _ => null
        };

        // Unknown names insert nothing. Unlike the other snippets, these ones carry their own $
        // delimiters.
        if (snippet is not null)
        {
            FormulaInput.InsertLatexSnippet(EditableDocument, snippet);
        }
    }

    [RelayCommand]
    private void InsertChemistrySymbol(string? symbol)
    {
        // Lower-cased like the orbital names; a null symbol becomes an empty string and matches no
        // entry.
        var normalized = (symbol ?? string.Empty).ToLowerInvariant();
        string? snippet = normalized switch
        {
            "ligand_bond" => @"$\underset{}{\overset{ }{\diagup }}$",
            "up_right" => @"$\diagup $",
            "down_left" => @"$\diagdown $",
            "single_bond" => @"$\operatorname{\underset{ }{\overset{ }{-}}}$",
            "double_bond" => @"$\operatorname{\underset{ }{\overset{ }{=}}}$",
            "triple_bond" => @"$\operatorname{\underset{ }{\overset{ }{\equiv }}}$",
            "concentrical_links_with_key" => @"$⊃─$",
            "concentrical_links" => @"$⊃$",
            _ => null
        };

        // An unknown symbol name inserts nothing.
        if (snippet is not null)
        {
            FormulaInput.InsertLatexSnippet(EditableDocument, snippet);
        }
    }

    // === Insert shortcut / popup commands ====================================

    [RelayCommand]
    private void InsertPower()
    {
        FormulaInput.InsertLatexSnippet(EditableDocument, @"a^{b}");
    }

    [RelayCommand]
    private void InsertSubscript()
    {
        FormulaInput.InsertLatexSnippet(EditableDocument, @"a_{b}");
    }

    [RelayCommand]
    private void InsertParens()
    {
        FormulaInput.InsertLatexSnippet(EditableDocument, @"\left(x\right)");
    }

    [RelayCommand]
    private void InsertBrackets()
    {
        FormulaInput.InsertLatexSnippet(EditableDocument, @"\left[x\right]");
    }

    [RelayCommand]
    private void InsertBraces()
    {
        FormulaInput.InsertLatexSnippet(EditableDocument, @"\left\{x\right\}");
    }

    [RelayCommand]
    private void InsertSystem(string? action)
    {
        // Matching is case-sensitive here: "Two" or null match no case, and nothing is inserted.
        var snippet = action switch
        {
            "two"   => @"\left\{\begin{array}{l}a.\\b.\end{array}\right.",
            "three" => @"\left\{\begin{array}{l}a.\\b.\\c.\end{array}\right.",
            _ => null
        };
        if (snippet is not null)
            FormulaInput.InsertLatexSnippet(EditableDocument, snippet);
    }

    [RelayCommand]
    private void InsertMultiply()
    {
        // The spaces around \cdot are part of the inserted text.
        FormulaInput.InsertLatexSnippet(EditableDocument, @" \cdot ");
    }

    [RelayCommand]
    private void InsertSymbol(string? symbol)
    {
        // Null, empty or whitespace-only parameters are ignored; any other value is inserted
        // exactly as given.
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return;
        }

        FormulaInput.InsertLatexSnippet(EditableDocument, symbol);
    }

    [RelayCommand]
    private void InsertFunction(string? fn)
    {
        // Same guard as InsertSymbol; the function text goes in unchanged.
        if (string.IsNullOrWhiteSpace(fn))
        {
            return;
        }

        FormulaInput.InsertLatexSnippet(EditableDocument, fn);
    }

    [RelayCommand]
    private void InsertLogBase()
    {
        FormulaInput.InsertLatexSnippet(EditableDocument, @"\log_{b}");
    }

    [RelayCommand]
    private void InsertFSubscript(string? sub)
    {
        // The parameter is concatenated into the braces, so "max" inserts f_{max}.
        if (string.IsNullOrWhiteSpace(sub)) return;
        FormulaInput.InsertLatexSnippet(EditableDocument, @"f_{" + sub + "}");
    }

    [RelayCommand]
    private void InsertExp()
    {
        FormulaInput.InsertLatexSnippet(EditableDocument, @"e^{x}");
    }

    [RelayCommand]
    private void InsertAbs()
    {
        FormulaInput.InsertLatexSnippet(EditableDocument, @"\left|x\right|");
    }

    [RelayCommand]
    private void InsertSum()
    {
        // The trailing space after the limits belongs to the snippet, as in InsertProduct and
        // InsertLimit.
        FormulaInput.InsertLatexSnippet(EditableDocument, @"\sum_{i=1}^{n} ");
    }

    [RelayCommand]
    private void InsertProduct()
    {
        FormulaInput.InsertLatexSnippet(EditableDocument, @"\prod_{i=1}^{n} ");
    }

    [RelayCommand]
    private void InsertIntegral()
    {
        FormulaInput.InsertLatexSnippet(EditableDocument, @"\int_{a}^{b} f(x)\,dx");
    }

    [RelayCommand]
    private void InsertLimit()
    {
        FormulaInput.InsertLatexSnippet(EditableDocument, @"\lim_{x\to 0} ");
    }

    [RelayCommand]
    private void InsertDerivative()
    {
        FormulaInput.InsertLatexSnippet(EditableDocument, @"\frac{d}{dx}");
    }

    [RelayCommand]
    private void InsertMatrix(string? dims)
    {
        // Any other dims value, including null, falls back to the 2x2 matrix.
        var snippet = dims switch
        {
            "2x2" => @"\begin{bmatrix} a & b \\ c & d \end{bmatrix}",
            "2x3" => @"\begin{bmatrix} a & b & c \\ d & e & f \end{bmatrix}",
            "3x2" => @"\begin{bmatrix} a & b \\ c & d \\ e & f \end{bmatrix}",
            _ => @"\begin{bmatrix} a & b \\ c & d \end{bmatrix}"
        };
        FormulaInput.InsertLatexSnippet(EditableDocument, snippet);
    }

    // === Table commands ==========================================================

    [RelayCommand]
    private void NewLine()
    {
        // Acts only when the current paragraph's break type is a tail kind according to
        // LineBreakKind.IsTail; then it inserts an empty paragraph with a space break right after
        // it and moves the caret there. In every other case the command does nothing.
        if (EditableDocument is null)
        {
            return;
        }

        var paragraphs = EditableDocument.Paragraphs;
        var selectedIndex = EditableDocument.SelectedParagraphIndex;
        var charIndex = EditableDocument.CurrentCharIndex;

        // Without a valid selected paragraph the command does nothing.
        if (selectedIndex >= 0 && selectedIndex < paragraphs.Count)
        {
            var currentParagraph = paragraphs[selectedIndex];
            if (LineBreakKind.IsTail(currentParagraph.BreakType))
            {
                // New-line command always places an empty next row (standard document behavior).
                var emptyParagraph = new DocumentParagraph(new[] { new Line("") }, ' ');

                // The new paragraph goes at selectedIndex + 1, directly after the current one.
                paragraphs.Insert(selectedIndex + 1, emptyParagraph);

                // Update layout for all affected paragraphs
                EditableDocument.UpdateParagraphRuns(selectedIndex);
                // Runs are rebuilt for both the current and the new paragraph before layout is
                // updated from the current index.
                EditableDocument.UpdateParagraphRuns(selectedIndex + 1);
                EditableDocument.UpdateParagraphLayout(selectedIndex);

                // Move caret to the new (empty) paragraph
                EditableDocument.SelectedParagraphIndex = selectedIndex + 1;
                // The caret lands at character 0 of the new, empty paragraph.
                EditableDocument.CaretPosition = new TextCaretPosition(selectedIndex + 1, 0);

                // Marked dirty only when a paragraph was actually inserted.
                IsDocumentDirty = true;
            }
        }
    }

    [RelayCommand]
    private void NewColumn()
    {
        // Switches the selected paragraph's break type: a tail kind becomes a space, and any other
        // value, including a space, becomes 'L'. Calling it twice on a tail break whose value is
        // 'L' therefore restores the original value.
        if (EditableDocument is null)
        {
            return;
        }

        var paragraphs = EditableDocument.Paragraphs;
        var selectedIndex = EditableDocument.SelectedParagraphIndex;

        if (selectedIndex >= 0 && selectedIndex < paragraphs.Count)
        {
            var currentParagraph = paragraphs[selectedIndex];
            // Change break type from space to newline (or newline to space)
            char newBreakType = LineBreakKind.IsTail(currentParagraph.BreakType) ? ' ' : 'L';
            // The paragraph is replaced with a copy through a with-expression, with only BreakType
            // changed.
            paragraphs[selectedIndex] = currentParagraph with { BreakType = newBreakType };

            // Update layout
            EditableDocument.UpdateParagraphLayout(selectedIndex);

            // Only layout is refreshed here; runs are not rebuilt, unlike the other paragraph
            // edits.
            IsDocumentDirty = true;
        }
    }
}
