using ElraNex.Core.Plotting;
using Xunit;

namespace ElraNex.Tests.Plotting;

public class GraphBackendTests
{
    private static readonly IGraphBackend Backend = new FunctionGraphBackend();

    [Fact]
    public void An_expression_plots_to_its_values_and_fills_the_open_y_range()
    {
        var result = Backend.PlotFunction("2x^2 - 3", new GraphViewport(-2, 2, null, null));

        Assert.True(result.Success);
        Assert.Equal(new GraphPoint(-2, 5), result.Points[0]);
        Assert.Equal(-3, result.Points[result.Points.Count / 2].Y, 12);
        Assert.Equal(new GraphPoint(2, 5), result.Points[^1]);
        Assert.True(result.Viewport.YMin <= -3 && result.Viewport.YMax >= 5);
    }

    [Theory]
    [InlineData("-x^2", 2, -4)]
    [InlineData("2(x+1)(x-1)", 2, 6)]
    [InlineData("sin(x)^2 + cos x^2", 0, 1)]
    [InlineData("x ln e / 2", 3, 1.5)]
    [InlineData("sqrt(abs x) + log 100", -4, 4)]
    public void Precedence_implicit_products_and_functions_follow_the_usual_rules(string expression, double x, double expected)
    {
        var result = Backend.PlotFunction(expression, new GraphViewport(x, x + 1, -10, 10));

        Assert.True(result.Success, result.Error);
        Assert.Equal(expected, result.Points[0].Y, 12);
    }

    [Theory]
    [InlineData("2x + (")]
    [InlineData("cosh x")]
    [InlineData("x $ 2")]
    [InlineData("")]
    public void A_bad_expression_fails_cleanly(string expression)
    {
        var result = Backend.PlotFunction(expression, new GraphViewport(-1, 1, null, null));

        Assert.False(result.Success);
        Assert.Empty(result.Points);
        Assert.False(string.IsNullOrEmpty(result.Error));
    }

    [Fact]
    public void Samples_where_the_function_is_undefined_are_not_valid()
    {
        var result = Backend.PlotFunction("sqrt x", new GraphViewport(-1, 1, null, null));

        Assert.False(result.Points[0].IsValid);
        Assert.True(result.Points[^1].IsValid);
    }
}
