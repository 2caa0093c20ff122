using Avalonia;
using Avalonia.Controls;

namespace ElraNex.App.Controls;

/// <summary>
/// The math axis of a formula piece (the line fraction bars and the middle of operators sit on),
/// measured from the piece's top. Layouts publish it during measure; pieces that publish nothing
/// are centred on it.
/// </summary>
internal static class MathAxis
{
    public static readonly AttachedProperty<double> FromTopProperty =
        AvaloniaProperty.RegisterAttached<Control, double>("FromTop", typeof(MathAxis), double.NaN);

    public static void SetFromTop(Control control, double fromTop) => control.SetValue(FromTopProperty, fromTop);

    /// <summary>
    /// The axis of <paramref name="control"/> laid out <paramref name="height"/> high (margins
    /// excluded): its published axis, through a scaling wrapper to its child's, or the middle.
    /// </summary>
    public static double Resolve(Control control, double height)
    {
        var published = control.GetValue(FromTopProperty);
        if (!double.IsNaN(published))
            return published;

        if (control is LayoutTransformControl { Child: { } child } && child.DesiredSize.Height > 0)
            return OfMeasured(child) * height / child.DesiredSize.Height;

        return height / 2d;
    }

    /// <summary>The axis of a measured child from the top of its margin box.</summary>
    public static double OfMeasured(Control child)
    {
        var margin = child.Margin;
        return margin.Top + Resolve(child, Math.Max(0, child.DesiredSize.Height - margin.Top - margin.Bottom));
    }
}
