using ElraNex.Core.Model;
using ElraNex.Core.Persistence;

namespace ElraNex.Core.Editing;

public sealed partial class FormulaEditor
{
    public bool CanMoveActiveLineUp => ActivePosition.Band > 0;

    public bool CanMoveActiveLineDown => ActivePosition.Band < _document.Bands.Count - 1;

    /// <summary>Selects a line; <paramref name="caretIndex"/> -1 puts the caret at the end.</summary>
    public void FocusLine(int index, int caretIndex)
    {
        if (index < 0 || index >= _document.Lines.Count)
            return;
        var lineChanged = index != _document.ActiveLineIndex;
        _document.ActiveLineIndex = index;
        PlaceCaretInActiveLine(atEnd: caretIndex < 0);
        if (caretIndex > 0)
        {
            var line = _document.ActiveLine;
            if (line.IsFormula)
                _caret = new CaretPosition(line.Content, Math.Min(caretIndex, line.Content.Children.Count));
            else
                _textCaret = Math.Min(caretIndex, line.Text?.Length ?? 0);
        }

        if (lineChanged)
            RaiseActiveLineChanged();
        else
            RaiseCaretChanged();
    }

    /// <summary>A new empty formula line below the active line's band.</summary>
    public void NewLine()
    {
        var before = BeginEdit();
        InsertBandAfterActive(new DocumentLine());
        CommitEdit(before);
    }

    /// <summary>A new empty formula line at the end of the sheet.</summary>
    public void NewLineAtEnd()
    {
        var before = BeginEdit();
        _document.InsertBand(_document.Bands.Count, new DocumentBand(new DocumentLine()));
        SetActiveLine(_document.Lines.Count - 1, atEnd: true);
        CommitEdit(before);
    }

    /// <summary>A new empty formula cell beside the active line; false when its band is full.</summary>
    public bool NewColumn()
    {
        if (!_document.CanInsertCellAfter(_document.ActiveLineIndex))
            return false;
        var (band, cell) = ActivePosition;
        var before = BeginEdit();
        _document.InsertCellAfter(band, cell, new DocumentLine());
        SetActiveLine(_document.ToFlatIndex(band, cell + 1), atEnd: true);
        CommitEdit(before);
        return true;
    }

    public void InsertTextLine()
    {
        var before = BeginEdit();
        InsertBandAfterActive(DocumentLine.CreateText());
        CommitEdit(before);
    }

    public void InsertSeparatorLine()
    {
        var before = BeginEdit();
        InsertBandAfterActive(DocumentLine.CreateSeparator());
        CommitEdit(before);
    }

    /// <summary>A formula line: an empty text line becomes one, otherwise one is added below.</summary>
    public void InsertFormulaLine()
    {
        var before = BeginEdit();
        if (_document.ActiveLine.IsText && IsEmptyForOcrInsert(_document.ActiveLine))
            ReplaceActiveLine(new DocumentLine());
        else
            InsertBandAfterActive(new DocumentLine());
        CommitEdit(before);
    }

    /// <summary>Turns the active line into a text line: an empty formula line in place, otherwise a new text line below.</summary>
    public void EnsureActiveLineIsText()
    {
        if (_document.ActiveLine.IsText)
            return;
        var before = BeginEdit();
        if (IsEmptyForOcrInsert(_document.ActiveLine))
            ReplaceActiveLine(DocumentLine.CreateText());
        else
            InsertBandAfterActive(DocumentLine.CreateText());
        CommitEdit(before);
    }

    /// <summary>Copies the active line onto a new line right below it.</summary>
    public bool DuplicateLine() => DuplicateLine(_document.ActiveLineIndex);

    public bool DuplicateLine(int lineIndex)
    {
        if (lineIndex < 0 || lineIndex >= _document.Lines.Count)
            return false;
        var before = BeginEdit();
        var copy = CloneLine(_document.Lines[lineIndex]);
        var (band, _) = _document.FromFlatIndex(lineIndex);
        _document.InsertBand(band + 1, new DocumentBand(copy));
        SetActiveLine(_document.ToFlatIndex(band + 1, 0), atEnd: true);
        CommitEdit(before);
        return true;
    }

    /// <summary>
    /// Removes the active line and activates the one that takes its place. The only line of a sheet
    /// is emptied instead; false when it already is an empty formula line.
    /// </summary>
    public bool DeleteActiveLine()
    {
        var index = _document.ActiveLineIndex;
        if (_document.Lines.Count == 1)
        {
            var line = _document.ActiveLine;
            if (line.IsFormula && line.Graph is null && line.Content.IsEmpty)
                return false;
            var only = BeginEdit();
            ReplaceActiveLine(new DocumentLine());
            CommitEdit(only);
            return true;
        }

        var before = BeginEdit();
        _document.RemoveLine(index);
        SetActiveLine(Math.Min(index, _document.Lines.Count - 1), atEnd: true);
        CommitEdit(before);
        return true;
    }

    public bool MoveActiveLineUp() => MoveActiveBand(-1);

    public bool MoveActiveLineDown() => MoveActiveBand(1);

    /// <summary>
    /// Moves a line so it stands before the line now at <paramref name="insertBefore"/>
    /// (<c>Lines.Count</c> for the end). A column cell leaves its band and becomes a band of its own.
    /// </summary>
    public bool MoveLine(int fromIndex, int insertBefore)
    {
        var count = _document.Lines.Count;
        if (fromIndex < 0 || fromIndex >= count || insertBefore < 0 || insertBefore > count)
            return false;
        var (fromBand, fromCell) = _document.FromFlatIndex(fromIndex);
        var targetBand = insertBefore == count ? _document.Bands.Count : _document.FromFlatIndex(insertBefore).BandIndex;
        var alone = _document.Bands[fromBand].Count == 1;
        if (alone && (targetBand == fromBand || targetBand == fromBand + 1))
            return false;

        var before = BeginEdit();
        var line = _document.Lines[fromIndex];
        if (alone)
        {
            _document.RemoveBandAt(fromBand);
            if (targetBand > fromBand)
                targetBand--;
        }
        else
        {
            _document.Bands[fromBand].RemoveCell(fromCell);
            // Dropped further along its own band, the cell lands just after that band.
            if (targetBand == fromBand && insertBefore > fromIndex)
                targetBand++;
        }

        _document.InsertBand(targetBand, new DocumentBand(line));
        SetActiveLine(_document.ToFlatIndex(targetBand, 0), atEnd: true);
        CommitEdit(before);
        return true;
    }

    /// <summary>Puts a graph line below the active line, or in place of an empty active line.</summary>
    public void InsertGraphAfterActive(EmbeddedGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        var before = BeginEdit();
        var line = DocumentLine.CreateGraph(graph);
        if (IsEmptyForOcrInsert(_document.ActiveLine))
            ReplaceActiveLine(line);
        else
            InsertBandAfterActive(line);
        CommitEdit(before);
    }

    /// <summary>Replaces the graph of a graph line with a new line holding <paramref name="graph"/>.</summary>
    public bool ReplaceGraph(int lineIndex, EmbeddedGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);
        if (lineIndex < 0 || lineIndex >= _document.Lines.Count || !_document.Lines[lineIndex].HasGraph)
            return false;
        var before = BeginEdit();
        var (band, cell) = _document.FromFlatIndex(lineIndex);
        _document.ReplaceCell(band, cell, DocumentLine.CreateGraph(graph));
        if (lineIndex == _document.ActiveLineIndex)
            PlaceCaretInActiveLine(atEnd: true);
        CommitEdit(before);
        return true;
    }

    /// <summary>
    /// The line of a sign chart being edited: the line holding that very graph, else the first whose
    /// chart scene equals <paramref name="sceneJson"/>; -1 when neither is left.
    /// </summary>
    public int FindSignChartLine(EmbeddedGraph? graph, string? sceneJson)
    {
        var lines = _document.Lines;
        if (graph is not null)
        {
            for (var i = 0; i < lines.Count; i++)
            {
                if (ReferenceEquals(lines[i].Graph, graph))
                    return i;
            }
        }

        if (sceneJson is not null)
        {
            for (var i = 0; i < lines.Count; i++)
            {
                if (lines[i].Graph is { HasSignChartScene: true } g && string.Equals(g.SignChartSceneJson, sceneJson, StringComparison.Ordinal))
                    return i;
            }
        }

        return -1;
    }

    public void SetGraphDisplayWidth(int lineIndex, double widthPx)
    {
        if (lineIndex < 0 || lineIndex >= _document.Lines.Count || _document.Lines[lineIndex].Graph is not { } graph)
            return;
        var width = EmbeddedGraph.NormalizeDisplayWidthPx(widthPx);
        if (graph.DisplayWidthPx is { } current && Math.Abs(current - width) < 0.5)
            return;
        var before = BeginEdit();
        graph.DisplayWidthPx = width;
        CommitEdit(before);
    }

    /// <summary>Makes an empty line the target of an OCR result: the active line when it is empty, else a new one below.</summary>
    public void PrepareOcrInsertTarget()
    {
        if (IsEmptyForOcrInsert(_document.ActiveLine))
            return;
        NewLine();
    }

    /// <summary>Makes the last line, or a new line at the end, the empty target of dropped content.</summary>
    public void PrepareDropInsertTargetAtEnd()
    {
        var last = _document.Lines.Count - 1;
        if (IsEmptyForOcrInsert(_document.Lines[last]))
        {
            FocusLine(last, -1);
            return;
        }

        NewLineAtEnd();
    }

    private bool MoveActiveBand(int delta)
    {
        var (band, cell) = ActivePosition;
        var target = band + delta;
        if (target < 0 || target >= _document.Bands.Count)
            return false;
        var before = BeginEdit();
        _document.MoveBand(band, target);
        _document.ActiveLineIndex = _document.ToFlatIndex(target, cell);
        CommitEdit(before);
        return true;
    }

    /// <summary>Adds a line as a band of its own below the active band and activates it.</summary>
    private void InsertBandAfterActive(DocumentLine line)
    {
        var band = ActivePosition.Band;
        _document.InsertBand(band + 1, new DocumentBand(line));
        SetActiveLine(_document.ToFlatIndex(band + 1, 0), atEnd: true);
    }

    private void ReplaceActiveLine(DocumentLine line)
    {
        var (band, cell) = ActivePosition;
        _document.ReplaceCell(band, cell, line);
        PlaceCaretInActiveLine(atEnd: true);
    }

    /// <summary>A deep copy: the formula tree, the runs and the graph are the copy's own.</summary>
    private static DocumentLine CloneLine(DocumentLine line)
    {
        var graph = line.Graph is { } g
            ? new EmbeddedGraph(g.Expression, g.XMin, g.XMax, g.YMin, g.YMax, g.ImagePng, g.DisplayWidthPx, g.SceneJson)
            : null;
        return new DocumentLine
        {
            Kind = line.Kind,
            Content = CloneRow(line.Content),
            Text = line.Text?.Clone(),
            Graph = graph,
        };
    }

    private static RowNode CloneRow(RowNode row) =>
        ElraNexDocumentSerializer.ToRowNode(ElraNexDocumentSerializer.ToNodeDto(row));

    private static MathNode CloneNode(MathNode node) =>
        ElraNexDocumentSerializer.FromNodeDto(ElraNexDocumentSerializer.ToNodeDto(node));
}
