/*
 * Keeps a band's cells in a list that never becomes empty: both constructors leave at least one
 * cell, and RemoveCell refuses to drop the last one.
 */
namespace ElraNex.Core.Model;

/// <summary>
/// One ordered row band of one or more cells.
/// </summary>
public sealed class DocumentBand
{
   public const int MaxCellCount = 3;

   private readonly List<DocumentLine> _cells;

   /// <summary>
   /// With no argument, the band starts with one new empty line, so Count is 1.
   /// </summary>
   public DocumentBand(DocumentLine? first = null) => _cells = [first ?? new DocumentLine()];

   /// <param name="cells">One or more lines (ownership transfers).</param>
   public DocumentBand(IEnumerable<DocumentLine> cells)
   {
      ArgumentNullException.ThrowIfNull(cells);
      _cells = [];
      foreach (DocumentLine cell in cells)
      {
         ArgumentNullException.ThrowIfNull(cell);
         _cells.Add(cell);
      }

      // The check follows the loop because the sequence's length is known only after enumerating
      // it.
      if (_cells.Count == 0)
      {
         throw new ArgumentException("A band must have at least one cell.", nameof(cells));
      }
   }

   public IReadOnlyList<DocumentLine> Cells => _cells;

   public int Count => _cells.Count;

   public DocumentLine this[int index] => _cells[index];

   internal DocumentLine InsertAfter(int cellIndex, DocumentLine line)
   {
      if (cellIndex < 0 || cellIndex >= _cells.Count)
      {
         throw new ArgumentOutOfRangeException(nameof(cellIndex));
      }

      ArgumentNullException.ThrowIfNull(line);
      // Inserting at cellIndex + 1 puts the line right after that cell; with cellIndex 0 it
      // becomes the second cell.
      _cells.Insert(cellIndex + 1, line);
      return line;
   }

   internal void ReplaceAt(int cellIndex, DocumentLine line)
   {
      if (cellIndex < 0 || cellIndex >= _cells.Count)
      {
         throw new ArgumentOutOfRangeException(nameof(cellIndex));
      }

      ArgumentNullException.ThrowIfNull(line);
      _cells[cellIndex] = line;
   }

   internal bool RemoveCell(int cellIndex)
   {
      // Returns false instead of throwing for a bad index, and also when only one cell remains.
      if (cellIndex < 0 || cellIndex >= _cells.Count || _cells.Count <= 1)
      {
         return false;
      }

      _cells.RemoveAt(cellIndex);
      return true;
   }
}
