namespace ElraNex.Core.Model;

/// <summary>
/// A sheet: bands of up to <see cref="DocumentBand.MaxCellCount"/> side-by-side lines (columns).
/// <see cref="Lines"/> is the flat reading order, band by band, cell by cell.
/// </summary>
public sealed class MathDocument
{
    private readonly List<DocumentBand> _bands = [new DocumentBand()];
    private int _activeLineIndex;

    public DocumentMetadata Metadata { get; set; } = new();

    public IReadOnlyList<DocumentBand> Bands => _bands;

    public IReadOnlyList<DocumentLine> Lines => _bands.SelectMany(b => b.Cells).ToList();

    public int ActiveLineIndex
    {
        get => Math.Clamp(_activeLineIndex, 0, Lines.Count - 1);
        set => _activeLineIndex = Math.Clamp(value, 0, Lines.Count - 1);
    }

    public DocumentLine ActiveLine => Lines[ActiveLineIndex];

    /// <summary>The band that holds the active line.</summary>
    public int ActiveBandIndex => FromFlatIndex(ActiveLineIndex).BandIndex;

    /// <summary>Flat line index of a band cell.</summary>
    public int ToFlatIndex(int bandIndex, int cellIndex)
    {
        var index = 0;
        for (var b = 0; b < bandIndex; b++)
            index += _bands[b].Count;
        return index + cellIndex;
    }

    /// <summary>Band and cell of a flat line index.</summary>
    public (int BandIndex, int CellIndex) FromFlatIndex(int flatIndex)
    {
        for (var b = 0; b < _bands.Count; b++)
        {
            if (flatIndex < _bands[b].Count)
                return (b, flatIndex);
            flatIndex -= _bands[b].Count;
        }
        throw new ArgumentOutOfRangeException(nameof(flatIndex));
    }

    /// <summary>Replaces every band (at least one); used when a document is loaded.</summary>
    public void SetBands(IEnumerable<DocumentBand> bands)
    {
        var list = bands.ToList();
        if (list.Count == 0)
            list.Add(new DocumentBand());
        _bands.Clear();
        _bands.AddRange(list);
        ActiveLineIndex = _activeLineIndex;
    }

    public void InsertBand(int bandIndex, DocumentBand band) => _bands.Insert(bandIndex, band);

    public void RemoveBandAt(int bandIndex)
    {
        if (_bands.Count > 1)
            _bands.RemoveAt(bandIndex);
        ActiveLineIndex = _activeLineIndex;
    }

    public void MoveBand(int from, int to)
    {
        var band = _bands[from];
        _bands.RemoveAt(from);
        _bands.Insert(to, band);
    }

    /// <summary>True when the band of a line has room for another column.</summary>
    public bool CanInsertCellAfter(int flatIndex) => _bands[FromFlatIndex(flatIndex).BandIndex].Count < DocumentBand.MaxCellCount;

    /// <summary>Adds a column beside a cell; false when the band is full.</summary>
    public bool InsertCellAfter(int bandIndex, int cellIndex, DocumentLine line)
    {
        if (_bands[bandIndex].Count >= DocumentBand.MaxCellCount)
            return false;
        _bands[bandIndex].InsertAfter(cellIndex, line);
        return true;
    }

    public void ReplaceCell(int bandIndex, int cellIndex, DocumentLine line) => _bands[bandIndex].ReplaceAt(cellIndex, line);

    /// <summary>Removes a column; the last cell of a band removes the band instead.</summary>
    public void RemoveLine(int flatIndex)
    {
        var (band, cell) = FromFlatIndex(flatIndex);
        if (!_bands[band].RemoveCell(cell))
            RemoveBandAt(band);
        ActiveLineIndex = _activeLineIndex;
    }
}
