using ElraNex.Core.Model;

namespace ElraNex.Core.Editing;

/// <summary>A caret inside a formula: before child <see cref="Index"/> of the row <see cref="Slot"/>.</summary>
public readonly record struct CaretPosition(RowNode Slot, int Index);
