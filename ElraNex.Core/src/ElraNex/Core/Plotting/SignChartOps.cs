/*
 * Implements sign-chart edits as pure functions. Each public method takes a SignChartScene and
 * returns a new scene, or the same instance when an index is out of range. A scene holds zeros,
 * one interval sign per gap (zero count + 1) and one column mark per zero, for every factor row
 * and for the product row. Adding, removing or moving a zero must insert, remove or reorder the
 * matching entries in all rows together, which the private Insert, Remove and Remap helpers do.
 * Each method also chooses what the returned scene marks as selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraNex.Core.Plotting;

public static class SignChartOps
{
    /// <summary>
    /// Steps an interval sign Empty → Plus → Minus → Empty; any value other than Empty or Plus maps
    /// to Empty.
    /// </summary>
    public static SignMark Cycle(SignMark mark) => mark switch
    {
        SignMark.Empty => SignMark.Plus,
        SignMark.Plus => SignMark.Minus,
        _ => SignMark.Empty
    };

    /// <summary>
    /// Steps a column mark Empty → Filled → Hollow → Empty; any value other than Empty or Filled
    /// maps to Empty.
    /// </summary>
    public static SignColumnMark Cycle(SignColumnMark mark) => mark switch
    {
        SignColumnMark.Empty => SignColumnMark.Filled,
        SignColumnMark.Filled => SignColumnMark.Hollow,
        _ => SignColumnMark.Empty
    };

    /// <summary>
    /// Only Hollow gives a hollow mark; every other style gives Filled.
    /// </summary>
    public static SignColumnMark FromZeroStyle(SignZeroStyle style)
        => style == SignZeroStyle.Hollow ? SignColumnMark.Hollow : SignColumnMark.Filled;

    /// <summary>
    /// Inserts a zero at its sorted place and opens a new Empty gap and an Empty column in every
    /// row at that place, selecting the new zero.
    /// </summary>
    public static SignChartScene AddZero(
        SignChartScene scene,
        double position,
        SignZeroStyle style,
        string? label = null)
    {
        ArgumentNullException.ThrowIfNull(scene);

        var zeros = scene.Zeros.ToList();
        // The count of zeros at or left of the clamped position is the new zero's index only while
        // Zeros is ordered by position. A zero at an equal position ends up after the existing
        // one.
        var insertAt = zeros.Count(zero => zero.Position <= Math.Clamp(position, 0.02, 0.98));
        zeros.Insert(insertAt, new SignChartZero(position, label ?? string.Empty, style));

        // InsertInterval puts Empty at index insertAt, so the gap left of the new zero starts
        // Empty and the gap to its right keeps the old sign. For example, zeros 0.3 and 0.7 with
        // signs [+, −, +] and a new zero at 0.5 give insertAt 1 and [+, Empty, −, +].
        var factors = scene.Factors
            .Select(factor => new SignChartFactor(factor.Label, InsertInterval(factor.IntervalSigns, insertAt), InsertColumn(factor.ColumnMarks, insertAt, SignColumnMark.Empty)))
            .ToList();

        var productSigns = InsertInterval(scene.ProductSigns, insertAt);
        var productColumnMarks = InsertColumn(scene.ProductColumnMarks, insertAt, SignColumnMark.Empty);
        return new SignChartScene(zeros, factors, productSigns, productColumnMarks, selectedZeroIndex: insertAt);
    }

    /// <summary>
    /// Appends a zero and then respaces all zeros evenly, so positions chosen earlier are
    /// discarded.
    /// </summary>
    public static SignChartScene AddZeroEquallySpaced(
        SignChartScene scene,
        SignZeroStyle style = SignZeroStyle.Filled,
        string? label = null)
    {
        ArgumentNullException.ThrowIfNull(scene);

        var zeros = scene.Zeros.ToList();
        // The new zero is last, so its Empty gap goes at the old zero count, just before the final
        // interval, which keeps its sign.
        var insertAt = zeros.Count;
        zeros.Add(new SignChartZero(0.5, label ?? string.Empty, style));

        // Space every zero so they divide [0, 1] into equal segments.
        var count = zeros.Count;
        for (var i = 0; i < count; i++)
        {
            // For three zeros this gives 0.25, 0.5 and 0.75, so neither end of [0, 1] is used.
            var targetPosition = (i + 1d) / (count + 1d);
            var z = zeros[i];
            z.Position = targetPosition;
            // The modified copy is written back so the change holds even when the element is a
            // value type.
            zeros[i] = z;
        }

        var factors = scene.Factors
            .Select(factor => new SignChartFactor(factor.Label, InsertInterval(factor.IntervalSigns, insertAt), InsertColumn(factor.ColumnMarks, insertAt, SignColumnMark.Empty)))
            .ToList();

        var productSigns = InsertInterval(scene.ProductSigns, insertAt);
        var productColumnMarks = InsertColumn(scene.ProductColumnMarks, insertAt, SignColumnMark.Empty);
        return new SignChartScene(zeros, factors, productSigns, productColumnMarks, selectedZeroIndex: insertAt);
    }

    /// <summary>
    /// Deletes a zero together with its column and one neighbouring gap in every row; an
    /// out-of-range index returns the scene unchanged.
    /// </summary>
    public static SignChartScene RemoveZero(SignChartScene scene, int index)
    {
        ArgumentNullException.ThrowIfNull(scene);

        if (index < 0 || index >= scene.Zeros.Count)
        {
            return scene;
        }

        var zeros = scene.Zeros.ToList();
        zeros.RemoveAt(index);

        var factors = scene.Factors
            .Select(factor => new SignChartFactor(factor.Label, RemoveInterval(factor.IntervalSigns, index), RemoveColumn(factor.ColumnMarks, index)))
            .ToList();

        // RemoveInterval drops the gap to the right of the removed zero, so the left gap's sign
        // covers the merged interval. For example, [+, −, +] with zero 0 removed becomes [+, +].
        var productSigns = RemoveInterval(scene.ProductSigns, index);
        var productColumnMarks = RemoveColumn(scene.ProductColumnMarks, index);
        // No selection is passed, so the new scene takes the constructor's defaults.
        return new SignChartScene(zeros, factors, productSigns, productColumnMarks);
    }

    /// <summary>
    /// Moving can change the zero's order, so Rebuild re-sorts the zeros and permutes every row to
    /// match. The moved zero's index in the result may differ from index.
    /// </summary>
    public static SignChartScene MoveZero(SignChartScene scene, int index, double newPosition)
    {
        ArgumentNullException.ThrowIfNull(scene);

        if (index < 0 || index >= scene.Zeros.Count)
        {
            return scene;
        }

        var zero = scene.Zeros[index];
        return Rebuild(scene, index, newPosition, zero.Label, zero.Style);
    }

    public static SignChartScene SetZeroLabel(SignChartScene scene, int index, string label)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (index < 0 || index >= scene.Zeros.Count)
        {
            return scene;
        }

        var zeros = scene.Zeros.ToList();
        var zero = zeros[index];
        // A blank or whitespace label keeps the old one; other labels are stored trimmed.
        zeros[index] = zero with { Label = string.IsNullOrWhiteSpace(label) ? zero.Label : label.Trim() };
        // Only the zero is replaced, so rows and the other selections carry over.
        return new SignChartScene(zeros, scene.Factors, scene.ProductSigns, scene.ProductColumnMarks, selectedZeroIndex: index,
            selectedFactorIndex: scene.SelectedFactorIndex, selectedIntervalIndex: scene.SelectedIntervalIndex, productSelected: scene.ProductSelected);
    }

    public static SignChartScene SetZeroStyle(SignChartScene scene, int index, SignZeroStyle style)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (index < 0 || index >= scene.Zeros.Count)
        {
            return scene;
        }

        var zeros = scene.Zeros.ToList();
        var zero = zeros[index];
        zeros[index] = zero with { Style = style };
        return new SignChartScene(zeros, scene.Factors, scene.ProductSigns, scene.ProductColumnMarks, selectedZeroIndex: index,
            selectedFactorIndex: scene.SelectedFactorIndex, selectedIntervalIndex: scene.SelectedIntervalIndex, productSelected: scene.ProductSelected);
    }

    public static SignChartScene CycleZeroStyle(SignChartScene scene, int index)
    {
        ArgumentNullException.ThrowIfNull(scene);

        if (index < 0 || index >= scene.Zeros.Count)
        {
            return scene;
        }

        var current = scene.Zeros[index].Style;
        // Toggles between Hollow and Filled; any non-Hollow style becomes Hollow.
        var next = current == SignZeroStyle.Hollow ? SignZeroStyle.Filled : SignZeroStyle.Hollow;
        return SetZeroStyle(scene, index, next);
    }

    public static SignChartScene AddFactor(SignChartScene scene, string? label = null)
    {
        ArgumentNullException.ThrowIfNull(scene);

        var factors = scene.Factors.ToList();
        // Default labels number from the new row count. The third factor gets "f₃", and from ten
        // on plain digits are used, such as "f10".
        var factorLabel = string.IsNullOrWhiteSpace(label) ? "f" + ToSubscript(factors.Count + 1) : label.Trim();
        // The new row is sized to the current gaps and zeros, all Empty; the product row is left
        // as it is.
        var intervalSigns = Enumerable.Repeat(SignMark.Empty, scene.IntervalCount).ToArray();
        var columnMarks = Enumerable.Repeat(SignColumnMark.Empty, scene.Zeros.Count).ToArray();

        factors.Add(new SignChartFactor(factorLabel, intervalSigns, columnMarks));
        return new SignChartScene(scene.Zeros, factors, scene.ProductSigns, scene.ProductColumnMarks,
            selectedZeroIndex: scene.SelectedZeroIndex,
            selectedFactorIndex: factors.Count - 1,
            selectedIntervalIndex: 0);
    }

    public static SignChartScene RemoveFactor(SignChartScene scene, int index)
    {
        ArgumentNullException.ThrowIfNull(scene);

        // The last remaining factor is never removed.
        if (scene.Factors.Count <= 1 || index < 0 || index >= scene.Factors.Count)
        {
            return scene;
        }

        var factors = scene.Factors.ToList();
        factors.RemoveAt(index);
        return new SignChartScene(scene.Zeros, factors, scene.ProductSigns, scene.ProductColumnMarks);
    }

    public static SignChartScene SetFactorLabel(SignChartScene scene, int index, string label)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (index < 0 || index >= scene.Factors.Count)
        {
            return scene;
        }

        var factors = scene.Factors.ToList();
        factors[index] = new SignChartFactor(string.IsNullOrWhiteSpace(label) ? factors[index].Label : label.Trim(),
            factors[index].IntervalSigns, factors[index].ColumnMarks);
        // Selecting the renamed factor clears any product-row selection.
        return new SignChartScene(scene.Zeros, factors, scene.ProductSigns, scene.ProductColumnMarks,
            selectedZeroIndex: scene.SelectedZeroIndex, selectedFactorIndex: index,
            selectedIntervalIndex: scene.SelectedIntervalIndex, productSelected: false);
    }

    public static SignChartScene CycleFactorCell(SignChartScene scene, int factorIndex, int intervalIndex)
    {
        ArgumentNullException.ThrowIfNull(scene);

        // Both indices are checked, and an out-of-range cell leaves the scene unchanged.
        if (factorIndex < 0 || factorIndex >= scene.Factors.Count || intervalIndex < 0 || intervalIndex >= scene.IntervalCount)
        {
            return scene;
        }

        var factors = scene.Factors.ToList();
        var signs = factors[factorIndex].IntervalSigns.ToArray();
        signs[intervalIndex] = Cycle(signs[intervalIndex]);
        factors[factorIndex] = new SignChartFactor(factors[factorIndex].Label, signs, factors[factorIndex].ColumnMarks);

        // Selects the edited cell and deselects the product row; the zero selection falls to the
        // constructor default.
        return new SignChartScene(scene.Zeros, factors, scene.ProductSigns, scene.ProductColumnMarks,
            selectedFactorIndex: factorIndex,
            selectedIntervalIndex: intervalIndex,
            productSelected: false);
    }

    public static SignChartScene CycleProductCell(SignChartScene scene, int intervalIndex)
    {
        ArgumentNullException.ThrowIfNull(scene);

        if (intervalIndex < 0 || intervalIndex >= scene.IntervalCount)
        {
            return scene;
        }

        var signs = scene.ProductSigns.ToArray();
        signs[intervalIndex] = Cycle(signs[intervalIndex]);
        // Selects the product row and the edited interval.
        return new SignChartScene(scene.Zeros, scene.Factors, signs, scene.ProductColumnMarks,
            productSelected: true, selectedIntervalIndex: intervalIndex);
    }

    public static SignChartScene CycleFactorColumnMark(SignChartScene scene, int factorIndex, int zeroIndex)
    {
        ArgumentNullException.ThrowIfNull(scene);

        if (factorIndex < 0 || factorIndex >= scene.Factors.Count || zeroIndex < 0 || zeroIndex >= scene.Zeros.Count)
        {
            return scene;
        }

        var factors = scene.Factors.ToList();
        var columns = factors[factorIndex].ColumnMarks.ToArray();
        columns[zeroIndex] = Cycle(columns[zeroIndex]);
        factors[factorIndex] = new SignChartFactor(factors[factorIndex].Label, factors[factorIndex].IntervalSigns, columns);

        // The interval selection is cleared so that the column (zero) selection replaces it.
        return new SignChartScene(scene.Zeros, factors, scene.ProductSigns, scene.ProductColumnMarks,
            selectedZeroIndex: zeroIndex,
            selectedFactorIndex: factorIndex,
            selectedIntervalIndex: null,
            productSelected: false);
    }

    public static SignChartScene CycleProductColumnMark(SignChartScene scene, int zeroIndex)
    {
        ArgumentNullException.ThrowIfNull(scene);

        if (zeroIndex < 0 || zeroIndex >= scene.Zeros.Count)
        {
            return scene;
        }

        var productColumns = scene.ProductColumnMarks.ToArray();
        productColumns[zeroIndex] = Cycle(productColumns[zeroIndex]);
        return new SignChartScene(scene.Zeros, scene.Factors, scene.ProductSigns, productColumns,
            selectedZeroIndex: zeroIndex,
            productSelected: true,
            selectedIntervalIndex: null);
    }

    /// <summary>
    /// Applies the new clamped position, label and style to one zero. It then stable-sorts the
    /// zeros by position and reorders every row's gaps and columns to follow the zeros.
    /// </summary>
    private static SignChartScene Rebuild(SignChartScene source, int editedIndex, double newPosition, string label, SignZeroStyle style)
    {
        var intervalCount = source.Zeros.Count + 1;
        var zeros = source.Zeros.ToList();
        var originalZero = zeros[editedIndex];
        originalZero.Position = Math.Clamp(newPosition, 0.02, 0.98);
        originalZero.Label = label;
        originalZero.Style = style;
        zeros[editedIndex] = originalZero;

        // OrderBy is stable, so zeros at equal positions keep their previous relative order.
        var sorted = zeros
            .Select((zero, oldIndex) => (Zero: zero, OldIndex: oldIndex))
            .OrderBy(t => t.Zero.Position)
            .ToList();

        // oldIndices[i] is the former index of the zero now at i. For example, with zeros A at 0.3
        // and B at 0.7, moving A to 0.9 gives [1, 0].
        var oldIndices = sorted.Select(t => t.OldIndex).ToList();
        var factors = source.Factors
            .Select(f => new SignChartFactor(f.Label,
                RemapInterval(f.IntervalSigns, oldIndices, intervalCount),
                RemapColumn(f.ColumnMarks, oldIndices)))
            .ToList();

        var productSigns = RemapInterval(source.ProductSigns, oldIndices, intervalCount);
        var productColumnMarks = RemapColumn(source.ProductColumnMarks, oldIndices);
        // Finds where the edited zero landed so the result selects it.
        var newEditedIndex = sorted.FindIndex(t => t.OldIndex == editedIndex);

        return new SignChartScene(
            sorted.Select(t => t.Zero).ToList(),
            factors,
            productSigns,
            productColumnMarks,
            selectedZeroIndex: newEditedIndex < 0 ? null : newEditedIndex);
    }

    /// <summary>
    /// Each zero carries the gap on its left, so result[i] takes the old gap left of the zero now
    /// at i. In the A/B example, signs [s0, s1, s2] become [s1, s0, s2]. Clamping guards against a
    /// row shorter than the zero count implies.
    /// </summary>
    private static IReadOnlyList<SignMark> RemapInterval(IReadOnlyList<SignMark> source, IReadOnlyList<int> oldIndices, int intervalCount)
    {
        var result = new SignMark[oldIndices.Count + 1];
        for (var i = 0; i < oldIndices.Count; i++)
        {
            var oldGap = oldIndices[i];
            result[i] = source[Math.Clamp(oldGap, 0, source.Count - 1)];
        }

        // The rightmost gap lies beyond every zero, so it keeps the old last interval's sign.
        result[oldIndices.Count] = source[Math.Clamp(intervalCount - 1, 0, source.Count - 1)];
        return result;
    }

    /// <summary>
    /// Columns follow their zeros directly; an index outside the source row yields Empty.
    /// </summary>
    private static IReadOnlyList<SignColumnMark> RemapColumn(IReadOnlyList<SignColumnMark> source, IReadOnlyList<int> oldIndices)
    {
        var result = new SignColumnMark[oldIndices.Count];
        for (var i = 0; i < result.Length; i++)
        {
            var oldIndex = oldIndices[i];
            result[i] = oldIndex < 0 || oldIndex >= source.Count ? SignColumnMark.Empty : source[oldIndex];
        }

        return result;
    }

    private static IReadOnlyList<SignMark> InsertInterval(IReadOnlyList<SignMark> source, int zeroIndex)
    {
        var list = source.ToList();
        // Clamping to [0, Count] lets an index past the end append instead of throwing.
        var safeIndex = Math.Clamp(zeroIndex, 0, list.Count);
        list.Insert(safeIndex, SignMark.Empty);
        return list;
    }

    private static IReadOnlyList<SignColumnMark> InsertColumn(IReadOnlyList<SignColumnMark> source, int zeroIndex, SignColumnMark mark)
    {
        var list = source.ToList();
        var safeIndex = Math.Clamp(zeroIndex, 0, list.Count);
        list.Insert(safeIndex, mark);
        return list;
    }

    private static IReadOnlyList<SignMark> RemoveInterval(IReadOnlyList<SignMark> source, int zeroIndex)
    {
        var list = source.ToList();
        // A row with one gap or none has nothing to merge and is returned as a copy.
        if (list.Count <= 1)
        {
            return list;
        }

        // Removes the gap right of the zero. The bounds keep the first gap and stay inside the
        // list; zero index 1 in four gaps removes gap 2.
        var safeIndex = Math.Clamp(zeroIndex + 1, 1, list.Count - 1);
        list.RemoveAt(safeIndex);
        return list;
    }

    private static IReadOnlyList<SignColumnMark> RemoveColumn(IReadOnlyList<SignColumnMark> source, int zeroIndex)
    {
        // An out-of-range zero leaves the column row as the same instance.
        if (zeroIndex < 0 || zeroIndex >= source.Count)
        {
            return source;
        }

        var list = source.ToList();
        list.RemoveAt(zeroIndex);
        return list;
    }

    /// <summary>
    /// Maps 1 through 9 to Unicode subscript digits; any other value uses its ordinary decimal
    /// text.
    /// </summary>
    private static string ToSubscript(int value)
        => value switch
        {
            1 => "₁",
            2 => "₂",
            3 => "₃",
            4 => "₄",
            5 => "₅",
            6 => "₆",
            7 => "₇",
            8 => "₈",
            9 => "₉",
            _ => value.ToString()
        };
}
