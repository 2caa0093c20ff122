using ElraNex.Core.Model;

namespace ElraNex.Core.Editing;

/// <summary>
/// Finds the structure that owns a slot and the slots of a structure, in reading order. A row
/// nested directly in a row (a template placeholder) is its own structure with itself as its slot.
/// </summary>
public static class SlotNavigator
{
    /// <summary>The structure whose slot this row is, or null for a root row.</summary>
    public static MathNode? OwningStructure(RowNode? slot) => slot?.Parent is RowNode ? slot : slot?.Parent;

    public static IReadOnlyList<RowNode> StructureSlots(MathNode structure) =>
        structure is RowNode row ? row.Parent is RowNode ? [row] : [] : structure.GetChildren().OfType<RowNode>().ToList();

    /// <summary>Position of a slot among its structure's slots; -1 when it is not one of them.</summary>
    public static int SlotIndex(MathNode structure, RowNode slot)
    {
        var slots = StructureSlots(structure);
        for (var i = 0; i < slots.Count; i++)
        {
            if (ReferenceEquals(slots[i], slot))
                return i;
        }
        return -1;
    }

    /// <summary>Position of a node in a row; -1 when it is not a child of that row.</summary>
    public static int IndexInParent(RowNode row, MathNode child)
    {
        for (var i = 0; i < row.Children.Count; i++)
        {
            if (ReferenceEquals(row.Children[i], child))
                return i;
        }
        return -1;
    }
}
