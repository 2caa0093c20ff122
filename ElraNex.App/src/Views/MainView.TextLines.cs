/*
 * Renders the document's text lines as Avalonia TextBlocks and maps pointer input on them back to
 * caret indices in the editor. BuildFormattedTextBlock wraps each block in a Panel host, records
 * both in per-line dictionaries, and attaches a press handler that places the caret and starts a
 * pointer selection. The window-level move and release handlers then continue and end that
 * selection through shared drag fields, alongside formula, row and reorder drags. Runs are split
 * around the selection range and at '\n' into LineBreaks. Caret positions are converted between
 * plain-text indices and TextLayout indices, where ToTextLayoutIndex counts each '\n' as
 * Environment.NewLine.Length characters. The caret is a thin Border inside the host that is
 * repositioned after layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElraNex.App.Controls;
using ElraNex.App.Services;
using ElraNex.App.ViewModels;
using ElraNex.Core.Editing;
using ElraNex.Core.Model;
using FormattedText = ElraNex.Core.Model.FormattedText;
namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Searches depth-first through Panel children, a Decorator's Child and a ContentControl's
    /// Content, and returns true at the first Image found. Content that is not a Control, such as a
    /// plain string, counts as having no image.
    /// </summary>
    private static bool ContainsImage(Control control)
    {
        if (control is Image)
            return true;
        if (control is Panel panel)
            return panel.Children.OfType<Control>().Any(ContainsImage);
        if (control is Decorator decorator
            && decorator.Child is { } decoratorChild)
            return ContainsImage(decoratorChild);
        if (control is ContentControl content
            && content.Content is Control contentControl)
            return ContainsImage(contentControl);
        return false;
    }

    /// <summary>
    /// Builds the visual for one text line and records the block and host under lineIndex,
    /// replacing any earlier entries for that index. When showCaret is false, no caret bar is
    /// created and the selection bounds stay at -1, so the runs render without highlight.
    /// </summary>
    private Control BuildFormattedTextBlock(FormattedText text, int lineIndex, bool showCaret)
    {
        var fontSize = text.FontSizePx;
        var block = new TextBlock
        {
            FontSize = fontSize,
            FontFamily = new FontFamily(TextTypography.ToAvaloniaFontFamily(text.FontFamily)),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = text.Alignment == TextAlign.Center ? TextAlignment.Center : TextAlignment.Left,
            MinHeight = fontSize + 8,
            Cursor = new Cursor(StandardCursorType.Ibeam),
        };

        var editor = _vm!.Editor;
        // -1 is the no-selection value that AppendFormattedRuns checks with selStart >= 0.
        var selStart = showCaret && editor.HasTextSelection ? editor.TextSelectionStart : -1;
        var selEnd = showCaret && editor.HasTextSelection ? editor.TextSelectionEnd : -1;
        if (text.Runs.Count == 0)
        {
            // Empty text lines stay clickable/activatable by the transparent seed run.
            block.Inlines.Add(new Run(" ")
            {
                Foreground = Brushes.Transparent,
            });
        }
        else
        {
            AppendFormattedRuns(block, text, selStart, selEnd);
        }

        // These per-line maps are how the refresh, caret-positioning and pointer-move code later
        // find this line's block and host.
        _textBlocksByLine[lineIndex] = block;

        // The Tag holds the line index and is read at event time in preference to the captured
        // lineIndex. With ClipToBounds off, a caret bar placed past the host's bounds is not cut
        // off.
        var host = new Panel { Tag = lineIndex, Cursor = new Cursor(StandardCursorType.Ibeam), MinHeight = fontSize + 8, ClipToBounds = false };
        host.Children.Add(block);
        _textHostsByLine[lineIndex] = host;
        if (showCaret)
            EnsureTextCaretVisual(host, block, lineIndex);

        host.PointerPressed += (_, e) =>
        {
            // Only left-button presses place the caret. Other presses return without marking the
            // event handled.
            if (_vm is null || !e.GetCurrentPoint(host).Properties.IsLeftButtonPressed)
                return;

            var dispatchLine = host.Tag is int taggedLineIndex
                ? taggedLineIndex
                : lineIndex;
            // Prefers the document's current text for the line over the FormattedText captured
            // when the block was built. It falls back to the captured text when the index is out
            // of range or the line has no text.
            var runText = dispatchLine >= 0
                && dispatchLine < _vm.Editor.Document.Lines.Count
                && _vm.Editor.Document.Lines[dispatchLine].Text is { } documentText
                ? documentText
                : text;
            var pointerPosition = e.GetPosition(block);
            // Shift extends the selection only on the line that is already active. A Shift-click
            // on another line acts as a plain click.
            var extendSelection = e.KeyModifiers.HasFlag(KeyModifiers.Shift)
                && dispatchLine == _vm.Editor.Document.ActiveLineIndex;
            // Both helpers have identical bodies: nearest wrapped line, then
            // CaretIndexOnSoftTextLine. Both branches therefore produce the same index.
            var caretIndex = extendSelection
                ? CaretIndexAtPointer(block, runText, pointerPosition)
                : CaretIndexForTextClick(block, runText, pointerPosition);
            // Sets the drag state that OnWindowPointerMoved and OnWindowPointerReleased read.
            // Resetting _textRowDragLine to -1 keeps the row-drag branch of the move handler from
            // also firing.
            _textDragSelecting = true;
            _textDragLineIndex = dispatchLine;
            _textDragOrigin = e.GetPosition(this);
            _textRowDragLine = -1;
            // A plain press more than 2 px beyond a wrapped line's edge puts the drag on hold. The
            // move handler then waits for 4 px of horizontal motion and starts a whole-line
            // selection only if that motion heads back toward the text.
            _textDragPendingEdge = !extendSelection
                && TrySoftTextEdge(block, runText, pointerPosition, out _textDragEdgeFromLeft);
            // Captures the host for browser touch and the view otherwise, so later moves and the
            // release keep reaching the handlers even when the pointer leaves the block.
            e.Pointer.Capture(AppHost.IsBrowser
                && e.Pointer.Type == PointerType.Touch
                    ? host
                    : this);
            _vm.FocusTextCaret(dispatchLine, caretIndex, extendSelection);
            e.Handled = true;
        };
        return host;
    }

    /// <summary>
    /// Updates the active line's existing block in place (font, alignment, minimum heights and
    /// inlines) instead of building a new host, so the press handler and the caret bar stay
    /// attached. Returns unchanged when no text caret is in use, the active line is not text, or no
    /// block or host is registered for its index.
    /// </summary>
    private void RefreshActiveTextCaretPresentation()
    {
        if (_vm is null)
            return;

        var editor = _vm.Editor;
        if (!editor.UsesTextCaret || editor.Document.ActiveLine.Text is not { } text)
            return;

        var lineIndex = editor.Document.ActiveLineIndex;
        if (!_textBlocksByLine.TryGetValue(lineIndex, out var block)
            || !_textHostsByLine.TryGetValue(lineIndex, out var host))
            return;

        var selStart = editor.HasTextSelection ? editor.TextSelectionStart : -1;
        var selEnd = editor.HasTextSelection ? editor.TextSelectionEnd : -1;

        var fontSize = text.FontSizePx;
        block.FontSize = fontSize;
        block.FontFamily = new FontFamily(TextTypography.ToAvaloniaFontFamily(text.FontFamily));
        block.TextAlignment = text.Alignment == TextAlign.Center
            ? TextAlignment.Center
            : TextAlignment.Left;
        block.MinHeight = fontSize + 8;
        host.MinHeight = fontSize + 8;
        // Clearing first keeps the re-appended runs from stacking on the old ones.
        block.Inlines.Clear();
        if (text.Runs.Count == 0)
        {
            // Empty text lines stay clickable/activatable by the transparent seed run.
            block.Inlines.Add(new Run(" ")
            {
                Foreground = Brushes.Transparent,
            });
        }
        else
        {
            AppendFormattedRuns(block, text, selStart, selEnd);
        }

        EnsureTextCaretVisual(host, block, lineIndex);
        // Positions the caret once against the current layout, then again at Loaded priority,
        // after a layout pass has measured the new inlines.
        PositionLiveTextCaretVisual(block, lineIndex);
        Dispatcher.UIThread.Post(() => PositionLiveTextCaretVisual(block, lineIndex), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Creates the caret bar only once per visible text block.
    /// Later calls reposition the existing bar and keep it on top of the host's children.
    /// </summary>
    private void EnsureTextCaretVisual(Panel host, TextBlock block, int lineIndex)
    {
        if (_textCaretsByLine.TryGetValue(lineIndex, out var caret))
        {
            PositionLiveTextCaretVisual(block, lineIndex);
            // Moving the existing bar to the end of the children keeps it drawn above the
            // TextBlock.
            if (host.Children.Count > 0 && !ReferenceEquals(host.Children[^1], caret))
            {
                host.Children.Remove(caret);
                host.Children.Add(caret);
            }
            return;
        }

        // The bar is 2 px wide and not hit-testable, so presses fall through to the host. It is
        // aligned top-left so that its Margin alone sets its position.
        caret = new Border
        {
            Width = 2,
            MinHeight = FormulaRenderer.CurrentFontSize,
            Background = FormulaRenderer.SharedFocusBorderBrush,
            Opacity = 0.85,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            ZIndex = 1,
        };

        host.Children.Add(caret);
        _textCaretsByLine[lineIndex] = caret;
        // Repositions after every layout of the host, for example when a width change rewraps the
        // text. The Tag is re-read so the handler follows the host's current line index.
        host.LayoutUpdated += (_, _) => PositionLiveTextCaretVisual(block, host.Tag is int taggedLineIndex ? taggedLineIndex : lineIndex);
        Dispatcher.UIThread.Post(() => PositionLiveTextCaretVisual(block, host.Tag is int taggedLineIndex ? taggedLineIndex : lineIndex), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Only the active line's bar is shown and positioned. The bar of any other line is hidden.
    /// </summary>
    private void PositionLiveTextCaretVisual(TextBlock block, int lineIndex)
    {
        if (_vm is null || !_textCaretsByLine.TryGetValue(lineIndex, out var caret))
            return;

        var editor = _vm.Editor;
        if (editor.Document.ActiveLineIndex != lineIndex
            || editor.Document.ActiveLine.Text is not { } text)
        {
            caret.IsVisible = false;
            return;
        }

        caret.IsVisible = true;
        PositionTextCaretVisual(block, caret, text, editor.TextCaretIndex, text.FontSizePx);
    }

    /// <summary>
    /// Converts the caret to a layout index, hit-tests that position and places the bar through its
    /// Margin. It does nothing while the block has zero width and zero height, i.e. before its
    /// first layout; the Loaded-priority posts retry later.
    /// </summary>
    private static void PositionTextCaretVisual(TextBlock block, Border caretVisual, FormattedText text, int caret, double fontSize)
    {
        if (block.Bounds.Width <= 0 && block.Bounds.Height <= 0)
            return;

        try
        {
            var textLayout = block.TextLayout;
            var plain = text.PlainText;
            // The caret is clamped to the text first: caret 10 on a 4-character line becomes 4.
            var layoutCaret = ToTextLayoutIndex(plain, Math.Clamp(caret, 0, plain.Length));
            var bounds = textLayout.HitTestTextPosition(layoutCaret);

            // Falls back to the shared formula font size when the line's size is effectively zero.
            var height = fontSize > 0.5 ? fontSize : FormulaRenderer.CurrentFontSize;
            caretVisual.Width = 2;
            caretVisual.Height = height;
            caretVisual.MinHeight = height;
            var top = bounds.Y;
            // When the hit-test rect is taller than the glyph height,
            // center the bar within it.
            if (bounds.Height > height + 0.5)
                top += (bounds.Height - height) / 2;
            // Example: with a hit-test rect 24 px tall and a font size of 16, top moves down by 4.
            caretVisual.Margin = new Thickness(bounds.X, top, 0, 0);
        }
        catch (Exception ex)
        {
            // A layout exception is logged, and the bar keeps its previous margin.
            AppCrashGuard.Log("MainView.PositionTextCaretVisual", ex);
        }
    }

    /// <summary>
    /// Selection bounds are absolute plain-text indices, and offset tracks where each run starts.
    /// Example: runs "abc" and "def" with selection 2..4. The first run gives start 2 and end 3, so
    /// "ab" is plain and "c" is selected. The second run (offset 3) gives start 0 and end 1, so "d"
    /// is selected and "ef" is plain.
    /// </summary>
    private static void AppendFormattedRuns(TextBlock block, FormattedText text, int selStart, int selEnd)
    {
        var offset = 0;
        foreach (var run in text.Runs)
        {
            var runText = run.Text;
            // An empty or reversed range renders every run unhighlighted.
            if (selStart >= 0 && selEnd > selStart)
            {
                var start = Math.Clamp(selStart - offset, 0, runText.Length);
                var end = Math.Clamp(selEnd - offset, 0, runText.Length);
                if (start > 0)
                    AppendTextWithLineBreaks(block, runText[..start], run.Style, selected: false);
                if (end > start)
                    AppendTextWithLineBreaks(block, runText[start..end], run.Style, selected: true);
                if (end < runText.Length)
                    AppendTextWithLineBreaks(block, runText[end..], run.Style, selected: false);
            }
            else
            {
                AppendTextWithLineBreaks(block, runText, run.Style, selected: false);
            }

            offset += runText.Length;
        }
    }

    /// <summary>
    /// Splits on '\n' and adds a LineBreak before every part after the first. Empty parts keep
    /// their break but add no run, so "a\n\nb" yields a, break, break, b.
    /// </summary>
    private static void AppendTextWithLineBreaks(TextBlock block, string text, TextRunStyle style, bool selected)
    {
        if (text.Length == 0)
            return;

        var parts = text.Split('\n');
        for (var i = 0; i < parts.Length; i++)
        {
            if (i > 0)
                block.Inlines.Add(new LineBreak());

            if (parts[i].Length == 0)
                continue;

            var run = CreateStyledRun(parts[i], style);
            if (selected)
            {
                // Selected pieces are wrapped in a Span that carries the highlight background. A
                // new brush is created for each piece.
                block.Inlines.Add(new Span
                {
                    Background = new SolidColorBrush(Color.Parse("#B5D0F0")),
                    Inlines = { run }
                });
            }
            else
            {
                block.Inlines.Add(run);
            }
        }
    }

    /// <summary>
    /// On single-character newline platforms the index passes through clamped. Otherwise each '\n'
    /// before the index counts as NewLine.Length. Example with "\r\n": in "ab\ncd", index 4 maps to
    /// 1+1+2+1 = 5.
    /// </summary>
    private static int ToTextLayoutIndex(string plain, int textIndex)
    {
        if (Environment.NewLine.Length <= 1)
            return Math.Clamp(textIndex, 0, plain.Length);

        var layoutIndex = 0;
        var clamped = Math.Clamp(textIndex, 0, plain.Length);
        for (var i = 0; i < clamped; i++)
            layoutIndex += plain[i] == '\n' ? Environment.NewLine.Length : 1;
        return layoutIndex;
    }

    /// <summary>
    /// Inverse of ToTextLayoutIndex. A layout index that falls inside a multi-character newline
    /// maps to the '\n' itself. For "ab\ncd" with "\r\n", layout 3 gives 2, layout 5 gives 4, and
    /// anything past the end gives the text length.
    /// </summary>
    private static int FromTextLayoutIndex(string plain, int layoutIndex)
    {
        if (Environment.NewLine.Length <= 1)
            return Math.Clamp(layoutIndex, 0, plain.Length);

        if (layoutIndex <= 0)
            return 0;

        var layout = 0;
        for (var i = 0; i < plain.Length; i++)
        {
            var width = plain[i] == '\n' ? Environment.NewLine.Length : 1;
            if (layout + width > layoutIndex)
                return i;
            layout += width;
            if (layout >= layoutIndex)
                return i + 1;
        }
        return plain.Length;
    }

    /// <summary>
    /// Weight and style are always set. Underline is applied only when requested; otherwise
    /// decorations keep their default.
    /// </summary>
    private static Run CreateStyledRun(string text, TextRunStyle style)
    {
        var run = new Run(text)
        {
            FontWeight = style.Bold ? FontWeight.Bold : FontWeight.Normal,
            FontStyle = style.Italic ? FontStyle.Italic : FontStyle.Normal,
        };
        if (style.Underline)
            run.TextDecorations = TextDecorations.Underline;
        return run;
    }

    /// <summary>
    /// Stacks line heights from 0 and returns the line whose band contains y. Failing that, it
    /// returns the line whose vertical centre is nearest, which covers y above the first line or
    /// below the last. lineTop receives the chosen line's top. Callers must ensure at least one
    /// text line exists, because TextLines[0] is read unconditionally.
    /// </summary>
    private static TextLine FindNearestSoftTextLine(TextLayout layout, double y, out double lineTop)
    {
        var bestLine = layout.TextLines[0];
        lineTop = 0;
        var best = double.MaxValue;
        var top = 0.0;
        foreach (var line in layout.TextLines)
        {
            var bottom = top + line.Height;
            if (y >= top && y < bottom)
            {
                lineTop = top;
                return line;
            }

            var center = top + line.Height * 0.5;
            var dist = Math.Abs(y - center);
            if (dist < best)
            {
                best = dist;
                bestLine = line;
                lineTop = top;
            }

            top = bottom;
        }
        return bestLine;
    }

    /// <summary>
    /// Soft-wrap aware caret mapping: maps an x position to a caret index on one
    /// wrapped line, clamped to that line's bounds.
    /// </summary>
    internal static int CaretIndexOnSoftTextLine(string plain, TextLine line, double x)
    {
        var firstLayout = line.FirstTextSourceIndex;
        // Excluding the newline length stops the caret from landing after the line's break
        // characters.
        var lastLayout = firstLayout + line.Length - line.NewLineLength;
        // A line that holds only a break maps straight to its start.
        if (lastLayout <= firstLayout)
        {
            return FromTextLayoutIndex(plain, firstLayout);
        }

        var lineStart = line.Start;
        // Taking the wider of the two widths keeps clicks on trailing spaces inside the line's
        // range.
        var lineEnd = line.Start + Math.Max(line.Width, line.WidthIncludingTrailingWhitespace);
        if (lineEnd - lineStart <= 0.5)
        {
            return FromTextLayoutIndex(plain, lastLayout);
        }

        // Beyond a 2 px tolerance past either end, the caret snaps to that end without
        // hit-testing.
        if (x > lineEnd + 2)
        {
            return FromTextLayoutIndex(plain, lastLayout);
        }

        if (x < lineStart - 2)
        {
            return FromTextLayoutIndex(plain, firstLayout);
        }

        // FirstCharacterIndex plus TrailingLength gives the insertion point on the side of the
        // glyph nearer the click. It is then clamped to the line's layout range and mapped back to
        // a plain-text index.
        var hit = line.GetCharacterHitFromDistance(x - line.Start);
        var layoutIndex = Math.Clamp(
            hit.FirstCharacterIndex + hit.TrailingLength,
            firstLayout,
            lastLayout);
        return FromTextLayoutIndex(plain, layoutIndex);
    }

    /// <summary>
    /// True when a text-caret press is clearly past the left or right edge of
    /// its nearest wrapped line; <paramref name="fromLeft"/> tells which edge.
    /// </summary>
    private static bool TrySoftTextEdge(TextBlock block, FormattedText text, Point position, out bool fromLeft)
    {
        fromLeft = true;
        if (text.PlainText.Length == 0)
        {
            return false;
        }

        var layout = block.TextLayout;
        if (layout.TextLines.Count == 0) {
            return false;
        }

        // Uses the same nearest-line choice and the same 2 px tolerance as
        // CaretIndexOnSoftTextLine.
        var line = FindNearestSoftTextLine(layout, position.Y, out var lineTop);
        var lineStart = line.Start;
        var lineEnd = line.Start + Math.Max(line.Width, line.WidthIncludingTrailingWhitespace);
        // A line with effectively zero width never counts as an edge press.
        if (lineEnd - lineStart <= 0.5)
        {
            return false;
        }

        if (position.X < lineStart - 2)
        {
            fromLeft = true;
            return true;
        }

        if (position.X > lineEnd + 2)
        {
            fromLeft = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Empty text maps to 0. A layout with no lines yet maps to the end of the text.
    /// </summary>
    private static int CaretIndexAtPointer(TextBlock block, FormattedText text, Point position)
    {
        var plain = text.PlainText;
        var len = plain.Length;
        if (len == 0)
        {
            return 0;
        }

        // Soft-wrap aware caret mapping (see CaretIndexOnSoftTextLine).
        var layout = block.TextLayout;
        if (layout.TextLines.Count == 0) {
            return len;
        }

        var line = FindNearestSoftTextLine(layout, position.Y, out _);
        return CaretIndexOnSoftTextLine(plain, line, position.X);
    }

    private static int CaretIndexForTextClick(
        TextBlock block,
        FormattedText text,
        Point position)
    {
        // Clicks activate the nearest soft-laid-out insertion slot like rows.
        var plain = text.PlainText;
        var len = plain.Length;
        if (len == 0)
        {
            return 0;
        }

        var layout = block.TextLayout;
        if (layout.TextLines.Count == 0) {
            return len;
        }

        var line = FindNearestSoftTextLine(layout, position.Y, out _);
        return CaretIndexOnSoftTextLine(plain, line, position.X);
    }

    /// <summary>
    /// Branches are checked in order: OCR busy swallows the move, then a reorder drag, then the
    /// formula and text row-drag thresholds, then a formula pointer selection, and finally the text
    /// drag selection.
    /// </summary>
    private void OnWindowPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_vm?.IsOcrBusy == true)
        {
            e.Handled = true;
            return;
        }

        if (_lineReorderDragging)
        {
            UpdateLineReorderDrag(e);
            e.Handled = true;
            return;
        }

        // Once horizontal motion from the press origin reaches 4 px on the still-active formula
        // row, a line drag selection starts in the direction of the motion.
        if (_formulaRowDragLine >= 0
            && _vm?.Editor.IsFormulaPointerSelecting == false
            && _vm.Editor.Document.ActiveLineIndex == _formulaRowDragLine)
        {
            var point = e.GetPosition(this);
            var deltaX = point.X - _formulaRowDragOrigin.X;
            if (Math.Abs(deltaX) >= 4)
                _vm.Editor.BeginLineDragSelection(deltaX > 0);
        }

        // A text row drag past 4 px becomes an ordinary text drag. Setting _textDragSelecting
        // stops this branch from firing again and routes later moves to the text-drag code below.
        if (_textRowDragLine >= 0
            && !_textDragSelecting
            && _vm is not null
            && _vm.Editor.Document.ActiveLineIndex == _textRowDragLine)
        {
            var point = e.GetPosition(this);
            var deltaX = point.X - _textRowDragOrigin.X;
            if (Math.Abs(deltaX) >= 4)
            {
                _vm.Editor.BeginTextLineDragSelection(deltaX > 0);
                _textDragSelecting = true;
                _textDragLineIndex = _textRowDragLine;
                _textDragPendingEdge = false;
            }
        }

        if (_vm?.Editor.IsFormulaPointerSelecting == true)
        {
            var lineIndex = _vm.Editor.Document.ActiveLineIndex;
            if (_formulaRenderersByLine.TryGetValue(lineIndex, out var renderer))
            {
                var pos = e.GetPosition(renderer);
                var editor = _vm.Editor;
                // A drag can be promoted to a parent row before the reported
                // caret slot changes; re-query the caret in that parent first.
                if (editor.TryPointerDragParent(out var dragParent, out var slot, out var sticky)
                    && editor.FormulaPointerSlot is { } dragSlot
                    && renderer.TryCaretInSlot(pos, dragParent, out var directSlot)
                    && (dragSlot.IsEmpty
                        || (directSlot != slot && directSlot != slot + 1)))
                {
                editor.PromotePointerDrag(dragParent, slot, sticky, directSlot <= slot);
                editor.UpdateFormulaPointerSelection(directSlot);
                renderer.ApplyLiveSelection();
                }
                else if (editor.FormulaPointerSlot is { } currentSlot
                    && renderer.TryCaretInSlot(pos, currentSlot, out var liveSlot))
                {
                    editor.UpdateFormulaPointerSelection(liveSlot);
                    renderer.ApplyLiveSelection();
                }
                else
                {
                    // When no slot can be resolved under the pointer, the existing live selection
                    // is just re-applied.
                    renderer.ApplyLiveSelection();
                }
            }
            // During a formula selection every move is consumed, so the text-drag code below never
            // runs.
            e.Handled = true;
            return;
        }

        if (!_textDragSelecting || _vm is null || _textDragLineIndex < 0)
            return;

        // Guards against a drag line index that is no longer within the document.
        if (_textDragLineIndex < 0 || _textDragLineIndex >= _vm.Editor.Document.Lines.Count)
            return;

        if (!_textBlocksByLine.TryGetValue(_textDragLineIndex, out var block))
            return;

        var line = _vm.Editor.Document.Lines[_textDragLineIndex];
        if (line.Text is null)
            return;

        // While an edge press is pending, moves under 4 px are swallowed without changing the
        // selection. Past 4 px, a whole-line selection starts only if the motion heads into the
        // text; either way the pending flag clears and normal tracking follows.
        if (_textDragPendingEdge)
        {
            var point = e.GetPosition(this);
            var deltaX = point.X - _textDragOrigin.X;
            if (Math.Abs(deltaX) >= 4)
            {
                if (_textDragEdgeFromLeft ? deltaX > 0 : deltaX < 0)
                    _vm.Editor.BeginTextLineDragSelection(_textDragEdgeFromLeft);
                _textDragPendingEdge = false;
            }
            else
            {
                e.Handled = true;
                return;
            }
        }

        // Uses the line's current text and a position relative to the block, so a pointer above or
        // below the block maps through the nearest wrapped line.
        var caretIndex = CaretIndexAtPointer(block, line.Text, e.GetPosition(block));
        _vm.Editor.UpdateTextPointerSelection(caretIndex);
        e.Handled = true;
    }

    /// <summary>
    /// Row-drag markers are cleared before any other branch so they never outlive the press. A
    /// formula selection is ended first and returns, leaving the text drag fields as they are.
    /// </summary>
    private void OnWindowPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_vm?.IsOcrBusy == true)
        {
            e.Handled = true;
            return;
        }

        if (_lineReorderDragging)
        {
            FinishLineReorderDrag(e);
            e.Handled = true;
            return;
        }

        var releasedFormulaLineDrag = _formulaRowDragLine >= 0;
        var releasedTextLineDrag = _textRowDragLine >= 0;
        _formulaRowDragLine = -1;
        _textRowDragLine = -1;

        if (_vm?.Editor.IsFormulaPointerSelecting == true)
        {
            _vm.Editor.EndFormulaPointerSelection();
            if (e.Pointer.Captured == this)
                e.Pointer.Capture(null);
            return;
        }

        // A row press that never became a text drag releases capture here, because the text-drag
        // cleanup below returns early for it.
        if ((releasedFormulaLineDrag || releasedTextLineDrag)
            && e.Pointer.Captured == this
            && !_textDragSelecting)
            e.Pointer.Capture(null);

        if (!_textDragSelecting)
            return;

        // All text drag fields are reset before the editor is told the selection ended, so a later
        // press starts from a clean state.
        _textDragSelecting = false;
        _textDragLineIndex = -1;
        _textDragPendingEdge = false;
        _vm?.Editor.EndTextPointerSelection();

        if (e.Pointer.Captured == this)
            e.Pointer.Capture(null);
    }
}
