namespace ElraNex.Core.Plotting;

/// <summary>
/// One factor row: its label, one sign per interval (zero count + 1) and one mark per zero column.
/// </summary>
public sealed record SignChartFactor(
    string Label,
    IReadOnlyList<SignMark> IntervalSigns,
    IReadOnlyList<SignColumnMark> ColumnMarks);
