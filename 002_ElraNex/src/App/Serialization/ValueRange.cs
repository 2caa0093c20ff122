namespace App.Serialization;

internal sealed class ValueRange
{
    /// <summary>
    /// Limits are -10 and 10 when never set, and both overrides start null. Setters store values as
    /// given, with no ordering check between lower and upper.
    /// </summary>
    private double lowerLimit = -10d;
    private double upperLimit = 10d;
    private double? lowerOverride;
    private double? upperOverride;

    public double GetLowerLimit() => lowerLimit;
    public void SetLowerLimit(double value) => lowerLimit = value;

    public double GetUpperLimit() => upperLimit;
    public void SetUpperLimit(double value) => upperLimit = value;

    public double? GetLowerOverride() => lowerOverride;
    public void SetLowerOverride(double? value) => lowerOverride = value;

    public double? GetUpperOverride() => upperOverride;
    public void SetUpperOverride(double? value) => upperOverride = value;
}
