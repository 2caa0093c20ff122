/*
 * Edits a sign chart as pure functions: each takes a SignChartScene and returns a new scene, or
 * the same instance when an index is out of range. A scene keeps parallel lists: the zeros, one
 * interval sign per region between them (zeros + 1 entries) and one column mark per zero, for
 * every factor and for the product row. Adding, removing or moving a zero must insert, drop or
 * reorder the matching entries in every factor and in the product at the same index so these
 * lengths stay aligned. Each edit also sets the selection fields of the scene it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraNex.Core.Plotting;

/// <summary>
/// عمليات تعديل جدول الإشارات، مستقلة عن واجهة التحكم.
/// </summary>
public static class SignChartOps
{
    /// <summary>
    /// Empty goes to Plus, Plus to Minus, and Minus or any other value back to Empty.
    /// </summary>
    public static SignMark Cycle(SignMark mark) => mark switch
    {
        SignMark.Empty => SignMark.Plus,
        SignMark.Plus => SignMark.Minus,
        _ => SignMark.Empty,
    };

    /// <summary>
    /// Empty goes to Filled, Filled to Hollow, and anything else back to Empty.
    /// </summary>
    public static SignColumnMark Cycle(SignColumnMark mark) => mark switch
    {
        SignColumnMark.Empty => SignColumnMark.Filled,
        SignColumnMark.Filled => SignColumnMark.Hollow,
        _ => SignColumnMark.Empty,
    };

    /// <summary>
    /// Only Hollow maps to Hollow; every other style maps to Filled.
    /// </summary>
    public static SignColumnMark FromZeroStyle(SignZeroStyle style) => style switch
    {
        SignZeroStyle.Hollow => SignColumnMark.Hollow,
        _ => SignColumnMark.Filled,
    };

    public static SignChartScene AddZero(SignChartScene scene, double position, SignZeroStyle style, string? label = null)
    {
        ArgumentNullException.ThrowIfNull(scene);

        var zeros = scene.Zeros.ToList();
        // The insertion slot is the count of zeros at or left of the clamped position. For
        // example, zeros at 0.3 and 0.6 with position 0.5 give insertAt 1. The clamp affects only
        // this comparison; the zero is stored with the position as passed.
        var insertAt = zeros.Count(z => z.Position <= Math.Clamp(position, 0.02, 0.98));
        zeros.Insert(insertAt, new SignChartZero(position, label ?? string.Empty, style));

        // An Empty sign is inserted at interval insertAt, so the new left part of the split region
        // starts blank and the old sign moves to the right part. For example, signs [+,-,+] with
        // insertAt 1 become [+,Empty,-,+].
        var factors = scene.Factors
            .Select(f => new SignChartFactor(
                f.Label,
                InsertMark(f.IntervalSigns, insertAt),
                InsertColumnMark(f.ColumnMarks, insertAt, SignColumnMark.Empty)))
            .ToList();

        var productSigns = InsertMark(scene.ProductSigns, insertAt);
        var productColumnMarks = InsertColumnMark(scene.ProductColumnMarks, insertAt, SignColumnMark.Empty);

        // The fifth argument selects the new zero.
        return new SignChartScene(zeros, factors, productSigns, productColumnMarks, insertAt);
    }

    /// <summary>
    /// يضيف صفراً جديداً في آخر القائمة، ثم يُعيد توزيع كل الأصفار بمسافات متساوية.
    /// مع n أصفار بعد الإضافة تصبح المقاطع n+1 متساوية الطول.
    /// </summary>
    public static SignChartScene AddZeroEquallySpaced(SignChartScene scene,
        SignZeroStyle style = SignZeroStyle.Filled, string? label = null)
    {
        ArgumentNullException.ThrowIfNull(scene);

        var zeros = scene.Zeros.ToList();
        // The new zero goes last, so its index is the old count; its 0.5 position is overwritten
        // by the loop below.
        var insertAt = zeros.Count; // العدّ القديم هو الفهرس الجديد
        zeros.Add(new SignChartZero(0.5, label ?? string.Empty, style));

        var n = zeros.Count;
        for (var i = 0; i < n; i++)
        {
            // Every zero, including ones placed by hand, is respaced to (i+1)/(n+1). For example,
            // n = 3 gives 0.25, 0.5 and 0.75.
            var pos = (i + 1.0) / (n + 1);
            var z = zeros[i];
            z.Position = pos;
            // Writing the copy back keeps this correct whether the zero type is a class or a
            // struct.
            zeros[i] = z;
        }

        // The Empty sign lands at index old count, just before the old last interval, so the
        // rightmost sign stays last. For example, two zeros with [+,-,+] become [+,-,Empty,+].
        var factors = scene.Factors
            .Select(f => new SignChartFactor(
                f.Label,
                InsertMark(f.IntervalSigns, insertAt),
                InsertColumnMark(f.ColumnMarks, insertAt, SignColumnMark.Empty)))
            .ToList();

        var productSigns = InsertMark(scene.ProductSigns, insertAt);
        var productColumnMarks = InsertColumnMark(scene.ProductColumnMarks, insertAt, SignColumnMark.Empty);

        return new SignChartScene(zeros, factors, productSigns, productColumnMarks, insertAt);
    }

    /// <summary>يحذف الصفر في الموضع <paramref name="index"/> (0..Zeros-1).</summary>
    public static SignChartScene RemoveZero(SignChartScene scene, int index)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (index < 0 || index >= scene.Zeros.Count)
        {
            // An invalid index returns the unchanged scene instance rather than throwing, as in
            // every public edit here.
            return scene;
        }

        var zeros = scene.Zeros.ToList();
        zeros.RemoveAt(index);

        var factors = scene.Factors
            .Select(f => new SignChartFactor(f.Label, RemoveMark(f.IntervalSigns, index), RemoveColumnMark(f.ColumnMarks, index)))
            .ToList();

        var productSigns = RemoveMark(scene.ProductSigns, index);
        var productColumnMarks = RemoveColumnMark(scene.ProductColumnMarks, index);

        // No selection arguments are passed here.
        return new SignChartScene(zeros, factors, productSigns, productColumnMarks);
    }

    public static SignChartScene MoveZero(SignChartScene scene, int index, double newPosition)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (index < 0 || index >= scene.Zeros.Count)
        {
            return scene;
        }

        var current = scene.Zeros[index];
        // Passes the zero's current label and style through, so only its position and order
        // change.
        return MoveZeroPreserveMarks(scene, index, newPosition, current.Label, current.Style);
    }

    public static SignChartScene SetZeroLabel(SignChartScene scene, int index, string label)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (index < 0 || index >= scene.Zeros.Count)
        {
            return scene;
        }

        var zeros = scene.Zeros.ToList();
        var t = zeros[index];
        // A blank label keeps the old one; anything else is stored trimmed.
        zeros[index] = t with { Label = string.IsNullOrWhiteSpace(label) ? t.Label : label.Trim() };
        return new SignChartScene(zeros, scene.Factors, scene.ProductSigns, scene.ProductColumnMarks, SelectedZeroIndex: index,
            scene.SelectedFactorIndex, scene.SelectedIntervalIndex, scene.ProductSelected);
    }

    public static SignChartScene SetZeroStyle(SignChartScene scene, int index, SignZeroStyle style)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (index < 0 || index >= scene.Zeros.Count)
        {
            return scene;
        }

        var zeros = scene.Zeros.ToList();
        var t = zeros[index];
        zeros[index] = t with { Style = style };
        return new SignChartScene(zeros, scene.Factors, scene.ProductSigns, scene.ProductColumnMarks, SelectedZeroIndex: index,
            scene.SelectedFactorIndex, scene.SelectedIntervalIndex, scene.ProductSelected);
    }

    public static SignChartScene CycleZeroStyle(SignChartScene scene, int index)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (index < 0 || index >= scene.Zeros.Count)
        {
            return scene;
        }

        // Hollow becomes Filled; any other style becomes Hollow.
        var next = scene.Zeros[index].Style == SignZeroStyle.Hollow
            ? SignZeroStyle.Filled
            : SignZeroStyle.Hollow;
        return SetZeroStyle(scene, index, next);
    }

    public static SignChartScene AddFactor(SignChartScene scene, string? label = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        var factors = scene.Factors.ToList();
        // The default name is f plus the new count as a subscript. For example, two existing
        // factors give "f₃", and a tenth gives "f10".
        var name = string.IsNullOrWhiteSpace(label) ? $"f{SubscriptDigit(factors.Count + 1)}" : label.Trim();
        // The new row is sized to the current interval and zero counts, all Empty.
        var signs = Enumerable.Repeat(SignMark.Empty, scene.IntervalCount).ToArray();
        var marks = Enumerable.Repeat(SignColumnMark.Empty, scene.Zeros.Count).ToArray();
        factors.Add(new SignChartFactor(name, signs, marks));
        return new SignChartScene(scene.Zeros, factors, scene.ProductSigns, scene.ProductColumnMarks, scene.SelectedZeroIndex,
            SelectedFactorIndex: factors.Count - 1, SelectedIntervalIndex: 0);
    }

    public static SignChartScene RemoveFactor(SignChartScene scene, int index)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // At least one factor always remains; removing the only factor returns the scene
        // unchanged.
        if (scene.Factors.Count <= 1 || index < 0 || index >= scene.Factors.Count)
        {
            return scene;
        }

        var factors = scene.Factors.ToList();
        factors.RemoveAt(index);
        // Product signs and marks are kept as they were, since they are stored apart from the
        // factors.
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
        factors[index] = new SignChartFactor(
            string.IsNullOrWhiteSpace(label) ? factors[index].Label : label.Trim(),
            factors[index].IntervalSigns,
            factors[index].ColumnMarks);
        return new SignChartScene(scene.Zeros, factors, scene.ProductSigns, scene.ProductColumnMarks, scene.SelectedZeroIndex,
            SelectedFactorIndex: index, scene.SelectedIntervalIndex);
    }

    public static SignChartScene CycleFactorCell(SignChartScene scene, int factorIndex, int intervalIndex)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (factorIndex < 0 || factorIndex >= scene.Factors.Count || intervalIndex < 0 || intervalIndex >= scene.IntervalCount)
        {
            return scene;
        }

        var factors = scene.Factors.ToList();
        var signs = factors[factorIndex].IntervalSigns.ToArray();
        // ToArray copies the signs, so the input scene's list is not changed.
        signs[intervalIndex] = Cycle(signs[intervalIndex]);
        factors[factorIndex] = new SignChartFactor(factors[factorIndex].Label, signs, factors[factorIndex].ColumnMarks);

        return new SignChartScene(scene.Zeros, factors, scene.ProductSigns, scene.ProductColumnMarks,
            SelectedFactorIndex: factorIndex, SelectedIntervalIndex: intervalIndex);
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
        // ProductSelected marks the product row as the selected one for this edit.
        return new SignChartScene(scene.Zeros, scene.Factors, signs, scene.ProductColumnMarks, ProductSelected: true,
            SelectedIntervalIndex: intervalIndex);
    }

    public static SignChartScene CycleFactorColumnMark(SignChartScene scene, int factorIndex, int zeroIndex)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (factorIndex < 0 || factorIndex >= scene.Factors.Count || zeroIndex < 0 || zeroIndex >= scene.Zeros.Count)
        {
            return scene;
        }

        var factors = scene.Factors.ToList();
        var marks = factors[factorIndex].ColumnMarks.ToArray();
        // Cycles this factor's mark at the zero: Empty, Filled, Hollow.
        marks[zeroIndex] = Cycle(marks[zeroIndex]);
        factors[factorIndex] = new SignChartFactor(factors[factorIndex].Label, factors[factorIndex].IntervalSigns, marks);

        return new SignChartScene(scene.Zeros, factors, scene.ProductSigns, scene.ProductColumnMarks,
            SelectedZeroIndex: zeroIndex, SelectedFactorIndex: factorIndex);
    }

    public static SignChartScene CycleProductColumnMark(SignChartScene scene, int zeroIndex)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (zeroIndex < 0 || zeroIndex >= scene.Zeros.Count)
        {
            return scene;
        }

        var marks = scene.ProductColumnMarks.ToArray();
        marks[zeroIndex] = Cycle(marks[zeroIndex]);
        return new SignChartScene(scene.Zeros, scene.Factors, scene.ProductSigns, marks, SelectedZeroIndex: zeroIndex, ProductSelected: true);
    }

    /// <summary>
    /// يرتّب الأصفار عند سحب موضع أحدهما، مع الحفاظ على ملصقه وستايله.
    /// علامات الأعمدة تنتقل مع أصفارها إلى ترتيبها الجديد.
    /// </summary>
    private static SignChartScene MoveZeroPreserveMarks(SignChartScene scene, int index, double newPosition, string label, SignZeroStyle style)
    {
        var zeros = scene.Zeros.ToList();
        // Counted before reordering; RemapIntervals uses it to find the old last interval.
        var oldIntervalCount = zeros.Count + 1;
        var moved = zeros[index];
        // The dragged position is kept inside [0.02, 0.98].
        moved.Position = Math.Clamp(newPosition, 0.02, 0.98);
        moved.Label = label;
        moved.Style = style;
        zeros[index] = moved;

        // OrderBy is stable, so zeros at equal positions keep their previous relative order.
        var order = zeros
            .Select((z, i) => (z, i))
            .OrderBy(t => t.z.Position)
            .ToList();

        // newOrder[i] is the old index of the zero now in slot i. For example, with zeros at 0.2,
        // 0.5 and 0.8, moving zero 0 to 0.9 gives [1,2,0].
        var newOrder = order.Select(t => t.i).ToList();

        var factors = scene.Factors
            .Select(f => new SignChartFactor(
                f.Label,
                RemapIntervals(f.IntervalSigns, newOrder, oldIntervalCount),
                RemapColumnMarks(f.ColumnMarks, newOrder)))
            .ToList();

        var productSigns = RemapIntervals(scene.ProductSigns, newOrder, oldIntervalCount);
        var productColumnMarks = RemapColumnMarks(scene.ProductColumnMarks, newOrder);

        // Finds where the dragged zero ended up so it stays selected; in the example above this is
        // 2.
        var newIndex = order.FindIndex(t => t.i == index);
        return new SignChartScene(
            order.Select(t => t.z).ToList(),
            factors,
            productSigns,
            productColumnMarks,
            SelectedZeroIndex: newIndex < 0 ? null : newIndex);
    }

    /// <summary>
    /// يعيد ترتيب علامات المقاطع n+1 بعد إعادة ترتيب الأصفار:
    /// المقطع i يأخذ علامة المقطع الذي سبق الصفر نفسه قبل الحركة،
    /// والمقطع الأخير يأخذ علامة المقطع الأخير القديم.
    /// </summary>
    private static IReadOnlyList<SignMark> RemapIntervals(IReadOnlyList<SignMark> marks, IReadOnlyList<int> newZeroOrderOldIndices, int oldIntervalCount)
    {
        // Slot i takes the sign of old interval newOrder[i], the region that was left of that
        // zero. The final slot takes the old last sign. For example, [a,b,c,d] with [1,2,0]
        // becomes [b,c,a,d]. The clamps keep indices inside shorter lists.
        var zerosCount = newZeroOrderOldIndices.Count;
        var combined = new SignMark[zerosCount + 1];

        for (var i = 0; i < zerosCount; i++)
        {
            var oldZeroIndex = newZeroOrderOldIndices[i];
            combined[i] = marks[Math.Clamp(oldZeroIndex, 0, marks.Count - 1)];
        }

        combined[zerosCount] = marks[Math.Clamp(oldIntervalCount - 1, 0, marks.Count - 1)];

        return combined;
    }

    private static IReadOnlyList<SignColumnMark> RemapColumnMarks(IReadOnlyList<SignColumnMark> marks, IReadOnlyList<int> newZeroOrderOldIndices)
    {
        var reordered = new SignColumnMark[newZeroOrderOldIndices.Count];
        for (var i = 0; i < reordered.Length; i++)
        {
            var oldZeroIndex = newZeroOrderOldIndices[i];
            // Marks travel with their zeros; an old index outside the list yields Empty.
            reordered[i] = oldZeroIndex >= 0 && oldZeroIndex < marks.Count ? marks[oldZeroIndex] : SignColumnMark.Empty;
        }

        return reordered;
    }

    private static IReadOnlyList<SignMark> InsertMark(IReadOnlyList<SignMark> marks, int insertAt)
    {
        var list = marks.ToList();
        // Clamped to [0, Count], so an index past the end appends.
        var idx = Math.Clamp(insertAt, 0, list.Count);
        list.Insert(idx, SignMark.Empty);
        return list;
    }

    private static IReadOnlyList<SignColumnMark> InsertColumnMark(IReadOnlyList<SignColumnMark> marks, int insertAt, SignColumnMark seed)
    {
        var list = marks.ToList();
        var idx = Math.Clamp(insertAt, 0, list.Count);
        list.Insert(idx, seed);
        return list;
    }

    private static IReadOnlyList<SignMark> RemoveMark(IReadOnlyList<SignMark> marks, int zeroIndex)
    {
        var list = marks.ToList();
        // Lists with zero or one entry are returned as a copy with nothing removed.
        if (list.Count <= 1)
        {
            return list;
        }

        // Removes the interval right of the zero, clamped to [1, Count-1], so index 0 is never
        // removed.
        var idx = Math.Clamp(zeroIndex + 1, 1, list.Count - 1);
        list.RemoveAt(idx);
        return list;
    }

    private static IReadOnlyList<SignColumnMark> RemoveColumnMark(IReadOnlyList<SignColumnMark> marks, int zeroIndex)
    {
        // An out-of-range index returns the input list itself.
        if (zeroIndex < 0 || zeroIndex >= marks.Count)
        {
            return marks;
        }

        var list = marks.ToList();
        list.RemoveAt(zeroIndex);
        return list;
    }

    /// <summary>
    /// Only 1 to 9 map to subscript digits; any other value, including 0, uses its plain decimal
    /// text.
    /// </summary>
    private static string SubscriptDigit(int n) => n switch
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
        _ => n.ToString(),
    };
}
