namespace ElraNex.Core.Plotting;

/// <summary>One sample of a plotted function; a sample where the function is undefined is not valid.</summary>
public readonly record struct GraphPoint(double X, double Y)
{
    public bool IsValid => double.IsFinite(X) && double.IsFinite(Y);
}
