namespace App.Serialization;

using System;

/// <summary>
/// Statistics default to 0 and nullable fields to null, so a stored 0 cannot be told from one never
/// set.
/// </summary>
internal sealed class Measurement
{
    private double mean;
    private double variance;
    private double minimum;
    private double maximum;
    private double total;
    private double weight;
    private bool? isValid;
    private string note;
    private bool? isPinned;
    private double? tolerance;
    private double? offset;
    private Guid? key;

    public double GetMean() => mean;
    public void SetMean(double value) => mean = value;

    public double GetVariance() => variance;
    public void SetVariance(double value) => variance = value;

    public double GetMinimum() => minimum;
    public void SetMinimum(double value) => minimum = value;

    public double GetMaximum() => maximum;
    public void SetMaximum(double value) => maximum = value;

    public double GetTotal() => total;
    public void SetTotal(double value) => total = value;

    public double GetWeight() => weight;
    public void SetWeight(double value) => weight = value;

    public bool? GetIsValid() => isValid;
    public void SetIsValid(bool? value) => isValid = value;

    public string GetNote() => note;
    public void SetNote(string value) => note = value;

    public bool? GetIsPinned() => isPinned;
    public void SetIsPinned(bool? value) => isPinned = value;

    public double? GetTolerance() => tolerance;
    /// <summary>
    /// SetIsValid and SetIsPinned are overloaded by argument type. Here double? stores tolerance,
    /// the next double? stores offset, and Guid? stores key.
    /// </summary>
    public void SetIsValid(double? value) => tolerance = value;

    public double? GetOffset() => offset;
    public void SetIsPinned(double? value) => offset = value;

    public Guid? GetKey() => key;
    public void SetIsValid(Guid? value) => key = value;
}
