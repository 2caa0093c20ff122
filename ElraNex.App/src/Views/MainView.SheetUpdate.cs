/*
 * Keeps the sheet view in step with the view model. One property-changed handler sends each change
 * either to a full rebuild of the line visuals or to a narrower incremental update for the active
 * line or for one inserted or removed line. Page guides and header/footer chrome are redrawn from
 * scratch on each call. The incremental paths depend on the per-line lookup maps holding one entry
 * per line, and they fall back to a full rebuild whenever that no longer holds. Scrolling and
 * keep-together work is posted to run after layout, so it measures the new visuals rather than the
 * discarded ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using ElraNex.App.Controls;
using ElraNex.App.Services;
using ElraNex.App.ViewModels;
using ElraNex.Core.Editing;
using ElraNex.Core.Model;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Several checks below can match the same property name, and they run in the order written, so
    /// a Revision or null change rebuilds the sheet before page guides and chrome are redrawn. Any
    /// exception is logged and shown in the status text. One full rebuild is then attempted, and a
    /// failure there is only logged, so the handler never throws back into the view model.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        try
        {
            // A null property name, the convention for "all properties changed", is treated as a
            // change to every property checked with "or null" in this method.
            if (e.PropertyName is nameof(MainViewModel.Revision)
                or nameof(MainViewModel.FormulaLineSpacing)
                or null)
            {
                RebuildSheet();
            }

            if (e.PropertyName == nameof(MainViewModel.ActiveLineRevision))
            {
                ApplyIncrementalActiveLineUpdate();
            }

            if (e.PropertyName == nameof(MainViewModel.IsFormulaSymbolPopupOpen))
            {
                SyncFormulaSymbolPopup();
            }

            // Hiding the editor chrome rows also closes a symbol popup that is still open.
            if (e.PropertyName == nameof(MainViewModel.ShowEditorChromeRows)
                && _vm is { ShowEditorChromeRows: false, IsFormulaSymbolPopupOpen: true })
            {
                _vm.CloseFormulaSymbolPopup();
            }

            if (e.PropertyName == nameof(MainViewModel.StructureRevision))
            {
                ApplyIncrementalStructureUpdate();
            }

            if (e.PropertyName == nameof(MainViewModel.CaretRevision))
            {
                RefreshActiveTextCaretPresentation();
            }

            if (e.PropertyName is nameof(MainViewModel.ShowPageGuides) or null)
            {
                UpdatePageGuides();
            }

            // The caret is scrolled into view twice: once at Background priority after the current
            // work, and once more 350 ms later.
            if (e.PropertyName is nameof(MainViewModel.ViewportWidth) or nameof(MainViewModel.ViewportHeight)
                && _vm != null
                && (_vm.MathKeyboardOpen || _vm.MathKeyboardSystemBar))
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    ScrollCaretIntoView,
                    Avalonia.Threading.DispatcherPriority.Background);
                Avalonia.Threading.DispatcherTimer.RunOnce(
                    ScrollCaretIntoView,
                    TimeSpan.FromMilliseconds(350));
            }

            // The conditions are checked again inside the posted callback because _vm, the IME
            // flag or the system-bar mode may change before it runs. The system IME is turned off
            // only when the active line is not a text line.
            if (e.PropertyName == nameof(MainViewModel.ToolbarMode)
                && _vm != null
                && _touchImeEnabled
                && AppHost.IsTouchOriented
                && !_vm.MathKeyboardSystemBar)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (_vm != null && _touchImeEnabled && !_vm.MathKeyboardSystemBar
                        && !_vm.Editor.Document.ActiveLine.IsText)
                    {
                        DisableSystemIme();
                    }
                }, Avalonia.Threading.DispatcherPriority.Background);
            }

            if (AppHost.IsAndroid
                && e.PropertyName is nameof(MainViewModel.ToolbarMode)
                    or nameof(MainViewModel.IsDrawPanelOpen)
                    or nameof(MainViewModel.IsDrawFullscreen)
                    or nameof(MainViewModel.IsTemplatePanelOpen)
                    or nameof(MainViewModel.TemplatePanelWidth)
                    or null)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(ApplyAndroidDrawToolRailLayout,
                    Avalonia.Threading.DispatcherPriority.Background);
            }

            // The draw window layout is applied at once, while the tool-rail wrap sync waits until
            // Background priority.
            if (e.PropertyName is nameof(MainViewModel.IsDrawFullscreen)
                or nameof(MainViewModel.IsDrawPanelOpen)
                or null)
            {
                ApplyDrawWindowLayout();
                Avalonia.Threading.Dispatcher.UIThread.Post(SyncDrawToolRailWrap,
                    Avalonia.Threading.DispatcherPriority.Background);
            }

            if (e.PropertyName is nameof(MainViewModel.MathKeyboardOpen)
                or nameof(MainViewModel.MathKeyboardSystemBar)
                or nameof(MainViewModel.MathKeyboardHandleVisible))
            {
                ApplyMathKeyboardInputState();
                if (_vm != null
                    && (_vm.MathKeyboardOpen || _vm.MathKeyboardSystemBar))
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(ScrollCaretIntoView,
                        Avalonia.Threading.DispatcherPriority.Background);
                }
            }

            if (e.PropertyName is nameof(MainViewModel.SheetDocumentTitle)
                or nameof(MainViewModel.ShowSheetDocumentTitle)
                or null)
            {
                UpdateSheetChrome();
            }

            if (e.PropertyName == nameof(MainViewModel.IsOcrBusy))
            {
                UpdateOcrBusyCursor();
            }

            // Any change of EditorFocusNonce, whatever its value, requests editor focus, posted at
            // Input priority.
            if (e.PropertyName == nameof(MainViewModel.EditorFocusNonce))
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => FocusEditor(),
                    Avalonia.Threading.DispatcherPriority.Input);
            }

            if (e.PropertyName == nameof(MainViewModel.HasLineSelection) && _vm != null)
            {
                int active = _vm.Editor.Document.ActiveLineIndex;
                // The second argument is the active index while a line selection exists and -1
                // otherwise.
                ApplyActiveLineChrome(active, _vm.HasLineSelection ? active : -1);
            }
        }
        catch (Exception ex)
        {
            AppCrashGuard.Log("MainView.OnVmPropertyChanged", ex);
            if (_vm != null)
            {
                // The exception message is passed into the localized status text so the failure is
                // visible to the user.
                _vm.StatusText = ElraNex.App.Localization.Localizer.Tf("Status.UiUpdateFailed", ex.Message);
            }

            try
            {
                RebuildSheet();
            }
            catch (Exception ex2)
            {
                AppCrashGuard.Log("MainView.OnVmPropertyChanged rebuild", ex2);
            }
        }
    }

    /// <summary>
    /// Handles ActiveLineRevision by updating only the active line's visual when the cached visuals
    /// still match the document.
    /// </summary>
    private void ApplyIncrementalActiveLineUpdate()
    {
        if (_vm == null)
        {
            return;
        }

        // The incremental path assumes one border per line. An empty map or a count mismatch means
        // the visuals are stale. For example, 5 borders for 6 lines forces a full rebuild.
        if (_lineBordersByIndex.Count == 0
            || _lineBordersByIndex.Count != _vm.Lines.Count)
        {
            RebuildSheet();
            return;
        }

        // A selection-only change, or another line becoming active with no line changed, just
        // moves the active chrome from the previous line to the new one.
        if (_vm.LastSheetUpdateKind is SheetUpdateKind.ActiveLineSelect or SheetUpdateKind.CaretOnly)
        {
            ApplyActiveLineChrome(_vm.PreviousActiveLineIndex, _vm.Editor.Document.ActiveLineIndex);
            FocusEditor();
            if (_vm.PendingScrollActiveLineIntoView)
            {
                // The scroll is deferred to Loaded priority so positions are measured after the
                // chrome change has been laid out. A failure there is only logged.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        ScrollActiveLineIntoViewIfPending();
                    }
                    catch (Exception ex)
                    {
                        AppCrashGuard.Log("MainView.ActiveLineSelect scroll", ex);
                    }
                }, Avalonia.Threading.DispatcherPriority.Loaded);
            }

            return;
        }

        // From here on, the active line's content is assumed to have changed, so its index must be
        // valid.
        int index = _vm.Editor.Document.ActiveLineIndex;
        if (index < 0 || index >= _vm.Lines.Count)
        {
            RebuildSheet();
            return;
        }

        DocumentLine line = _vm.Lines[index];
        // The update takes one of three paths. A text line with a cached text block only needs its
        // caret presentation refreshed. A formula line with a cached renderer gets its node and
        // active flag set and its Revision incremented. Any other case rebuilds that one line's
        // content.
        if (line.IsText && _textBlocksByLine.ContainsKey(index))
        {
            RefreshActiveTextCaretPresentation();
        }
        else if (!line.IsText
            && LineVisualRules.ShouldShowFormulaRenderer(line)
            && _formulaRenderersByLine.TryGetValue(index, out FormulaRenderer? renderer))
        {
            renderer.Node = line.Content;
            renderer.IsActiveLine = true;
            renderer.Revision++;
        }
        else
        {
            RefreshLineContent(index);
        }

        FocusEditor();
    }

    /// <summary>
    /// Handles StructureRevision by inserting or removing the single line visual at
    /// StructureLineIndex, falling back to a full rebuild whenever the incremental step cannot
    /// apply.
    /// </summary>
    private void ApplyIncrementalStructureUpdate()
    {
        if (_vm == null)
        {
            return;
        }

        // Column bands need full band layout rebuild, also when the change left none but the sheet
        // still shows one (its cells sit in a band grid).
        if (_vm.Editor.Document.Bands.Any(b => b.Count > 1)
            || _vm.Editor.Document.Bands.Count != _vm.Lines.Count
            || _lineBordersByIndex.Values.Any(b => b.Parent is Grid))
        {
            RebuildSheet();
            return;
        }

        // An empty map with more than one line means the sheet was never built for this document.
        // With zero or one line, an insert into the empty map is still tried.
        if (_lineBordersByIndex.Count == 0 && _vm.Lines.Count > 1)
        {
            RebuildSheet();
            return;
        }

        int lineIndex = _vm.StructureLineIndex;
        // InsertLineVisual and RemoveLineVisual report failure by returning false, and either
        // failure ends in a full rebuild.
        if (_vm.StructureWasInsert)
        {
            if (!InsertLineVisual(lineIndex))
            {
                RebuildSheet();
                return;
            }
        }
        else if (!RemoveLineVisual(lineIndex))
        {
            RebuildSheet();
            return;
        }

        // Chrome, guides and focus update at once. Keep-together and the pending scroll wait until
        // Loaded priority, in the same order RebuildSheet uses.
        ApplyActiveLineChrome(_vm.PreviousActiveLineIndex, _vm.Editor.Document.ActiveLineIndex);
        UpdatePageGuides();
        FocusEditor();

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            ApplyPageKeepTogether();
            ScrollActiveLineIntoViewIfPending();
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Shows a wait cursor while OCR runs and restores the earlier cursor when it ends.
    /// </summary>
    private void UpdateOcrBusyCursor()
    {
        if (_vm == null)
        {
            return;
        }

        if (_vm.IsOcrBusy)
        {
            // ??= keeps the first saved cursor, so a repeated busy notification cannot overwrite
            // it with the wait cursor itself.
            _cursorBeforeOcrBusy ??= Cursor;
            Cursor = new Cursor(StandardCursorType.Wait);
        }
        else
        {
            // The saved cursor is cleared after it is restored, so the next busy period captures a
            // fresh one. If none was saved, the default cursor is used.
            Cursor = _cursorBeforeOcrBusy ?? Cursor.Default;
            _cursorBeforeOcrBusy = null;
        }
    }

    /// <summary>
    /// Guides and chrome are laid out from the sheet's bounds, so both are redrawn when its size
    /// changes.
    /// </summary>
    private void OnSheetSizeChanged(object? sender, Avalonia.Controls.SizeChangedEventArgs e)
    {
        UpdatePageGuides();
        UpdateSheetChrome();
    }

    /// <summary>
    /// Draws a dashed line and a page label at each multiple of the export page height down the
    /// sheet.
    /// </summary>
    private void UpdatePageGuides()
    {
        Canvas? overlay = this.FindControl<Canvas>("PageGuidesOverlay");
        Border? sheetBorder = this.FindControl<Border>("SheetBorder");
        if (overlay == null || sheetBorder == null)
        {
            return;
        }

        // The overlay is cleared before the ShowPageGuides check, so turning guides off removes
        // the old lines.
        overlay.Children.Clear();
        if (_vm is not { ShowPageGuides: true })
        {
            return;
        }

        int pageHeight = Core.Export.ExportPageMetrics.PageHeightPx;
        // Before the first layout, Bounds is zero, so the export page size stands in for the
        // sheet's width and height.
        double width = sheetBorder.Bounds.Width > 1 ? sheetBorder.Bounds.Width : Core.Export.ExportPageMetrics.PageWidthPx;
        double height = sheetBorder.Bounds.Height > 1 ? sheetBorder.Bounds.Height : pageHeight;
        var guideStroke = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#8A9AAB"));
        var labelBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#5F7082"));
        int pageNumber = 1;
        // The +0.5 tolerance keeps a guide at the exact bottom edge. For example, if pageHeight
        // were 1000 and height were 2000.3, guides would be drawn at 1000 and 2000, labelled page
        // 1 and page 2.
        for (int y = pageHeight; y <= height + 0.5; y += pageHeight)
        {
            // A guide lying on the bottom edge is pulled up to height - 1 so it stays inside the
            // overlay. For example, with height 2000 and y 2000, guideY becomes 1999.
            double guideY = Math.Min(y, Math.Max(0, height - 1));
            Avalonia.Controls.Shapes.Line line = new()
            {
                StartPoint = new Avalonia.Point(10, guideY),
                EndPoint = new Avalonia.Point(Math.Max(20, width - 10), guideY),
                Stroke = guideStroke,
                StrokeThickness = 1.1,
                StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 6, 4 },
                Opacity = 0.9,
                IsHitTestVisible = false
            };
            overlay.Children.Add(line);

            TextBlock label = new()
            {
                Text = ElraNex.App.Localization.Localizer.Tf("Print.Page", pageNumber),
                FontSize = 11,
                Foreground = labelBrush,
                FontFamily = new Avalonia.Media.FontFamily("Georgia, Times New Roman, serif"),
                Opacity = 0.85,
                IsHitTestVisible = false
            };
            Canvas.SetRight(label, 14);
            // The label sits 18 px above its guide but never closer than 2 px to the top.
            Canvas.SetTop(label, Math.Max(2, guideY - 18));
            overlay.Children.Add(label);
            pageNumber++;
        }
    }

    /// <summary>
    /// For each full page, places the date on the left and the author on the right of a header 22
    /// px below the page top, and a centered footer 28 px above the page bottom. An empty date or
    /// author is skipped, but the footer is always drawn.
    /// </summary>
    private void UpdateSheetChrome()
    {
        Canvas? overlay = this.FindControl<Canvas>("SheetChromeOverlay");
        Border? sheetBorder = this.FindControl<Border>("SheetBorder");
        if (overlay == null || sheetBorder == null || _vm == null)
        {
            return;
        }

        overlay.Children.Clear();
        int pageHeight = Core.Export.ExportPageMetrics.PageHeightPx;
        double width = sheetBorder.Bounds.Width > 1 ? sheetBorder.Bounds.Width : Core.Export.ExportPageMetrics.PageWidthPx;
        double height = sheetBorder.Bounds.Height > 1 ? sheetBorder.Bounds.Height : pageHeight;
        DocumentMetadata meta = _vm.Editor.Document.Metadata;
        var chromeBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#5A6B7D"));
        string author = Core.Export.DocumentChrome.FormatAuthorName(meta);
        string dateLabel = Core.Export.DocumentChrome.FormatDocumentDate(meta);
        // Each text block starts 14 px from the left and is 28 px narrower than the sheet, leaving
        // 14 px margins on both sides for left, right and centered text. Math.Max keeps the width
        // positive on a very narrow sheet.
        double chromeWidth = Math.Max(1d, width - 28);

        int pageNumber = 1;
        // Only whole pages get chrome. With a page height of 1000 and a sheet 2500 high, only
        // pages 1 and 2 are labelled.
        for (int y = pageHeight; y <= height + 0.5; y += pageHeight)
        {
            int pageTop = y - pageHeight;
            if (dateLabel.Length > 0)
            {
                TextBlock dateText = new()
                {
                    Text = dateLabel,
                    FontSize = 11,
                    Foreground = chromeBrush,
                    FontFamily = new Avalonia.Media.FontFamily("Georgia, Times New Roman, serif"),
                    Opacity = 0.9,
                    IsHitTestVisible = false,
                    TextAlignment = Avalonia.Media.TextAlignment.Left,
                    Width = chromeWidth
                };
                Canvas.SetLeft(dateText, 14);
                Canvas.SetTop(dateText, Math.Max(0, pageTop + 22));
                overlay.Children.Add(dateText);
            }

            if (author.Length > 0)
            {
                TextBlock authorText = new()
                {
                    Text = author,
                    FontSize = 11,
                    Foreground = chromeBrush,
                    FontFamily = new Avalonia.Media.FontFamily("Georgia, Times New Roman, serif"),
                    Opacity = 0.9,
                    IsHitTestVisible = false,
                    TextAlignment = Avalonia.Media.TextAlignment.Right,
                    Width = chromeWidth
                };
                Canvas.SetLeft(authorText, 14);
                Canvas.SetTop(authorText, Math.Max(0, pageTop + 22));
                overlay.Children.Add(authorText);
            }

            TextBlock pageLabel = new()
            {
                Text = ElraNex.Core.Export.DocumentChrome.FormatPageFooter(pageNumber),
                FontSize = 11,
                Foreground = chromeBrush,
                FontFamily = new Avalonia.Media.FontFamily("Georgia, Times New Roman, serif"),
                Opacity = 0.9,
                IsHitTestVisible = false,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                Width = chromeWidth
            };
            Canvas.SetLeft(pageLabel, 14);
            Canvas.SetTop(pageLabel, Math.Max(0, y - 28));
            overlay.Children.Add(pageLabel);
            pageNumber++;
        }
    }

    /// <summary>
    /// Discards every line visual and rebuilds the sheet, one visual per band, from the current
    /// document.
    /// </summary>
    private void RebuildSheet()
    {
        if (_vm == null)
        {
            return;
        }

        try
        {
            StackPanel? panel = this.FindControl<StackPanel>("SheetLines");
            if (panel == null)
            {
                return;
            }

            ScrollViewer? scroll = this.FindControl<ScrollViewer>("SheetScrollViewer");
            // The scroll offset is captured before the children are cleared so it can be restored
            // once the new visuals are laid out.
            Avalonia.Vector? preservedOffset = scroll?.Offset;

            panel.Spacing = _vm.FormulaLineSpacing;
            panel.Children.Clear();
            // Every per-line lookup map is cleared along with the panel children, so no entry
            // keeps pointing at a discarded control.
            _textBlocksByLine.Clear();
            _textHostsByLine.Clear();
            _textCaretsByLine.Clear();
            _lineBordersByIndex.Clear();
            _formulaRenderersByLine.Clear();
            _contentStacksByLine.Clear();
            _lineKindMarksByIndex.Clear();
            ClearLineDropIndicator();
            _imageDropHighlightIndex = -1;

            IReadOnlyList<DocumentBand> bands = _vm.Editor.Document.Bands;
            for (int bandIndex = 0; bandIndex < bands.Count; bandIndex++)
            {
                panel.Children.Add(BuildSheetBandVisual(bandIndex));
            }

            // The image cache receives every line's graph image, with null for lines that have no
            // graph.
            _sheetImages.Retain(_vm.Editor.Document.Lines.Select(l => l.Graph?.ImagePng));
            UpdatePageGuides();
            UpdateSheetChrome();
            FocusEditor();

            // Keep-together runs first. A pending active-line scroll then takes precedence, and
            // the old offset is restored only when that call returns false, either because nothing
            // was pending or because no scroll was needed.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    ApplyPageKeepTogether();

                    if (ScrollActiveLineIntoViewIfPending())
                    {
                        return;
                    }

                    if (scroll != null && preservedOffset is { } offset)
                    {
                        scroll.Offset = offset;
                    }
                }
                catch (Exception ex)
                {
                    AppCrashGuard.Log("MainView.RebuildSheet post-layout", ex);
                }
            }, Avalonia.Threading.DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            AppCrashGuard.Log("MainView.RebuildSheet", ex);
            // An outer failure leaves the panel in whatever state it reached and reports the
            // failure in the status text.
            _vm.StatusText = ElraNex.App.Localization.Localizer.Tf("Status.SheetUpdateFailed", ex.Message);
        }
    }

    /// <summary>
    /// The pending flag is cleared before scrolling, so each request is served at most once, even
    /// when the line cannot be found.
    /// </summary>
    private bool ScrollActiveLineIntoViewIfPending()
    {
        if (_vm == null || !_vm.PendingScrollActiveLineIntoView)
        {
            return false;
        }

        _vm.PendingScrollActiveLineIntoView = false;
        return ScrollLineIntoView(_vm.Editor.Document.ActiveLineIndex);
    }

    /// <summary>
    /// Scrolls so the line's vertical center sits at 40% of the viewport height. Returns true when
    /// an offset change or a fallback BringIntoView was requested.
    /// </summary>
    private bool ScrollLineIntoView(int lineIndex)
    {
        if (!_lineBordersByIndex.TryGetValue(lineIndex, out Border? border))
        {
            return false;
        }

        ScrollViewer? scroll = this.FindControl<ScrollViewer>("SheetScrollViewer");
        if (scroll == null)
        {
            return false;
        }

        // Layout is forced so the translated position and the scroll extent reflect the current
        // content.
        border.UpdateLayout();
        scroll.UpdateLayout();

        Avalonia.Point? topInScroll = border.TranslatePoint(new Avalonia.Point(0, 0), scroll);
        // When the border cannot be mapped into the scroll viewer, or the viewport has no height
        // yet, BringIntoView is used instead and counted as a scroll.
        if (topInScroll is not { } top)
        {
            border.BringIntoView();
            return true;
        }

        Avalonia.Size viewport = scroll.Viewport;
        if (viewport.Height <= 0)
        {
            border.BringIntoView();
            return true;
        }

        // Worked example: a top of 900 and a line height of 40 give a focusY of 920. A viewport of
        // 500 gives a target of 200. From an offset of 300, the new offset would be 1020, but an
        // extent of 1200 clamps it to 700.
        double lineHeight = Math.Max(border.Bounds.Height, border.DesiredSize.Height);
        double focusY = top.Y + lineHeight * 0.5;
        double target = viewport.Height * 0.4;
        Avalonia.Vector currentOffset = scroll.Offset;
        double newY = currentOffset.Y + (focusY - target);
        double maxOffset = Math.Max(0, scroll.Extent.Height - viewport.Height);
        newY = Math.Clamp(newY, 0, maxOffset);

        // A move of half a pixel or less counts as no scroll. The false result lets RebuildSheet
        // restore its preserved offset instead.
        if (Math.Abs(newY - currentOffset.Y) <= 0.5)
        {
            return false;
        }

        scroll.Offset = new Avalonia.Vector(currentOffset.X, newY);
        return true;
    }

    /// <summary>
    /// A one-line band returns its bare border. A wider band becomes a grid with one equal star
    /// column per line, and each cell after the first gets an 8 px left margin.
    /// ApplyIncrementalStructureUpdate detects this grid parent to force a rebuild.
    /// </summary>
    private Control BuildSheetBandVisual(int bandIndex)
    {
        DocumentBand band = _vm!.Editor.Document.Bands[bandIndex];
        if (band.Count == 1)
        {
            // ToFlatIndex turns a band and column into the flat line index that keys all the
            // per-line maps.
            int lineIndex = _vm.Editor.Document.ToFlatIndex(bandIndex, 0);
            return BuildSheetLineBorder(lineIndex);
        }

        Grid row = new()
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
        };
        for (int c = 0; c < band.Count; c++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        for (int c = 0; c < band.Count; c++)
        {
            int lineIndex = _vm.Editor.Document.ToFlatIndex(bandIndex, c);
            Border cell = BuildSheetLineBorder(lineIndex);
            if (c > 0)
            {
                cell.Margin = new Avalonia.Thickness(8, 0, 0, 0);
            }

            Grid.SetColumn(cell, c);
            row.Children.Add(cell);
        }

        return row;
    }

    /// <summary>
    /// Prefers the document's own line list and falls back to the view model's list for indexes
    /// past the document's count. It returns null for a negative index or one past both lists.
    /// </summary>
    private DocumentLine? SheetLineOrNull(int lineIndex)
    {
        if (_vm == null || lineIndex < 0)
        {
            return null;
        }

        IReadOnlyList<DocumentLine> lines = _vm.Editor.Document.Lines;
        if (lineIndex < lines.Count)
        {
            return lines[lineIndex];
        }

        return lineIndex < _vm.Lines.Count ? _vm.Lines[lineIndex] : null;
    }
}
