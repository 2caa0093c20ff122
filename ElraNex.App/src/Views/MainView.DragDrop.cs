/*
 * Turns pointer and drag-drop input on the formula sheet into view-model actions, and builds the
 * embedded graph block for a line. Dragging a line's chrome past a small threshold shows a drop
 * bar and calls MoveLineAt on release; a release without that movement selects the line instead.
 * Image drops on a line or on the sheet background are read as files, raw image formats or a
 * bitmap, and passed to DropImagesOnEmptyLineAsync. The handlers share MainView fields for the
 * drag state, the drop bar, the highlighted line and the map of line borders by index. Ctrl+wheel,
 * or Meta+wheel in the browser, zooms the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using ElraNex.App.Controls;
using ElraNex.App.Services;
using ElraNex.App.Localization;
using ElraNex.App.ViewModels;
using ElraNex.Core.Model;
using Avalonia.Threading;
using SkiaSharp;
using System.Security.Cryptography;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Wires press, move, release and capture-lost on one line's chrome. The line index is read
    /// from the control's Tag at each event, so a chrome without an int Tag never starts a drag.
    /// The later handlers only act while a drag is active for that same index.
    /// </summary>
    private void AttachLineReorderHandle(Control chrome)
    {
        chrome.PointerPressed += (_, e) =>
        {
            // Only the left button starts a drag, and only once a view model is attached.
            if (_vm == null || !e.GetCurrentPoint(chrome).Properties.IsLeftButtonPressed)
                return;
            var fromIndex = chrome.Tag is int lineIndex ? lineIndex : -1;
            if (fromIndex < 0)
                return;
            _lineReorderDragging = true;
            _lineReorderMoved = false;
            _lineReorderFromIndex = fromIndex;
            // The insert slot starts at the source index, so no drop bar appears until the
            // resolved slot differs from it.
            _lineReorderInsertBefore = fromIndex;
            // The start point is taken in MainView coordinates, the same space
            // ResolveLineDropInsertBefore uses for its hit test.
            _lineReorderStart = e.GetPosition(this);
            _lineReorderCapture = chrome;
            // The source row is dimmed as a drag cue if a border is registered for that index;
            // otherwise the field stays null and no opacity is restored later.
            _lineBordersByIndex.TryGetValue(fromIndex, out _lineReorderSourceBorder);
            if (_lineReorderSourceBorder != null)
                _lineReorderSourceBorder.Opacity = 0.55;
            // Capturing the pointer keeps move and release events arriving at this chrome after
            // the pointer leaves it.
            e.Pointer.Capture(chrome);
            e.Handled = true;
        };
        chrome.PointerMoved += (_, e) =>
        {
            var fromIndex = chrome.Tag is int lineIndex ? lineIndex : -1;
            if (!_lineReorderDragging || _lineReorderFromIndex != fromIndex)
                return;
            UpdateLineReorderDrag(e);
            e.Handled = true;
        };
        chrome.PointerReleased += (_, e) =>
        {
            var fromIndex = chrome.Tag is int lineIndex ? lineIndex : -1;
            if (!_lineReorderDragging || _lineReorderFromIndex != fromIndex)
                return;
            FinishLineReorderDrag(e);
            e.Handled = true;
        };
        // When capture is lost mid-drag, the drag is cancelled without moving a line. The
        // Capture(null) call made by a normal release fires this too, but by then the dragging
        // flag is already false, so nothing happens.
        chrome.PointerCaptureLost += (_, _) =>
        {
            var fromIndex = chrome.Tag is int lineIndex ? lineIndex : -1;
            if (!_lineReorderDragging || _lineReorderFromIndex != fromIndex)
                return;
            CancelLineReorderDrag();
        };
    }

    private void UpdateLineReorderDrag(PointerEventArgs e)
    {
        if (_vm == null || _lineReorderFromIndex < 0)
            return;
        var p = e.GetPosition(this);
        // The drag only starts once the squared distance reaches 36, that is 6 units. For example,
        // dx 3 and dy 5 give 34 and the gesture stays a click, while dx 4 and dy 5 give 41 and the
        // drag starts.
        if (!_lineReorderMoved)
        {
            var dx = p.X - _lineReorderStart.X;
            var dy = p.Y - _lineReorderStart.Y;
            if (dx * dx + dy * dy < 36)
                return;
            _lineReorderMoved = true;
            Cursor = new Cursor(StandardCursorType.SizeAll);
        }
        // The drop bar is rebuilt only when the target slot changes, not on every move.
        var insertBefore = ResolveLineDropInsertBefore(p);
        if (insertBefore != _lineReorderInsertBefore)
        {
            _lineReorderInsertBefore = insertBefore;
            ShowLineDropIndicator(insertBefore);
        }
    }

    private void FinishLineReorderDrag(PointerReleasedEventArgs e)
    {
        // The three values are copied before the reset, because the reset sets them to -1 and
        // false.
        var from = _lineReorderFromIndex;
        var insertBefore = _lineReorderInsertBefore;
        var moved = _lineReorderMoved;
        ResetLineReorderVisualState(releaseCapture: true, e.Pointer);

        if (_vm == null || from < 0)
            return;
        // After a real drag, the line moves to the slot before insertBefore, with Lines.Count
        // meaning the end. A press and release without movement counts as a click and selects the
        // source line.
        if (moved)
            _vm.MoveLineAt(from, insertBefore);
        else
            _vm.SelectLine(from);
    }

    private void CancelLineReorderDrag()
    {
        ResetLineReorderVisualState(releaseCapture: false);
    }

    /// <summary>
    /// Restores the source row's opacity, removes the drop bar, clears every drag field and
    /// restores the default cursor. Capture is released only when asked and only if the pointer is
    /// still held by the chrome that started the drag. Cancel passes false because capture is
    /// already gone.
    /// </summary>
    private void ResetLineReorderVisualState(bool releaseCapture, IPointer? pointer = null)
    {
        if (_lineReorderSourceBorder != null)
            _lineReorderSourceBorder.Opacity = 1;
        ClearLineDropIndicator();
        _lineReorderDragging = false;
        _lineReorderMoved = false;
        _lineReorderFromIndex = -1;
        _lineReorderInsertBefore = -1;
        _lineReorderSourceBorder = null;
        Cursor = Cursor.Default;
        if (releaseCapture && pointer != null && pointer.Captured == _lineReorderCapture)
            pointer.Capture(null);
        _lineReorderCapture = null;
    }

    /// <summary>Indice di inserimento (per-riga) per la posizione del puntatore.</summary>
    private int ResolveLineDropInsertBefore(Point windowPos)
    {
        // With no rows registered, the slot is 0.
        if (_vm == null || _lineBordersByIndex.Count == 0)
            return 0;

        // Rows are checked in index order, and the first row whose vertical midpoint lies below
        // the pointer gives the slot. For example, row 0 at top 0 and height 40 (mid 20) and row 1
        // at top 40 (mid 60): a pointer at y 50 returns 1. Below every midpoint, the result is
        // Lines.Count, which means append.
        foreach (var (index, border) in _lineBordersByIndex.OrderBy(kv => kv.Key))
        {
            var top = border.TranslatePoint(new Point(0, 0), this)?.Y ?? 0;
            var mid = top + border.Bounds.Height / 2;
            if (windowPos.Y < mid)
                return index;
        }
        return _vm.Lines.Count;
    }

    private void ShowLineDropIndicator(int insertBefore)
    {
        // Any old bar is removed first. The method then returns unless the overlay canvas, the
        // SheetLines panel and a view model are all present.
        ClearLineDropIndicator();
        if (this.FindControl<Canvas>("SheetChromeOverlay") is not Canvas overlay
            || this.FindControl<StackPanel>("SheetLines") is not StackPanel lines
            || _vm == null)
            return;

        Border? refRow = null;
        var appendAfter = false;
        // A slot inside the list anchors on that row's top edge. A slot past the end, or one whose
        // row has no border, anchors below the last line instead.
        if (insertBefore < _vm.Lines.Count && _lineBordersByIndex.TryGetValue(insertBefore, out var row))
            refRow = row;
        else if (_vm.Lines.Count > 0 && _lineBordersByIndex.TryGetValue(_vm.Lines.Count - 1, out var last))
        {
            refRow = last;
            appendAfter = true;
        }
        if (refRow == null)
            return;

        var pos = refRow.TranslatePoint(new Point(0, 0), overlay);
        if (!pos.HasValue)
            return;

        // The bar sits 2 units above the anchor row, or 1 unit below its bottom when appending.
        var y = appendAfter
            ? pos.Value.Y + refRow.Bounds.Height + 1
            : pos.Value.Y - 2;

        // The bar is at least 80 wide, and it is kept out of hit testing so pointer events pass
        // through to the rows beneath it.
        _lineDropIndicator = new Border
        {
            Height = 3,
            Width = Math.Max(80, refRow.Bounds.Width),
            Background = new SolidColorBrush(Color.Parse("#2F6FED")),
            CornerRadius = new CornerRadius(1.5),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(_lineDropIndicator, pos.Value.X);
        Canvas.SetTop(_lineDropIndicator, y);
        overlay.Children.Add(_lineDropIndicator);
    }

    private void ClearLineDropIndicator()
    {
        // The bar is detached from whatever Panel holds it, and the field is always cleared.
        if (_lineDropIndicator?.Parent is Panel parent)
            parent.Children.Remove(_lineDropIndicator);
        _lineDropIndicator = null;
    }

    /// <summary>Abilita drop di immagini (in prodotto OCR) su ogni rigo formula.</summary>
    private void AttachImageDrop(Border border)
    {
        // Direct and Bubble routing both reach this row, so drag events raised on its child
        // elements still arrive here.
        DragDrop.SetAllowDrop(border, true);
        border.AddHandler(DragDrop.DragOverEvent, OnLineImageDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        border.AddHandler(DragDrop.DragLeaveEvent, OnLineImageDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        border.AddHandler(DragDrop.DropEvent, OnLineImageDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>Drop di immagini nell'area bianca del foglio (sopra o sotto le righe).</summary>
    private void AttachSheetImageDrop()
    {
        // Both named sheet controls get the same handlers, and a name that cannot be found is
        // skipped. These targets have no drag-leave handler because the sheet draws no highlight.
        foreach (var name in new[] { "SheetBorder", "SheetScrollViewer" })
        {
            if (this.FindControl<Control>(name) is not { } target)
                continue;
            DragDrop.SetAllowDrop(target, true);
            target.AddHandler(DragDrop.DragOverEvent, OnSheetImageDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            target.AddHandler(DragDrop.DropEvent, OnSheetImageDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }
    }

    private void OnSheetImageDragOver(object? sender, DragEventArgs e)
    {
        // The drop is refused while OCR is running or when the data holds no recognisable image.
        if (_vm == null || _vm.IsOcrBusy || !DragCarriesImage(e))
        {
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private async void OnSheetImageDrop(object? sender, DragEventArgs e)
    {
        // A drop whose source lies inside a line row is left to the line handler. Only Borders
        // with an int Tag count, so a graph host Grid tagged with an index is not matched here.
        if (e.Source is Visual visual && FindAncestorLineBorder(visual) != null)
            return;

        e.Handled = true;
        ClearImageDropHighlight();
        if (_vm == null)
            return;
        try
        {
            var images = ReadDroppedImages(e);
            if (images.Count == 0)
            {
                _vm.StatusText = Localizer.T("Status.NoImageInDrop");
                return;
            }
            // A null line index marks a drop on the sheet background rather than on a specific
            // line.
            await _vm.DropImagesOnEmptyLineAsync(null, images);
        }
        catch (Exception ex)
        {
            // Read and import errors are shown in the status bar rather than escaping this async
            // void handler.
            _vm.StatusText = Localizer.Tf("Status.ImageDropFailed", ex.Message);
        }
    }

    private static Border? FindAncestorLineBorder(Visual visual)
    {
        // Walks up the visual tree from the source and returns the nearest Border with an int Tag,
        // or null at the root.
        for (Visual? v = visual; v != null; v = v.GetVisualParent())
        {
            if (v is Border { Tag: int } b)
                return b;
        }
        return null;
    }

    private void OnLineImageDragOver(object? sender, DragEventArgs e)
    {
        if (sender is not Border { Tag: int lineIndex })
            return;

        // When this line refuses the drop, its highlight is cleared only if it is the highlighted
        // line, so a highlight on another line is left alone.
        if (!DragCarriesImage(e) || !LineCanAcceptDroppedImage(lineIndex))
        {
            e.DragEffects = DragDropEffects.None;
            if (lineIndex == _imageDropHighlightIndex)
                ClearImageDropHighlight();
            e.Handled = true;
            return;
        }

        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
        // This runs on every drag-over event, and ShowImageDropHighlight returns early when this
        // line is already highlighted.
        ShowImageDropHighlight(lineIndex);
    }

    private void OnLineImageDragLeave(object? sender, DragEventArgs e)
    {
        if (sender is not Border { Tag: int lineIndex })
            return;
        if (lineIndex != _imageDropHighlightIndex)
            return;

        // A leave event also fires when the pointer moves onto a child of the row. If the point,
        // in the row's own coordinates, still lies within 0 to Width and 0 to Height, the
        // highlight is kept.
        var pos = e.GetPosition(sender as Control);
        var bounds = ((Control)sender).Bounds;
        if (pos.X >= 0 && pos.Y >= 0 && pos.X <= bounds.Width && pos.Y <= bounds.Height)
            return;

        ClearImageDropHighlight();
    }

    private async void OnLineImageDrop(object? sender, DragEventArgs e)
    {
        // The event is marked handled and the highlight cleared before any await, so both happen
        // synchronously with the drop.
        e.Handled = true;
        ClearImageDropHighlight();
        if (_vm == null || sender is not Border { Tag: int lineIndex })
            return;

        try
        {
            var images = ReadDroppedImages(e);
            if (images.Count == 0)
            {
                _vm.StatusText = Localizer.T("Status.NoImageInDrop");
                return;
            }
            await _vm.DropImagesOnEmptyLineAsync(lineIndex, images);
        }
        catch (Exception ex)
        {
            _vm.StatusText = Localizer.Tf("Status.ImageDropFailed", ex.Message);
        }
    }

    /// <summary>
    /// The range check also rejects indices that no longer exist once lines have been removed.
    /// </summary>
    private bool LineCanAcceptDroppedImage(int lineIndex)
        => _vm != null
           && !_vm.IsOcrBusy
           && lineIndex >= 0
           && lineIndex < _vm.Lines.Count;

    // CF_HDROP da file manager Windows; Download/URL da Firefox; bitmap/PNG da snipping.
    private static bool DragCarriesImage(DragEventArgs e)
    {
        // A file list or a bitmap counts as an image immediately; otherwise any entry of
        // DroppedRasterFormats present in the data counts.
        if (e.DataTransfer.Contains(DataFormat.File) || e.DataTransfer.Contains(DataFormat.Bitmap))
            return true;
        foreach (var raster in DroppedRasterFormats)
        {
            if (e.DataTransfer.Contains(raster))
                return true;
        }
        return false;
    }

    /// <summary>File immagine dal drop OS (path) oppure bitmap→PNG in memoria (guscio browser).</summary>
    private static List<(byte[] Bytes, string Extension)> ReadDroppedImages(DragEventArgs e)
    {
        // Three sources are tried in order: local files, then one raw image format, then a bitmap.
        // Each later source is used only when the earlier ones produced nothing.
        var result = new List<(byte[] Bytes, string Extension)>();
        // Files are de-duplicated both by path and by SHA-256 of their content, so the same image
        // offered under two paths is imported once.
        var seenPaths = new HashSet<string>(StringComparer.Ordinal);
        var seenHashes = new HashSet<string>(StringComparer.Ordinal);

        if (e.DataTransfer.TryGetFiles() is { } files)
        {
            foreach (var storageFile in files)
            {
                // Entries without a local path are skipped, as are paths already seen.
                var path = storageFile.TryGetLocalPath();
                if (string.IsNullOrWhiteSpace(path) || !seenPaths.Add(path))
                    continue;
                var ext = Path.GetExtension(path);
                if (!DroppedImageExtensions.Contains(ext))
                    continue;
                // Unreadable files and files without access permission are skipped silently. Any
                // other exception propagates to the drop handler, which shows it in the status
                // bar.
                try
                {
                    var bytes = File.ReadAllBytes(path);
                    if (bytes.Length == 0)
                        continue;
                    var hash = Convert.ToHexString(SHA256.HashData(bytes));
                    if (!seenHashes.Add(hash))
                        continue;
                    result.Add((bytes, ext));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        // Guscio web Avalonia (Browser/WASM): niente path filesystem su drop; CF_HDROP può mancare
        // o essere vuoto in JS. Il miglior image/* disponibile (PNG/JPEG/…) va incapsulato come
        // tale, mai etichettato jpg per qualunque drop dal browser.
        if (result.Count == 0)
        {
            // Only the first format in DroppedRasterFormats with non-empty bytes is taken, so the
            // order of that list sets the preference.
            foreach (var raster in DroppedRasterFormats)
            {
                var dataBytes = e.DataTransfer.TryGetValue(raster);
                if (dataBytes is { Length: > 0 })
                {
                    result.Add((dataBytes, ExtensionForRasterFormat(raster.Identifier)));
                    break;
                }
            }
        }

        if (result.Count == 0)
        {
            // As a last resort, a bitmap from the data is encoded to PNG in memory.
            var bmp = e.DataTransfer.TryGetBitmap();
            if (bmp != null)
            {
                using var ms = new MemoryStream();
                bmp.Save(ms, PngBitmapEncoderOptions.Default);
                var png = ms.ToArray();
                if (png.Length > 0)
                    result.Add((png, ".png"));
            }
        }

        return result;
    }

    private static string ExtensionForRasterFormat(string identifier)
    {
        // The identifier is matched by case-insensitive substring. For example, "image/png" gives
        // .png, while any identifier with none of the four names, such as "image/jpeg", falls
        // through to .jpg.
        if (identifier.Contains("png", StringComparison.OrdinalIgnoreCase)) return ".png";
        if (identifier.Contains("webp", StringComparison.OrdinalIgnoreCase)) return ".webp";
        if (identifier.Contains("gif", StringComparison.OrdinalIgnoreCase)) return ".gif";
        if (identifier.Contains("bmp", StringComparison.OrdinalIgnoreCase)) return ".bmp";
        return ".jpg";
    }

    private void ShowImageDropHighlight(int lineIndex)
    {
        // This returns early for the line already highlighted, since drag-over fires repeatedly.
        // Otherwise the previous highlight is cleared first, so at most one line is highlighted at
        // a time.
        if (_imageDropHighlightIndex == lineIndex)
            return;
        ClearImageDropHighlight();
        if (!_lineBordersByIndex.TryGetValue(lineIndex, out var border))
            return;

        _imageDropHighlightIndex = lineIndex;
        border.Background = new SolidColorBrush(Color.Parse("#E8F0FE"));
        border.BorderBrush = new SolidColorBrush(Color.Parse("#2F6FED"));
        border.BorderThickness = new Thickness(1);
    }

    private void ClearImageDropHighlight()
    {
        if (_imageDropHighlightIndex < 0)
            return;
        var idx = _imageDropHighlightIndex;
        _imageDropHighlightIndex = -1;
        // The index is reset before restyling. The row gets its normal chrome back, with its
        // selection state, only if it still exists and is still in range.
        if (_vm != null && _lineBordersByIndex.TryGetValue(idx, out var border) && idx < _vm.Lines.Count)
        {
            var isSelected = _vm.HasLineSelection && idx == _vm.Editor.Document.ActiveLineIndex;
            ApplyLineBorderChrome(border, idx, isSelected);
        }
    }

    /// <summary>Blocco grafico embedded a riga propria: immagine PNG importata oppure widget
    /// Cartesiano. Sul rigo attivo il blocco riceve la maniglia di ridimensionamento.</summary>
    private Control BuildEmbeddedGraphBlock(EmbeddedGraph graph, int lineIndex, bool isActive)
    {
        // The natural size comes from the cached image entry (at least 1), or falls back to 520 by
        // 48 when the image fails to load, or 520 by 280 for a plot. It feeds both
        // ResolveDisplaySizePx and the resize handle's aspect ratio.
        double naturalW;
        double naturalH;
        Control media;
        if (graph.HasImportedImage)
        {
            try
            {
                // Any failure to fetch or decode the image is logged and replaced with a readable
                // message, so one bad image does not break building the sheet.
                var entry = _sheetImages.Get(graph.ImagePng!);
                var bmp = entry.Bitmap;
                naturalW = Math.Max(1, entry.NaturalWidth);
                naturalH = Math.Max(1, entry.NaturalHeight);
                var (pxW, pxH) = graph.ResolveDisplaySizePx(naturalW, naturalH);
                media = new Image
                {
                    Source = bmp,
                    Width = pxW,
                    Height = pxH,
                    Stretch = Avalonia.Media.Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
            }
            catch (Exception ex)
            {
                AppCrashGuard.Log("MainView.BuildEmbeddedGraphBlock", ex);
                naturalW = 520;
                naturalH = 48;
                media = new TextBlock
                {
                    Text = Localizer.T("Msg.Immagine_grafico_non_leggibile"),
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.Parse("#8A4A4A")),
                    Padding = new Thickness(8),
                    TextWrapping = TextWrapping.Wrap
                };
            }
        }
        else
        {
            naturalW = 520;
            naturalH = 280;
            var (pixelW, pixelH) = graph.ResolveDisplaySizePx(naturalW, naturalH);
            // The view model is assumed to be present here; the plot is computed from the graph's
            // expression and viewport.
            var result = _vm!.GraphBackend.PlotFunction(graph.Expression, graph.ToViewport());
            media = new CartesianPlotControl
            {
                PlotResult = result,
                Width = pixelW,
                Height = pixelH,
                HorizontalAlignment = HorizontalAlignment.Left
            };
        }
        var frame = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.Parse("#D5DDE5")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Child = media,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The host Grid carries the line index in its Tag and stacks the frame with an optional
        // resize handle.
        var host = new Grid { Tag = lineIndex, HorizontalAlignment = HorizontalAlignment.Left };
        host.Children.Add(frame);
        // When a graph has both a sign-chart scene and a drawing scene, the sign-chart tooltip
        // takes precedence.
        if (graph.HasSignChartScene)
            ToolTip.SetTip(frame, Localizer.T("Ui.Tip.EditSignChartDoubleClick"));
        else if (graph.HasDrawScene)
            ToolTip.SetTip(frame, Localizer.T("Ui.Tip.EditDrawingDoubleClick"));
        // Only the active line's block gets a resize handle.
        if (isActive)
            AttachGraphResizeHandle(host, frame, media, graph, naturalW, naturalH);
        return host;
    }

    /// <summary>Maniglia di ridimensionamento in basso a destra del blocco grafico
    /// del rigo attivo. Rispetta il rapporto d'aspetto del grafico.</summary>
    private void AttachGraphResizeHandle(Grid host, Border frame, Control media,
        EmbeddedGraph graph, double naturalWidth, double naturalHeight)
    {
        // The negative margin pushes the 14-unit handle 5 units past the frame's bottom-right
        // corner, and ZIndex 2 keeps it above the frame.
        var handle = new Border
        {
            Width = 14,
            Height = 14,
            Background = new SolidColorBrush(Color.Parse("#2F4A6E")),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -5, -5),
            Cursor = new Cursor(StandardCursorType.BottomRightCorner),
            ZIndex = 2,
            IsHitTestVisible = true
        };
        ToolTip.SetTip(handle, Localizer.T("Ui.Tip.DragResize"));
        host.Children.Add(handle);

        // Aspect is height over width, so the height follows the width while dragging. The width
        // is committed to the view model on release or capture loss.
        var resize = new GraphResizeHandlers
        {
            owner = this,
            aspect = naturalHeight / Math.Max(1d, naturalWidth),
            media = media,
            frame = frame,
            host = host,
            handle = handle,
            graph = graph,
            naturalWidth = naturalWidth
        };
        // All four handlers share one GraphResizeHandlers instance, which holds the state of a
        // resize. For example, a plot with a natural size of 520 by 280 gets an aspect of about
        // 0.54.
        handle.PointerPressed += resize.OnHandlePressed;
        handle.PointerMoved += resize.OnHandleMoved;
        handle.PointerReleased += resize.OnHandleReleased;
        handle.PointerCaptureLost += resize.OnHandleCaptureLost;
    }

    private void OnWindowPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // While OCR is running, every wheel event is swallowed, so both zoom and scrolling are
        // blocked.
        if (_vm?.IsOcrBusy == true)
        {
            e.Handled = true;
            return;
        }

        if (_vm == null)
            return;

        // Ctrl+rotellina (o Meta+rotellina nel browser) = zoom di vista; senza
        // modificatore la rotellina resta allo scorrimento predefinito.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control)
            && !(AppHost.IsBrowser && e.KeyModifiers.HasFlag(KeyModifiers.Meta)))
            return;

        // Each wheel notch runs one zoom command in its direction. A Delta.Y of zero, such as pure
        // horizontal scrolling, is left unhandled.
        if (e.Delta.Y > 0)
        {
            _vm.ZoomInCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Delta.Y < 0)
        {
            _vm.ZoomOutCommand.Execute(null);
            e.Handled = true;
        }
    }
}
