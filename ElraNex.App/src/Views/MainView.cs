/*
 * Builds and maintains the on-screen row for each document line in the sheet. Each row is a Border
 * around a DockPanel: a slim right rail holds the reorder handle on top and a "T"/"fx" kind glyph
 * at the bottom, and a content stack is filled according to the line's kind. Dictionaries keyed by
 * line index hold each row's border, content stack, formula renderer, text parts and kind mark, so
 * later calls can restyle or refill one row without rebuilding the sheet. When the selection
 * moves, ApplyActiveLineChrome restyles the old and new active rows. InsertLineVisual and
 * RemoveLineVisual splice a single row in or out and then re-key every map and integer Tag, so
 * indices keep matching document positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElraNex.App.Controls;
using ElraNex.App.Localization;
using ElraNex.App.ViewModels;
using ElraNex.App.Views;
using ElraNex.Core.Editing;
using ElraNex.Core.Model;
using ElraNex.Core.Persistence;
using ElraNex.Core.Rendering;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Without a view model or a line at this index, it returns a bare placeholder 36 high that
    /// carries only the index Tag and is never entered in the maps. Otherwise it registers the kind
    /// mark, content stack and border by index before any of them are styled, because the styling
    /// helpers find these parts only through the maps.
    /// </summary>
    private Border BuildSheetLineBorder(int lineIndex)
    {
        if (_vm == null)
            return new Border { Tag = lineIndex, MinHeight = 36 };

        var line = SheetLineOrNull(lineIndex);
        if (line == null)
            return new Border { Tag = lineIndex, MinHeight = 36 };

        var reorderDot = new TextBlock
        {
            Text = "•",
            Width = 16,
            Opacity = 0.35,
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4, 2, 2, 0),
            IsHitTestVisible = false
        };
        // The handle's Tag holds the line index, and TagReorderChrome rewrites it whenever rows
        // shift.
        var reorderHandle = new Border
        {
            Tag = lineIndex,
            Child = reorderDot,
            Width = TouchSlotTolerance,
            Height = TouchSlotTolerance,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.SizeAll),
        };
        reorderHandle.Classes.Add("sheetSection");
        ToolTip.SetTip(reorderHandle, Localizer.T("Ui.Tip.DragRow"));
        AttachLineReorderHandle(reorderHandle);

        var kindMark = new TextBlock
        {
            Tag = LineKindMarkTag,
            FontFamily = new FontFamily("Georgia, Times New Roman, serif"),
            FontSize = 11,
            Opacity = 0.75,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 2, 1),
            IsHitTestVisible = false,
        };

        // Reorder handle sits at the top of a slim right rail; kind glyph stays docked at its bottom; row setbacks stay on the content stack.
        var sectionRail = new DockPanel
        {
            Width = TouchSlotTolerance,
            LastChildFill = false,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brushes.Transparent,
        };
        DockPanel.SetDock(reorderHandle, Dock.Top);
        sectionRail.Children.Add(reorderHandle);
        DockPanel.SetDock(kindMark, Dock.Bottom);
        sectionRail.Children.Add(kindMark);
        // This must be stored before ApplyLineBorderChrome runs below, because ApplyLineKindMark
        // looks the glyph up here and does nothing if it is missing.
        _lineKindMarksByIndex[lineIndex] = kindMark;

        var contentStack = new StackPanel { Spacing = 8 };
        // The stack is registered before it is filled, so RefreshLineContent can later refill the
        // same stack in place.
        _contentStacksByLine[lineIndex] = contentStack;
        FillLineContentStack(contentStack, lineIndex);

        var lineRow = new DockPanel();
        DockPanel.SetDock(sectionRail, Dock.Right);
        lineRow.Children.Add(sectionRail);
        lineRow.Children.Add(contentStack);

        // A row counts as active only while the editor has a line selection and its index equals
        // the document's ActiveLineIndex.
        var isActive = _vm!.HasLineSelection && lineIndex == _vm.Editor.Document.ActiveLineIndex;
        Border border;
        // ApplyLineBorderChrome below sets the same padding, cursor and colours again and also
        // sets the kind glyph. Later restyling goes only through that method.
        border = new Border
        {
            Tag = lineIndex,
            Padding = LineBorderPadding(line),
            CornerRadius = new CornerRadius(4),
            Background = isActive
                ? new SolidColorBrush(Color.Parse("#FFF8EF"))
                : Brushes.Transparent,
            BorderBrush = isActive
                ? new SolidColorBrush(Color.Parse("#E0D2BC"))
                : Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Child = lineRow,
            ClipToBounds = false,
            Cursor = new Cursor(StandardCursorType.Ibeam),
        };
        // Shared `sheetSection` hover style owns rest + hover tint only; active stays explicit above.
        if (line.IsText ||
            LineVisualRules.ShouldShowFormulaRenderer(line))
        {
            // Separator rows and rows the formula rule rejects do not get the shared hover class.
            border.Classes.Add("sheetSection");
        }
        _lineBordersByIndex[lineIndex] = border;
        ApplyLineBorderChrome(border, lineIndex, isActive);
        // Rows the formula editor reports as empty for OCR insert keep the same 36 minimum height
        // as placeholder rows.
        if (FormulaEditor.IsEmptyForOcrInsert(line))
            border.MinHeight = 36;
        AttachImageDrop(border);
        // handledEventsToo makes the sheet-level pointer handlers still fire when a child such as
        // the reorder handle or a renderer has already marked the event handled.
        border.AddHandler(InputElement.PointerPressedEvent, OnSheetLinesPointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        border.AddHandler(InputElement.PointerMovedEvent, OnSheetLinesPointerMoved, RoutingStrategies.Bubble, handledEventsToo: true);
        border.AddHandler(InputElement.PointerReleasedEvent, OnSheetLinesPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        // Unlike the three handlers above, this plain subscription fires only for presses that no
        // child has handled.
        border.PointerPressed += OnLinePressed;
        return border;
    }

    /// <summary>
    /// It clears the stack and drops the renderer, text block, host and caret entries for this
    /// index, so controls from an earlier fill do not stay in the maps. It then adds exactly one
    /// body control chosen by kind, plus a graph block if the line has a graph. A line that matches
    /// no branch and has no graph leaves the stack empty.
    /// </summary>
    private void FillLineContentStack(StackPanel contentStack, int lineIndex)
    {
        var vm = _vm;
        if (vm == null)
            return;
        var line = SheetLineOrNull(lineIndex);
        if (line == null)
            return;

        var isActive = vm.HasLineSelection && lineIndex == vm.Editor.Document.ActiveLineIndex;

        contentStack.Children.Clear();
        _formulaRenderersByLine.Remove(lineIndex);
        _textBlocksByLine.Remove(lineIndex);
        _textHostsByLine.Remove(lineIndex);
        _textCaretsByLine.Remove(lineIndex);

        // The else-if order means a separator is never built as text or as a formula here,
        // whatever its other flags are.
        if (line.IsSeparator)
        {
            contentStack.Children.Add(BuildSeparatorRule(line.Text, lineIndex, isActive));
        }
        else if (line.IsText)
        {
            contentStack.Children.Add(BuildFormattedTextBlock(line.Text, lineIndex, isActive));
        }
        else if (LineVisualRules.ShouldShowFormulaRenderer(line))
        {
            var formulaRenderer = new FormulaRenderer
            {
                Node = line.Content,
                Editor = vm.Editor,
                // Include page revision so edits always refresh the current line, even if a border
                // briefly holds a stale vm reference while visuals rebuild.
                Revision = vm.ActiveLineRevision + vm.Revision,
                IsActiveLine = isActive
            };
            _formulaRenderersByLine[lineIndex] = formulaRenderer;
            contentStack.Children.Add(formulaRenderer);
        }

        // The graph block goes after any text or formula body, so a line can show both.
        if (line.Graph != null)
        {
            contentStack.Children.Add(BuildEmbeddedGraphBlock(line.Graph, lineIndex, isActive));
        }
    }

    /// <summary>
    /// An empty label gives one rule centred vertically, with a 10 minimum height, or 22 while the
    /// caret is shown so an empty text block can sit on top of it. A non-empty label goes in a
    /// star/auto/star grid: the label takes its natural width and the two rules split the remaining
    /// width equally.
    /// </summary>
    private Control BuildSeparatorRule(ElraNex.Core.Model.FormattedText label, int lineIndex, bool showCaret)
    {
        var ruleBrush = new SolidColorBrush(Color.Parse("#4A5568"));
        if (label.IsEmpty)
        {
            var panel = new Panel
            {
                Margin = new Thickness(0, 8, 0, 8),
                MinHeight = showCaret ? 22 : 10,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            var rule = BuildRuleBorder(ruleBrush);
            rule.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(rule);

            // Match full text rows: owner-drawn rule only. No letters/hyphens, no Label dispatch.
            if (showCaret)
            {
                var caretPanel = BuildFormattedTextBlock(label, lineIndex, showCaret: true);
                caretPanel.HorizontalAlignment = HorizontalAlignment.Center;
                caretPanel.VerticalAlignment = VerticalAlignment.Center;
                // The empty caret block gets a 2 minimum width so it still takes space in the
                // layout and can show the caret.
                if (caretPanel is Panel p)
                {
                    p.MinWidth = 2;
                    p.Background = Brushes.Transparent;
                }

                panel.Children.Add(caretPanel);
            }

            WireSeparatorTap(panel);
            return panel;
        }

        var grid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        var left = BuildRuleBorder(ruleBrush);
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        var labelControl = BuildFormattedTextBlock(label, lineIndex, showCaret);
        labelControl.Margin = new Thickness(10, 0, 10, 0);
        Grid.SetColumn(labelControl, 1);
        grid.Children.Add(labelControl);

        var right = BuildRuleBorder(ruleBrush);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        WireSeparatorTap(grid);
        return grid;
    }

    /// <summary>
    /// This is the single path for restyling a row's padding, cursor and active colours. It always
    /// ends by updating the kind glyph, and it does nothing if the index no longer maps to a line.
    /// </summary>
    private void ApplyLineBorderChrome(Border border, int lineIndex, bool isActive)
    {
        var line = SheetLineOrNull(lineIndex);
        if (line == null)
            return;
        border.Padding = LineBorderPadding(line);
        border.Cursor = new Cursor(StandardCursorType.Ibeam);
        border.Background = isActive
            ? new SolidColorBrush(Color.Parse("#FFF8EF"))
            : Brushes.Transparent;
        border.BorderBrush = isActive
            ? new SolidColorBrush(Color.Parse("#E0D2BC"))
            : Brushes.Transparent;
        border.BorderThickness = new Thickness(1);
        ApplyLineKindMark(lineIndex, line);
    }

    /// <summary>
    /// Sidebar "T" / "fx" kind mark. Updated bottom-right so the student can
    /// always see what each line will be treated as. Hidden on rows that are neither.
    /// </summary>
    private void ApplyLineKindMark(int lineIndex, DocumentLine line)
    {
        // Rows that were built as placeholders have no glyph registered, so they are skipped here.
        if (!_lineKindMarksByIndex.TryGetValue(lineIndex, out var kindMark))
            return;

        if (line.IsText)
        {
            kindMark.IsVisible = true;
            kindMark.Text = "T";
            kindMark.FontStyle = FontStyle.Normal;
            kindMark.Foreground = new SolidColorBrush(Color.Parse("#8A5A3A"));
            ToolTip.SetTip(kindMark, Localizer.T("Ui.Tip.LineSeenAsText"));
        }
        else if (line.IsFormula && LineVisualRules.ShouldShowFormulaRenderer(line))
        {
            kindMark.IsVisible = true;
            kindMark.Text = "fx";
            kindMark.FontStyle = FontStyle.Italic;
            kindMark.Foreground = new SolidColorBrush(Color.Parse("#3D5A80"));
            ToolTip.SetTip(kindMark, Localizer.T("Ui.Tip.LineSeenAsFormula"));
        }
        else
        {
            // Separators, and formula rows the renderer rule rejects, get no glyph, and their
            // tooltip is cleared.
            kindMark.IsVisible = false;
            ToolTip.SetTip(kindMark, null);
        }
    }

    // Text rows stay as airy as the sheet's 8-line pitch; formula rows keep chrome padding.
    private static Thickness LineBorderPadding(DocumentLine line) =>
        line.IsText
            ? new Thickness(4, 4)
            : line.IsSeparator
                ? new Thickness(4, 2)
                : new Thickness(4, 1);

    /// <summary>
    /// The old row is restyled only if the index actually changed. Graph, text and separator rows
    /// are fully refilled, because their builders take the active flag and draw a caret from it;
    /// other rows just hide their caret.
    /// </summary>
    private void ApplyActiveLineChrome(int previousIndex, int currentIndex)
    {
        if (_vm == null) return;

        if (previousIndex != currentIndex &&
            _lineBordersByIndex.TryGetValue(previousIndex, out var prev))
        {
            ApplyLineBorderChrome(prev, previousIndex, false);
            if (_formulaRenderersByLine.TryGetValue(previousIndex, out var prevFormula))
                prevFormula.IsActiveLine = false;
            // Graph, text and separator rows rebuild on blur; other rows just hide their caret.
            if (_vm.Lines.Count > previousIndex && _vm.Lines[previousIndex].HasGraph && _contentStacksByLine.ContainsKey(previousIndex))
                RefreshLineContent(previousIndex);
            else if (_vm.Lines.Count > previousIndex &&
                     (_vm.Lines[previousIndex].IsText || _vm.Lines[previousIndex].IsSeparator) &&
                     _contentStacksByLine.ContainsKey(previousIndex))
                RefreshLineContent(previousIndex);
            else if (_textCaretsByLine.TryGetValue(previousIndex, out var prevCaret))
                prevCaret.IsVisible = false;
        }

        // hasTarget also checks bounds, so a stale currentIndex beyond the line count restyles
        // nothing.
        var hasTarget = _vm.HasLineSelection && currentIndex >= 0 && currentIndex < _vm.Lines.Count;
        if (hasTarget && _lineBordersByIndex.TryGetValue(currentIndex, out var cur))
            ApplyLineBorderChrome(cur, currentIndex, true);
        if (hasTarget && _formulaRenderersByLine.TryGetValue(currentIndex, out var curFormula))
        {
            curFormula.IsActiveLine = true;
            // Raising Revision gives the renderer a new value, so its content is refreshed even
            // when the node is unchanged.
            curFormula.Revision++;
        }
        // Only the first matching branch runs. Graph rows are refilled; otherwise a text-caret
        // editor only refreshes the caret; otherwise a formula row that has a content stack but no
        // registered renderer is refilled so that it gets one.
        if (hasTarget && _vm.Lines[currentIndex].HasGraph && _contentStacksByLine.ContainsKey(currentIndex))
            RefreshLineContent(currentIndex);
        else if (hasTarget && _vm.Editor.UsesTextCaret)
            RefreshActiveTextCaretPresentation();
        else if (hasTarget &&
                 currentIndex >= 0 && currentIndex < _vm.Lines.Count &&
                 _vm.Lines[currentIndex].IsFormula &&
                 _contentStacksByLine.ContainsKey(currentIndex) &&
                 !_formulaRenderersByLine.ContainsKey(currentIndex))
            RefreshLineContent(currentIndex);
        else if (!hasTarget && currentIndex >= 0 && _textCaretsByLine.TryGetValue(currentIndex, out var oldCaret))
            oldCaret.IsVisible = false;
    }

    /// <summary>
    /// It does nothing unless the index is within the lines and a content stack was registered for
    /// it, so placeholder rows are never refilled. The active state is worked out again here rather
    /// than passed in.
    /// </summary>
    private void RefreshLineContent(int lineIndex)
    {
        if (_vm == null || lineIndex < 0 || lineIndex >= _vm.Lines.Count)
            return;
        if (!_contentStacksByLine.TryGetValue(lineIndex, out var contentStack))
            return;
        FillLineContentStack(contentStack, lineIndex);
        if (_lineBordersByIndex.TryGetValue(lineIndex, out var border))
        {
            var editorCaretOnLine = _vm.HasLineSelection && lineIndex == _vm.Editor.Document.ActiveLineIndex;
            ApplyLineBorderChrome(border, lineIndex, editorCaretOnLine);
        }
    }

    /// <summary>
    /// The new line must already be in _vm.Lines at this index. Example: with 5 rows, inserting at
    /// 2 moves map keys 2..4 to 3..5 before the new row is built at 2. It returns whether the
    /// border map now has one entry per line.
    /// </summary>
    private bool InsertLineVisual(int index)
    {
        if (_vm == null)
            return false;
        var container = this.FindControl<StackPanel>("SheetLines");
        if (container == null)
            return false;

        // Spacers are removed first so that container child positions equal line indices.
        RemoveSheetVisualSpacers(container, null);

        // An index equal to the child count is allowed, which appends the row at the end.
        if (index < 0 || index > container.Children.Count || index >= _vm.Lines.Count)
            return false;

        ShiftLineMaps(index, +1);
        var border = BuildSheetLineBorder(index);
        container.Children.Insert(index, border);
        return _lineBordersByIndex.Count == _vm.Lines.Count;
    }

    /// <summary>
    /// The child and its map entries are removed first, and then every key above is moved down one.
    /// Like insertion, it returns whether the border count matches the line count.
    /// </summary>
    private bool RemoveLineVisual(int index)
    {
        if (_vm == null)
            return false;
        var container = this.FindControl<StackPanel>("SheetLines");
        if (container == null)
            return false;

        RemoveSheetVisualSpacers(container, null);

        if (index < 0 || index >= container.Children.Count)
            return false;

        container.Children.RemoveAt(index);
        RemoveLineMapsAt(index);
        // The entries at index are already gone, so this moves index+1 to index, index+2 to
        // index+1, and so on.
        ShiftLineMaps(index, -1);
        return _lineBordersByIndex.Count == _vm.Lines.Count;
    }

    private void RemoveLineMapsAt(int index)
    {
        _lineBordersByIndex.Remove(index);
        _formulaRenderersByLine.Remove(index);
        _contentStacksByLine.Remove(index);
        _textBlocksByLine.Remove(index);
        _textHostsByLine.Remove(index);
        _textCaretsByLine.Remove(index);
        _lineKindMarksByIndex.Remove(index);
    }

    /// <summary>
    /// After re-keying, it rewrites the int Tags on borders, the rail's reorder handle, text hosts,
    /// and any int-tagged control nested in content stacks, so that event handlers reading Tag see
    /// the new position.
    /// </summary>
    private void ShiftLineMaps(int fromIndex, int delta)
    {
        ShiftDict(_lineBordersByIndex, fromIndex, delta, updateBorderTag: true);
        ShiftDict(_formulaRenderersByLine, fromIndex, delta, updateBorderTag: false);
        ShiftDict(_contentStacksByLine, fromIndex, delta, updateBorderTag: false);
        ShiftDict(_textBlocksByLine, fromIndex, delta, updateBorderTag: false);
        ShiftDict(_textHostsByLine, fromIndex, delta, updateBorderTag: false);
        ShiftDict(_textCaretsByLine, fromIndex, delta, updateBorderTag: false);
        ShiftDict(_lineKindMarksByIndex, fromIndex, delta, updateBorderTag: false);

        foreach (var (index, border) in _lineBordersByIndex)
        {
            border.Tag = index;
            // Children[0] is the section rail, because BuildSheetLineBorder adds it to the row
            // first.
            if (border.Child is DockPanel row && row.Children.Count > 0)
                TagReorderChrome(row.Children[0], index);
        }
        foreach (var (index, host) in _textHostsByLine)
            host.Tag = index;
        foreach (var (index, stack) in _contentStacksByLine)
            UpdateNestedLineTags(stack, index);
    }

    /// <summary>
    /// It goes down through panels and stops at the first control on each branch that has an int
    /// Tag. The rail itself has no Tag, so the search reaches the handle inside it.
    /// </summary>
    private static void TagReorderChrome(Control node, int index)
    {
        if (node.Tag is int)
        {
            node.Tag = index;
            return;
        }

        if (node is Panel panel)
        {
            foreach (var child in panel.Children)
            {
                if (child is Control c)
                    TagReorderChrome(c, index);
            }
        }
    }

    /// <summary>
    /// It only goes into Panel children. A control held as a Border's Child is not visited, and
    /// Tags that are not ints are left alone.
    /// </summary>
    private static void UpdateNestedLineTags(Panel root, int lineIndex)
    {
        foreach (var child in root.Children)
        {
            if (child is Control c && c.Tag is int)
                c.Tag = lineIndex;
            if (child is Panel p)
                UpdateNestedLineTags(p, lineIndex);
        }
    }

    /// <summary>
    /// Keys at or after fromIndex are moved in an order that never overwrites a pending key:
    /// descending when moving up, ascending when moving down. Example: moving up by 1 handles 4→5
    /// before 3→4.
    /// </summary>
    private static void ShiftDict<T>(Dictionary<int, T> map, int fromIndex, int delta, bool updateBorderTag)
    {
        var keys = delta > 0
            ? map.Keys.Where(k => k >= fromIndex).OrderByDescending(k => k).ToList()
            : map.Keys.Where(k => k >= fromIndex).OrderBy(k => k).ToList();
        foreach (var oldKey in keys)
        {
            var value = map[oldKey];
            map.Remove(oldKey);
            var newKey = oldKey + delta;
            // A key that would go below zero is dropped rather than kept.
            if (newKey < 0)
                continue;
            map[newKey] = value;
            if (updateBorderTag && value is Border b)
                b.Tag = newKey;
        }
    }


    /// <summary>
    /// A graph is editable only if it has a draw scene or an imported image; null is not editable.
    /// </summary>
    private static bool IsEditableSheetGraph(EmbeddedGraph? graph) =>
        graph != null && (graph.HasDrawScene || graph.HasImportedImage);

    /// <summary>
    /// The border's int Tag is preferred over the fallback index. rowIndex is set even when the
    /// result is false, including when the index is out of range.
    /// </summary>
    private bool TryGetEditableSheetGraphLine(Border border, int fallbackLineIndex, out int rowIndex)
    {
        rowIndex = border.Tag is int tagRow ? tagRow : fallbackLineIndex;
        if (_vm == null || rowIndex < 0 || rowIndex >= _vm.Editor.Document.Lines.Count)
            return false;

        return IsEditableSheetGraph(_vm.Editor.Document.Lines[rowIndex].Graph);
    }

}
