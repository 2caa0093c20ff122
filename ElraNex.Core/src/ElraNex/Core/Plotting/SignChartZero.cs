namespace ElraNex.Core.Plotting;

/// <summary>
/// One zero column of a sign chart. Position runs from 0 (left end of the axis) to 1 (right end).
/// A mutable value type: the operations copy it out of a list, change it and write it back.
/// </summary>
public record struct SignChartZero(double Position, string Label, SignZeroStyle Style);
