/*
 * Handles the main window's commands and property-change hooks. The generated partial On...Changed
 * methods send property edits on to the editor, the settings store or a toolbar refresh. The
 * [RelayCommand] methods back the buttons for edit modes, documents, dialogs, zoom, OCR, clipboard
 * and formatting. Most async commands run their body inside WithCanvasLockAsync with a
 * CanvasLockReason, so pickers, dialogs and the state changes that follow all happen inside that
 * wrapper. Commands that change a sheet follow one order: change the document or editor, sync
 * view-model state, refresh overlay and toolbar, then report through SetStatus; the file, screen
 * and clipboard OCR paths all end in ApplyOcrPngOnUiThreadAsync with image bytes.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Skia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Formula;
using ElraNex.App.Model;
using ElraNex.App.Ocr;
using ElraNex.App.Services;
using ElraNex.App.Services.ScreenCapture;
using ElraNex.Core.ScreenCapture;
using ElraNex.App.Ui.SkiaCanvas;
using ElraNex.Core.Settings;
using SkiaSharp;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Gaining or losing graph UI focus changes which toolbar applies, so the toolbar mode is
    /// recomputed.
    /// </summary>
    partial void OnIsGraphUiFocusedChanged(bool value) => UpdateToolbarMode();

    /// <summary>
    /// Each change of the selected draw point index, including a change to null, re-syncs the point
    /// label controls.
    /// </summary>
    partial void OnDrawSelectedPointIndexChanged(int? value) => SyncSelectedPointLabelUi();

    partial void OnIsTextLineActiveChanged(bool value) => UpdateToolbarMode();

    partial void OnSelectedTextFontSizeChanged(double value)
    {
        // A font size change reaches the editor only while text is being edited; at any other time
        // this handler ignores it.
        if (!_editor.IsEditingText) return;
        _editor.SetTextFontSizePx(value);
    }

    partial void OnSelectedTextFontFamilyChanged(string value)
    {
        // Blank family names are dropped, as are changes made while no text is being edited, so
        // the editor never receives an empty font family.
        if (!_editor.IsEditingText || string.IsNullOrWhiteSpace(value)) return;
        _editor.SetTextFontFamily(value);
    }

    partial void OnZoomLevelChanged(double value)
    {
        // Every zoom change is persisted as the remembered sheet zoom, whether it comes from the
        // zoom commands below or from elsewhere.
        AppSettingsStore.RememberSheetZoom(value);
    }

    partial void OnSidePlotPanelWidthChanged(double value)
    {
        // If normalizing moves the width by more than 0.01, the property is reassigned to the
        // normalized value and this call returns. The reassignment raises this handler again with
        // n, so only a value within 0.01 of its normalized form is ever remembered and the raw
        // out-of-range value is never stored.
        var n = DisplaySettings.NormalizeSidePlotPanelWidth(value);
        if (Math.Abs(n - value) > 0.01)
        {
            SidePlotPanelWidth = n;
            return;
        }

        AppSettingsStore.RememberSidePlotPanelWidth(n);
    }

    /// <summary>
    /// Opening or closing the sign chart panel changes the toolbar mode.
    /// </summary>
    partial void OnIsSignChartPanelOpenChanged(bool value) => UpdateToolbarMode();

    [RelayCommand]
    private void InsertFavoriteBarItem(string key)
    {
        // Blank keys are ignored; otherwise the trimmed key itself is inserted as compact formula
        // text.
        if (string.IsNullOrWhiteSpace(key)) return;
        InsertCompactFormula(key.Trim());
    }

    [RelayCommand]
    private void AddCustomFormulaTemplate()
    {
        // A blank template input yields a warning and nothing is added to the store.
        var raw = CustomTemplateInput;
        if (string.IsNullOrWhiteSpace(raw))
        {
            SetStatus("请先输入自定义模板", StatusKind.Warning);
            return;
        }

        // Add returning false is treated as a duplicate of the trimmed text, which is reported as
        // a warning instead of stored.
        if (!_customFormulaTemplates.Add(raw.Trim()))
        {
            SetStatus("模板已存在", StatusKind.Warning, ToastDurations.Standard);
            return;
        }

        // Templates is reassigned from the store and the filter is rebuilt, so the panel's
        // filtered list is recomputed from the updated collection.
        Templates = _customFormulaTemplates.Templates;
        RebuildTemplateFilter();
        SetStatus("模板添加成功", StatusKind.Success, ToastDurations.Standard);
    }

    [RelayCommand]
    private void InsertFormulaTemplate(string template)
    {
        // Choosing a template inserts it and then closes the panel; a blank template does nothing
        // and the panel stays open.
        if (string.IsNullOrWhiteSpace(template)) return;
        InsertCompactFormula(template.Trim());
        IsTemplatePanelVisible = false;
    }

    [RelayCommand]
    private void ToggleTemplatePanel()
    {
        IsTemplatePanelVisible = !IsTemplatePanelVisible;
        // Opening the panel clears the search so it starts empty; closing it leaves the search
        // text as it was.
        if (IsTemplatePanelVisible) TemplateSearchText = "";
    }

    [RelayCommand]
    private void SelectFormulaMode()
    {
        // Each palette command sets the palette kind, clears IsTextLineActive (which refreshes the
        // toolbar through its change hook when it was true) and switches the canvas to Math mode.
        // The nine palette commands differ only in the kind they set.
        FormulaMathMode = FormulaMathPaletteKind.Main;
        IsTextLineActive = false;
        SetEditMode(CanvasEditMode.Math);
    }

    [RelayCommand]
    private void SelectFormulaBaseMode()
    {
        FormulaMathMode = FormulaMathPaletteKind.Base;
        IsTextLineActive = false;
        SetEditMode(CanvasEditMode.Math);
    }

    [RelayCommand]
    private void SelectFormulaGreekMode()
    {
        FormulaMathMode = FormulaMathPaletteKind.Greek;
        IsTextLineActive = false;
        SetEditMode(CanvasEditMode.Math);
    }

    [RelayCommand]
    private void SelectFormulaLogMode()
    {
        FormulaMathMode = FormulaMathPaletteKind.Log;
        IsTextLineActive = false;
        SetEditMode(CanvasEditMode.Math);
    }

    [RelayCommand]
    private void SelectFormulaTrigMode()
    {
        FormulaMathMode = FormulaMathPaletteKind.Trig;
        IsTextLineActive = false;
        SetEditMode(CanvasEditMode.Math);
    }

    [RelayCommand]
    private void SelectFormulaAnalysisMode()
    {
        FormulaMathMode = FormulaMathPaletteKind.Analysis;
        IsTextLineActive = false;
        SetEditMode(CanvasEditMode.Math);
    }

    [RelayCommand]
    private void SelectFormulaSymbolsMode()
    {
        FormulaMathMode = FormulaMathPaletteKind.Symbols;
        IsTextLineActive = false;
        SetEditMode(CanvasEditMode.Math);
    }

    [RelayCommand]
    private void SelectFormulaLogicMode()
    {
        FormulaMathMode = FormulaMathPaletteKind.Logic;
        IsTextLineActive = false;
        SetEditMode(CanvasEditMode.Math);
    }

    [RelayCommand]
    private void SelectFormulaMatrixMode()
    {
        FormulaMathMode = FormulaMathPaletteKind.Matrix;
        IsTextLineActive = false;
        SetEditMode(CanvasEditMode.Math);
    }

    [RelayCommand]
    private void SelectTextMode()
    {
        // The text, graph and draw commands also clear the text-line flag before switching mode,
        // so every mode button leaves text-line activity off.
        IsTextLineActive = false;
        SetEditMode(CanvasEditMode.Text);
    }

    [RelayCommand]
    private void SelectGraphMode()
    {
        IsTextLineActive = false;
        SetEditMode(CanvasEditMode.Graph);
    }

    [RelayCommand]
    private void SelectDrawMode()
    {
        IsTextLineActive = false;
        SetEditMode(CanvasEditMode.Draw);
    }

    [RelayCommand]
    private async Task SelectOcrModeAsync()
    {
        // The mode switches to OCR before the formula image picker is awaited.
        IsTextLineActive = false;
        SetEditMode(CanvasEditMode.Ocr);
        await OpenFormulaOcrFromFilePickerAsync();
    }

    [RelayCommand]
    private async Task NewDocumentAsync()
    {
        // The whole new-document flow, including the confirmation dialog, runs inside the canvas
        // lock for NewDocument.
        await WithCanvasLockAsync(CanvasLockReason.NewDocument, async () =>
        {
            // 已经是空画布时，跳过无意义的确认对话框；
            // 但脏文档仍需保留 DirtyGuard 防止误点丢失编辑。
            if (_doc.IsDirty)
                if (!await DirtyGuard.ConfirmAsync(this, "新建文档"))
                    return;

            // The render cache is cleared before the document is replaced. After that, the sheet
            // selection, view state, overlay, toolbar and title are rebuilt from the new document.
            ClearRenderCache();
            _doc.NewDocument();
            SelectCurrentSheet();
            ApplyDocumentState();
            SetStatus("新建文档", StatusKind.Info, ToastDurations.Standard);
            UpdateOverlay();
            UpdateToolbarMode();
            RebuildTitle();
        });
    }

    [RelayCommand]
    private async Task OpenDocumentAsync()
    {
        await WithCanvasLockAsync(CanvasLockReason.OpenDocument, async () =>
        {
            // Unlike New, the picker comes first and DirtyGuard runs only after a file is chosen,
            // so cancelling the picker never triggers the unsaved-changes prompt.
            var files = await _services.Storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "打开",
                AllowMultiple = false,
                FileTypeFilter = FileDialogs.DocumentOpenFilter()
            });

            if (files.Count == 0) return;
            if (!await DirtyGuard.ConfirmAsync(this, "打开文档")) return;

            var file = files[0];
            // The chosen file is read fully as text and passed to LoadFromJson; the stream and
            // reader are disposed when the lambda ends.
            await using var stream = await file.OpenReadAsync();
            using var reader = new StreamReader(stream);
            var json = await reader.ReadToEndAsync();

            // The cache is cleared before loading, and BeginRenderPrefetch is called only after
            // the loaded sheets have been applied to the view state.
            ClearRenderCache();
            _doc.LoadFromJson(json);
            SelectCurrentSheet();
            ApplyDocumentState();
            BeginRenderPrefetch();
            SetStatus("打开成功", StatusKind.Info, ToastDurations.Standard);
            UpdateOverlay();
            UpdateToolbarMode();
            RebuildTitle();
            // TryGetLocalPath gives null for storage items without a local path, and that null is
            // passed on as is.
            AppSettingsStore.RememberDocumentPath(file.TryGetLocalPath());
        });
    }

    [RelayCommand]
    private async Task SaveDocumentAsync()
    {
        await WithCanvasLockAsync(CanvasLockReason.SaveDocument, async () =>
        {
            // A document with a known path is overwritten in place through the storage service,
            // using a Uri built from that path; one with no path goes through Save As.
            if (_doc.CurrentFilePath is not null)
            {
                try
                {
                    var json = _doc.ToJson();
                    await using var stream = await _services.Storage.OpenFileWriteAsync(
                        new Uri(_doc.CurrentFilePath));
                    await using var writer = new StreamWriter(stream);
                    await writer.WriteAsync(json);
                    // The dirty flag is cleared only after the write finishes. Any exception
                    // before this point, such as building the Uri or opening the stream, leaves
                    // IsDirty set and shows the error status.
                    _doc.IsDirty = false;
                    SetStatus("保存成功", StatusKind.Success, ToastDurations.Standard);
                    RebuildTitle();
                }
                catch (Exception ex)
                {
                    SetStatus($"保存失败：{ex.Message}", StatusKind.Error, ToastDurations.Error);
                }
            }
            else
            {
                // SaveDocumentAsAsync wraps its own work in WithCanvasLockAsync with the same
                // reason, so this call is nested inside the outer lock lambda.
                await SaveDocumentAsAsync();
            }
        });
    }

    [RelayCommand]
    private async Task SaveDocumentAsAsync()
    {
        await WithCanvasLockAsync(CanvasLockReason.SaveDocument, async () =>
        {
            // The picker suggests the project name as the file name; a null result means
            // cancellation, and nothing is written.
            var file = await _services.Storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "保存",
                SuggestedFileName = _doc.ProjectName,
                FileTypeChoices = FileDialogs.DocumentChoices()
            });

            if (file is null) return;

            try
            {
                var json = _doc.ToJson();
                await using var stream = await file.OpenWriteAsync();
                await using var writer = new StreamWriter(stream);
                await writer.WriteAsync(json);
                // After a successful write the document takes the picked file's local path, so
                // later Save calls write there directly. A non-local file gives a null path, and
                // the next Save opens this picker again.
                _doc.CurrentFilePath = file.TryGetLocalPath();
                _doc.IsDirty = false;
                SetStatus("保存成功", StatusKind.Success, ToastDurations.Standard);
                AppSettingsStore.RememberDocumentPath(file.TryGetLocalPath());
                RebuildTitle();
            }
            catch (Exception ex)
            {
                SetStatus($"保存失败：{ex.Message}", StatusKind.Error, ToastDurations.Error);
            }
        });
    }

    [RelayCommand]
    private async Task OpenKeyboardShortcutsDocAsync()
    {
        await WithCanvasLockAsync(CanvasLockReason.OpenDialog, async () =>
        {
            // Dialogs need an owner window; without one this command, like the other dialog
            // commands, does nothing and shows no status.
            var owner = OwnerWindow;
            if (owner is null) return;
            await new Views.KeyboardShortcutsWindow().ShowDialog(owner);
        });
    }

    [RelayCommand]
    private async Task ShowAboutAsync()
    {
        await WithCanvasLockAsync(CanvasLockReason.OpenDialog, async () =>
        {
            var owner = OwnerWindow;
            if (owner is null) return;
            await new Views.AboutWindow().ShowDialog(owner);
        });
    }

    [RelayCommand]
    private async Task OpenSystemCalculatorAsync()
        => await _services.System.OpenCalculatorAsync();

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        await WithCanvasLockAsync(CanvasLockReason.OpenDialog, async () =>
        {
            var owner = OwnerWindow;
            if (owner is null) return;
            // A fresh SettingsViewModel is built each time the dialog opens. Only a result of
            // true, not false or null, produces the saved status.
            var vm = new SettingsViewModel(this, _services.Toast, _services.Clipboard);
            var dlg = new Views.SettingsWindow(vm);
            var result = await dlg.ShowDialog<bool?>(owner);
            if (result == true)
                SetStatus("设置已保存", StatusKind.Success, ToastDurations.Standard);
        });
    }

    [RelayCommand]
    private async Task OpenShortcutsSettingsAsync()
    {
        await WithCanvasLockAsync(CanvasLockReason.OpenDialog, async () =>
        {
            var owner = OwnerWindow;
            if (owner is null) return;
            var vm = new SettingsViewModel(this, _services.Toast, _services.Clipboard);
            // Opens the same settings dialog, but starting on the shortcuts tab through
            // InitialTabHeader.
            var dlg = new Views.SettingsWindow(vm)
            {
                InitialTabHeader = "快捷键"
            };
            var result = await dlg.ShowDialog<bool?>(owner);
            if (result == true)
                SetStatus("设置已保存", StatusKind.Success, ToastDurations.Standard);
        });
    }

    [RelayCommand]
    private async Task PrintDocumentAsync()
    {
        await WithCanvasLockAsync(CanvasLockReason.Print, async () =>
        {
            // When PrintAsync returns false the command ends with no status message.
            if (!await _services.Print.PrintAsync(OwnerWindow)) return;
            SetStatus("已发送到打印机", StatusKind.Info, ToastDurations.Standard);
        });
    }

    [RelayCommand]
    private void ZoomIn()
    {
        // 按下几次就几次生效：每次都按当前“最近的缩放档位”向上取一格（支持自定义 + 预设任意档）。
        var next = SheetZoomLevelOptions.NextStep(currentPercent: ZoomLevel, direction: +1);
        // NextStep returns null when there is no further step in that direction; that case is
        // reported and the zoom stays as it is. Assigning ZoomLevel also persists it through
        // OnZoomLevelChanged.
        if (next is null)
        {
            SetStatus("已达最大缩放", StatusKind.Info, ToastDurations.Standard);
            return;
        }
        ZoomLevel = next.Value;
        UpdateOverlay();
    }

    [RelayCommand]
    private void ZoomOut()
    {
        // Mirror of ZoomIn: a null step at the lower end is reported instead of changing the zoom.
        var prev = SheetZoomLevelOptions.NextStep(currentPercent: ZoomLevel, direction: -1);
        if (prev is null)
        {
            SetStatus("已达最小缩放", StatusKind.Info, ToastDurations.Standard);
            return;
        }
        ZoomLevel = prev.Value;
        UpdateOverlay();
    }

    [RelayCommand]
    private void ResetZoom()
    {
        // Jumps to the fixed reset percent, which is remembered through OnZoomLevelChanged like
        // any other zoom change.
        ZoomLevel = SheetZoomLevelOptions.ResetTargetPercent;
        UpdateOverlay();
    }

    [RelayCommand]
    private void TogglePageGuides()
    {
        // The new guide visibility is persisted right away and reported with a short status.
        ShowPageGuides = !ShowPageGuides;
        AppSettingsStore.RememberPageGuides(ShowPageGuides);
        SetStatus(ShowPageGuides ? "已显示页面边界" : "已隐藏页面边界", StatusKind.Info, ToastDurations.Short);
    }

    [RelayCommand]
    private void InsertTextLine()
    {
        // On a sheet that is not a text line, the editor inserts a text-line entry and
        // SyncFromEditor pulls its state back. On a sheet that is already a text line, NewTextLine
        // adds another line instead.
        if (!IsCurrentSheetTextLine)
        {
            _editor.InsertTextLineEntry(CurrentSheet);
            SyncFromEditor();
            UpdateToolbarMode();
            SetStatus("已插入文本行；可继续输入文字。", StatusKind.Info, ToastDurations.Timed);
            return;
        }
        NewTextLine();
    }

    [RelayCommand]
    private void InsertSeparatorLine()
    {
        // This takes two presses. On a formula sheet the first press only converts it to a text
        // line through InsertTextLine, and its status is then replaced with a hint. A press on a
        // text-line sheet turns it into a separator.
        if (!IsCurrentSheetTextLine)
        {
            InsertTextLine();
            SetStatus("已转为文本行；再次「＋分割线」可插入分隔线。", StatusKind.Info, ToastDurations.Timed);
            return;
        }

        var sheet = CurrentSheet;
        // A separator is stored as a sheet that is not a text line, with the document's separator
        // constant as its formula. The formula editor, recognition panel and spacing controls are
        // resynced from it before Math mode is selected.
        sheet.IsTextLine = false;
        sheet.EditableFormula = MathCanvasDocument.TextLineSeparatorFormula;
        ApplyDocumentState();
        SyncFormulaEditorFromEditableFormula();
        ApplyRecognitionToRecognitionPanel();
        SyncLayoutSpacingUi();
        SetEditMode(CanvasEditMode.Math);
        UpdateOverlay();
        SetStatus("已插入分隔线。", StatusKind.Info, ToastDurations.Standard);
    }

    [RelayCommand]
    private void InsertFormulaLine()
    {
        // On a formula sheet this first converts it to a text line and then runs CheckFormula. On
        // a text-line sheet it turns the sheet back into a formula using the trimmed code buffer.
        if (!IsCurrentSheetTextLine)
        {
            InsertTextLine();
            CheckFormula();
            return;
        }
        var sheet = CurrentSheet;
        sheet.IsTextLine = false;
        var text = CodeBuffer?.Trim();
        // An empty buffer, or one exactly equal to the separator constant (ordinal comparison
        // after trimming), becomes the formula 0 and CodeBuffer is set to match. So pressing this
        // on a separator line gives a sheet holding 0, not another separator.
        if (string.IsNullOrEmpty(text)
            || string.Equals(text, MathCanvasDocument.TextLineSeparatorFormula, StringComparison.Ordinal))
        {
            sheet.EditableFormula = "0";
            CodeBuffer = "0";
        }
        else
            sheet.EditableFormula = text;
        // The same resync order as the separator branch, plus a toolbar refresh and a final
        // CheckFormula on the new formula.
        ApplyDocumentState();
        SyncFormulaEditorFromEditableFormula();
        ApplyRecognitionToRecognitionPanel();
        SyncLayoutSpacingUi();
        SetEditMode(CanvasEditMode.Math);
        UpdateOverlay();
        UpdateToolbarMode();
        CheckFormula();
    }

    [RelayCommand]
    private async Task OcrFormulaFromFileAsync()
    {
        await WithCanvasLockAsync(CanvasLockReason.Ocr, async () =>
        {
            // The picker offers common raster formats. The file's bytes are read as they are, so
            // OCR receives the file's own encoding, which may be JPEG, BMP or GIF rather than PNG.
            var file = await _services.Storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "选择公式图片",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("图片")
                    {
                        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif" },
                        MimeTypes = new[] { "image/png", "image/jpeg", "image/bmp", "image/gif" }
                    }
                }
            });
            if (file.Count == 0) return;
            var path = file[0].TryGetLocalPath();
            // Items whose local path is null or empty cannot be read with File, so they are
            // rejected with a warning.
            if (string.IsNullOrEmpty(path))
            {
                SetStatus("无法读取本地路径", StatusKind.Warning);
                return;
            }
            await ApplyOcrPngOnUiThreadAsync(await File.ReadAllBytesAsync(path));
        });
    }

    [RelayCommand]
    private async Task OcrFormulaFromScreenAsync()
    {
        await WithCanvasLockAsync(CanvasLockReason.Ocr, async () =>
        {
            var owner = OwnerWindow;
            if (owner is null)
            {
                SetStatus("无法获取窗口", StatusKind.Warning);
                return;
            }
            // When the core screen capture service exists, its interactive capture is tried first,
            // and a null shot is logged as a cancellation. Any exception from it is logged as a
            // warning, and the code then falls through to the older OcrScreenCaptureService path
            // below.
            if (_coreServices.ScreenCapture is not null)
            {
                try
                {
                    var shot = await _coreServices.ScreenCapture.CaptureInteractiveAsync(default);
                    if (shot is null)
                    {
                        AppSettingsStore.Log("INFO", "OCR 截图已取消", "ocr-screen");
                        return;
                    }

                    await ApplyOcrPngOnUiThreadAsync(shot.Bytes);
                    return;
                }
                catch (Exception ex)
                {
                    AppSettingsStore.Log("WARN", $"通用截图 OCR 不可用，回落旧截图流程：{ex.Message}", "ocr-screen");
                }
            }

            string? path;
            try
            {
                // In the fallback path, NotSupportedException and InvalidOperationException
                // messages are shown as warnings as they are, and any other exception becomes an
                // error status. A null path is treated as a cancellation and only logged.
                path = await new OcrScreenCaptureService().CaptureToTempPngAsync(owner);
            }
            catch (NotSupportedException ex)
            {
                SetStatus(ex.Message, StatusKind.Warning);
                return;
            }
            catch (InvalidOperationException ex)
            {
                SetStatus(ex.Message, StatusKind.Warning);
                return;
            }
            catch (Exception ex)
            {
                SetStatus($"截图失败：{ex.Message}", StatusKind.Error, ToastDurations.Error);
                return;
            }

            if (path is null)
            {
                AppSettingsStore.Log("INFO", "OCR 截图已取消", "ocr-screen");
                return;
            }
            await ApplyOcrPngOnUiThreadAsync(await File.ReadAllBytesAsync(path));
        });
    }

    [RelayCommand]
    private async Task OcrFormulaFromClipboardAsync()
    {
        await WithCanvasLockAsync(CanvasLockReason.Ocr, async () =>
        {
            // A false return and a null byte array both count as an empty clipboard.
            if (!_services.Clipboard.TryGetPngImageBytes(out var png) || png is null)
            {
                SetStatus("剪贴板里没有图片", StatusKind.Warning);
                return;
            }
            await ApplyOcrPngOnUiThreadAsync(png);
        });
    }

    [RelayCommand]
    private async Task CopyToClipboardAsync()
    {
        await WithCanvasLockAsync(CanvasLockReason.Clipboard, async () =>
        {
            // Copy has two branches. An active draw selection wider and taller than 2 units is
            // copied as an image crop; otherwise the current formula's LaTeX is copied.
            if (IsDrawSelectionActive && DrawSelectionRect is { Width: > 2, Height: > 2 } selR)
            {
                try
                {
                    // The full export image is rendered, and the selection is mapped into its
                    // pixels by subtracting PAD and adding a 12 pixel margin. For example, if PAD
                    // were 20, a selection left edge of 100 maps to 100 - 20 + 12 = 92.
                    using var full = RenderWithCache(CachePurpose.Export, false);
                    var pad = MathCanvasDocument.PAD;
                    const int copyMargin = 12;
                    var srcRect = new SKRect(
                        (float)(selR.Left - pad + copyMargin),
                        (float)(selR.Top - pad + copyMargin),
                        (float)(selR.Right - pad + copyMargin),
                        (float)(selR.Bottom - pad + copyMargin));
                    // Edges are widened outward, with floor for left and top and ceiling for right
                    // and bottom, then clipped to the rendered image; for example 92.4 to 180.2
                    // becomes 92 to 181. A clipped crop under 2 pixels in either dimension is
                    // rejected.
                    var src = new SKRectI(
                        (int)MathF.Floor(srcRect.Left),
                        (int)MathF.Floor(srcRect.Top),
                        (int)MathF.Ceiling(srcRect.Right),
                        (int)MathF.Ceiling(srcRect.Bottom));
                    src.Intersect(new SKRectI(0, 0, full.Width, full.Height));
                    if (src.Width < 2 || src.Height < 2)
                    {
                        SetStatus("选区无效", StatusKind.Warning);
                        return;
                    }

                    // The full image is drawn shifted by the crop origin onto a white-cleared BGRA
                    // premultiplied bitmap, so transparent areas come out white in the copied PNG.
                    using var bmp = new SKBitmap(new SKImageInfo(src.Width, src.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
                    using (var canvas = new SKCanvas(bmp))
                    {
                        canvas.Clear(SKColors.White);
                        canvas.DrawImage(full, -src.Left, -src.Top, SKSamplingOptions.Default, null);
                    }

                    // The row stride is width × 4 bytes, matching Bgra8888. If the clipboard
                    // refuses the PNG, the LaTeX copy runs instead with a fallback message.
                    var png = IClipboardService.EncodePng(Avalonia.Platform.PixelFormats.Bgra8888, bmp.Width * 4, bmp.Bytes);
                    var pngCopied = await _services.Clipboard.TrySetPngImageAsync(png);
                    if (!pngCopied)
                        await CopyCurrentFormulaLaTeXFallbackAsync("图片剪贴板不可用，已回落复制 LaTeX");
                    else
                        SetStatus("已复制选取区域图片。", StatusKind.Success, ToastDurations.Timed);
                }
                catch (Exception ex)
                {
                    // Any exception in the image branch is reported, and the command returns
                    // without falling back to LaTeX.
                    SetStatus($"复制失败：{ex.Message}", StatusKind.Error, ToastDurations.Error);
                }

                return;
            }

            await CopyCurrentFormulaLaTeXFallbackAsync("已复制 LaTeX。");
        });
    }

    [RelayCommand]
    private async Task PasteFromClipboardAsync()
    {
        await WithCanvasLockAsync(CanvasLockReason.Clipboard, async () =>
        {
            var text = await _services.Clipboard.GetTextAsync();
            // Paste first tries to parse the trimmed clipboard text as an importable formula; null
            // text becomes an empty string before parsing.
            var trimmed = text?.Trim() ?? "";
            if (_services.Clipboard.TryParseImportedText(trimmed, out var latex, out var format))
            {
                // Undo is recorded, and a cancelable undo raised, only when the pasted LaTeX
                // differs from the current code buffer, so pasting the same formula twice adds no
                // undo step.
                _editor.SetEditableFormula(CurrentSheet, latex,
                    recordUndo: CodeBuffer != latex,
                    raiseCancelableUndo: CodeBuffer != latex);
                ApplyDocumentState();
                UpdateOverlay();
                SetStatus(format == ClipboardImportFormat.ElraNexFormula ? "已粘贴 ElraNex 公式。" : "已粘贴字符串。",
                    StatusKind.Info, ToastDurations.Timed);
                return;
            }

            // If the text is not importable, the clipboard is checked for an image, which goes to
            // OCR; if there is no image either, a warning is shown.
            if (!_services.Clipboard.TryGetPngImageBytes(out var png) || png is null)
            {
                SetStatus("剪贴板里没有图片", StatusKind.Warning);
                return;
            }

            await ApplyOcrPngOnUiThreadAsync(png);
        });
    }

    [RelayCommand]
    private void ToggleBold() => FormatThenRebuild(ApplyLatexBoldTransform);

    [RelayCommand]
    private void ToggleItalic() => FormatThenRebuild(ApplyLatexItalicTransform);

    [RelayCommand]
    private void ToggleUnderline() => FormatThenRebuild(ApplyLatexUnderlineTransform);

    [RelayCommand]
    private void SetNormalTextSize() => FormatThenRebuild(ApplyLatexNormalTextSizeTransform);

    [RelayCommand]
    private void SetTitleTextSize() => FormatThenRebuild(ApplyLatexTitleTextSizeTransform);

    [RelayCommand]
    private void AlignTextLeft() => FormatThenRebuild(ApplyLatexLeftAlignTransform);

    [RelayCommand]
    private void AlignTextCenter() => FormatThenRebuild(ApplyLatexCenterAlignTransform);

    /// <summary>
    /// 工具栏胶囊按下的公共子过程：先把 <see cref="CodeBuffer"/> 写成变换后的值，再
    /// 通过 <see cref="SyncFormulaEditorFromCodeBuffer"/> 反推结构化编辑器 L1 状态
    /// （与 <see cref="InsertCompactFormulaNoUndo"/> 同形），最后依次刷新识读 / 覆盖层
    /// 与编辑模式按钮态。
    /// <para>工具栏格式化的视角与键盘快捷键一致：始终作用于“最外层包装”。
    /// 像 <c>\boldsymbol{\left(3x-2\right)^3}</c> 这样的复合串需要让最外层 <c>\boldsymbol</c>
    /// 被剥掉、整段保持。设计原则详见 <see cref="FormulaFormatters"/> 顶部。</para>
    /// </summary>
    private void FormatThenRebuild(Func<string, string> transform)
    {
        // A null buffer is formatted as empty text, so each transform always receives a string.
        var input = CodeBuffer ?? "";
        CodeBuffer = transform(input);
        SyncFormulaEditorFromCodeBuffer();
        ApplyRecognitionToRecognitionPanel();
        SyncLayoutSpacingUi();
        UpdateOverlay();
        UpdateToolbarMode();
        SetStatus("已应用格式。", StatusKind.Success, ToastDurations.Timed);
    }

    [RelayCommand]
    private void InsertFraction()
    {
        // Structural inserts go through the editor, and SyncFromEditor copies its state back
        // before the toolbar refreshes. The five insert commands differ only in which editor
        // method they call.
        _editor.OnToolbarFractionPressed();
        SyncFromEditor();
        UpdateToolbarMode();
    }

    [RelayCommand]
    private void InsertRoot()
    {
        _editor.OnToolbarSqrtPressed();
        SyncFromEditor();
        UpdateToolbarMode();
    }

    [RelayCommand]
    private void InsertRootIndex()
    {
        _editor.OnToolbarNthRootPressed();
        SyncFromEditor();
        UpdateToolbarMode();
    }

    [RelayCommand]
    private void InsertCancel()
    {
        _editor.OnToolbarCancelPressed();
        SyncFromEditor();
        UpdateToolbarMode();
    }

    [RelayCommand]
    private void InsertPower()
    {
        _editor.OnToolbarPowerPressed();
        SyncFromEditor();
        UpdateToolbarMode();
    }
}
