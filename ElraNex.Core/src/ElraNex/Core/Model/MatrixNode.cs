namespace ElraNex.Core.Model;

/// <summary>A grid of cells between two delimiters; an equation system is one column with '{' and '.'.</summary>
public sealed class MatrixNode : MathNode
{
    private readonly RowNode[] _cells;

    public MatrixNode(int rows, int cols, char open, char close)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(rows, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(cols, 1);
        Rows = rows;
        Cols = cols;
        Open = open;
        Close = close;
        _cells = new RowNode[rows * cols];
        for (var i = 0; i < _cells.Length; i++)
            _cells[i] = new RowNode { Parent = this };
    }

    public int Rows { get; }
    public int Cols { get; }
    public char Open { get; }
    public char Close { get; }

    public RowNode Cell(int row, int col) => _cells[row * Cols + col];

    /// <summary>Cells row by row.</summary>
    public override IEnumerable<MathNode> GetChildren() => _cells;
}
