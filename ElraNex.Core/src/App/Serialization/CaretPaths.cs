namespace App.Serialization;

using ElraNex.Core.Editing;
using ElraNex.Core.Model;

/// <summary>
/// Provides structural path helpers for formula carets.
/// </summary>
internal static class CaretPaths
{
    /// <summary>
    /// Gets the relative structural path from the root formula to the supplied slot.
    /// </summary>
    /// <param name="root">The root formula slot.</param>
    /// <param name="caret">The caret position whose path is required.</param>
    /// <returns>The flattened relative path.</returns>
    public static int[] CaretToPath(RowNode root, CaretPosition caret)
    {
        // Walks upward from the caret's slot, adding the slot index within the owning structure,
        // then that structure's index in its parent row.
        var path = new List<int>();
        RowNode? current = caret.Slot;
        while (!ReferenceEquals(current, root))
        {
            MathNode? ownerStructure = SlotNavigator.OwningStructure(current);
            // A failed lookup stops the walk, leaving only the levels gathered so far, possibly an
            // odd count.
            if (ownerStructure is null)
            {
                break;
            }

            var slotIndex = SlotNavigator.SlotIndex(ownerStructure, current);
            if (slotIndex < 0)
            {
                break;
            }

            path.Add(slotIndex);
            if (ownerStructure.Parent is not RowNode owningRow)
            {
                break;
            }

            var childIndex = SlotNavigator.IndexInParent(owningRow, ownerStructure);
            if (childIndex < 0)
            {
                break;
            }

            path.Add(childIndex);
            current = owningRow;
        }

        // Reversal gives root-first pairs of child index and slot index. Example: slot 1 of root
        // child 3 collects [1, 3] and returns [3, 1].
        path.Reverse();
        return path.ToArray();
    }

    /// <summary>
    /// Restores the structural path from the supplied root and caret index.
    /// </summary>
    /// <param name="root">The root formula slot.</param>
    /// <param name="path">The flattened relative path.</param>
    /// <param name="caretIndex">The caret index inside the restored slot.</param>
    /// <returns>The restored caret position.</returns>
    public static CaretPosition PathToCaret(RowNode root, int[] path, int caretIndex)
    {
        if (path.Length == 0)
        {
            return new CaretPosition(root, caretIndex);
        }

        MathNode current = root;
        for (var index = 0; index < path.Length; index += 2)
        {
            if (current is not RowNode ownerRow)
            {
                break;
            }

            var childIndex = path[index];
            // An out-of-range index falls back to the root start, discarding caretIndex.
            if ((childIndex < 0) || (childIndex >= ownerRow.Children.Count))
            {
                return new CaretPosition(root, 0);
            }

            current = ownerRow.Children[childIndex];
            // An odd-length path ends on a child node, kept below only if it is a row.
            if (index + 1 == path.Length)
            {
                break;
            }

            var slotIndex = path[index + 1];
            IReadOnlyList<RowNode> slots = SlotNavigator.StructureSlots(current);
            if ((slotIndex < 0) || (slotIndex >= slots.Count))
            {
                return new CaretPosition(root, 0);
            }

            current = slots[slotIndex];
        }

        return current is RowNode rowNode
            ? new CaretPosition(rowNode, caretIndex)
            : new CaretPosition(root, 0);
    }
}
