namespace ElraNex.Core.Plotting;

/// <summary>
/// The editable state of a sign chart: zero columns along the axis, factor rows, the product row
/// and the current selection. Immutable; <see cref="SignChartOps"/> returns a new scene for every
/// change.
/// </summary>
public sealed class SignChartScene
{
    public SignChartScene(
        IReadOnlyList<SignChartZero> zeros,
        IReadOnlyList<SignChartFactor> factors,
        IReadOnlyList<SignMark> productSigns,
        IReadOnlyList<SignColumnMark> productColumnMarks,
        int? selectedZeroIndex = null,
        int? selectedFactorIndex = null,
        int? selectedIntervalIndex = null,
        bool productSelected = false)
    {
        ArgumentNullException.ThrowIfNull(zeros);
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(productSigns);
        ArgumentNullException.ThrowIfNull(productColumnMarks);
        Zeros = zeros;
        Factors = factors;
        ProductSigns = productSigns;
        ProductColumnMarks = productColumnMarks;
        SelectedZeroIndex = selectedZeroIndex;
        SelectedFactorIndex = selectedFactorIndex;
        SelectedIntervalIndex = selectedIntervalIndex;
        ProductSelected = productSelected;
    }

    /// <summary>No zeros, no factors, one empty product interval.</summary>
    public static SignChartScene Empty { get; } = new([], [], [SignMark.Empty], []);

    public IReadOnlyList<SignChartZero> Zeros { get; }
    public IReadOnlyList<SignChartFactor> Factors { get; }
    public IReadOnlyList<SignMark> ProductSigns { get; }
    public IReadOnlyList<SignColumnMark> ProductColumnMarks { get; }
    public int? SelectedZeroIndex { get; }
    public int? SelectedFactorIndex { get; }
    public int? SelectedIntervalIndex { get; }
    public bool ProductSelected { get; }

    /// <summary>The zeros split the axis into one interval more than there are zeros.</summary>
    public int IntervalCount => Zeros.Count + 1;

    /// <summary>True while no row holds a sign or a column mark (zeros and labels aside).</summary>
    public bool IsEmpty =>
        ProductSigns.All(s => s == SignMark.Empty) &&
        ProductColumnMarks.All(m => m == SignColumnMark.Empty) &&
        Factors.All(f => f.IntervalSigns.All(s => s == SignMark.Empty) && f.ColumnMarks.All(m => m == SignColumnMark.Empty));

    /// <summary>The chart a new study starts from: one empty factor row, labelled as AddFactor labels the first.</summary>
    public static SignChartScene CreateDefault() => new([], [new SignChartFactor("f₁", [SignMark.Empty], [])], [SignMark.Empty], []);

    /// <summary>The same chart with another selection; the product row is not selected.</summary>
    public SignChartScene WithSelection(int? zeroIndex, int? factorIndex = null, int? intervalIndex = null)
        => new(Zeros, Factors, ProductSigns, ProductColumnMarks, zeroIndex, factorIndex, intervalIndex);
}
