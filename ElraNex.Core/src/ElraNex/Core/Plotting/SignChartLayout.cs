namespace ElraNex.Core.Plotting;

/// <summary>
/// Where every part of a sign chart sits in a width × height pixel area, shared by the editor
/// control (hit tests) and <see cref="SignChartImageRenderer"/> (drawing). From the top: the axis
/// with the zero labels above it, one row per factor, then the product row f(x). Factor labels
/// stand left of the chart; each zero is a column crossing every row.
/// </summary>
public sealed class SignChartLayout
{
    /// <summary>How far from a column mark's centre a press still hits it.</summary>
    public const float MarkHitRadius = 9f;

    /// <summary>How far either side of a column bar a press still selects its zero.</summary>
    public const float BarHitHalfWidth = 6f;

    private readonly float[] _zeroXs;

    private SignChartLayout(float width, float height, float chartLeft, float chartRight, float axisY,
        float rowsTop, float rowHeight, float productTop, int factorCount, float[] zeroXs)
    {
        Width = width;
        Height = height;
        ChartLeft = chartLeft;
        ChartRight = chartRight;
        AxisY = axisY;
        RowsTop = rowsTop;
        RowHeight = rowHeight;
        ProductTop = productTop;
        FactorCount = factorCount;
        _zeroXs = zeroXs;
    }

    public float Width { get; }
    public float Height { get; }

    /// <summary>Left end of the axis; the factor labels stand left of it.</summary>
    public float ChartLeft { get; }

    /// <summary>Right end of the axis.</summary>
    public float ChartRight { get; }

    public float AxisY { get; }

    /// <summary>Top of the first factor row.</summary>
    public float RowsTop { get; }

    public float RowHeight { get; }

    /// <summary>Top of the product row, a small gap below the last factor row.</summary>
    public float ProductTop { get; }

    public float Bottom => ProductTop + RowHeight;

    public int FactorCount { get; }

    /// <summary>The x of each zero column, in zero order.</summary>
    public IReadOnlyList<float> ZeroXs => _zeroXs;

    public int IntervalCount => _zeroXs.Length + 1;

    public static SignChartLayout Compute(SignChartScene scene, float width, float height)
    {
        ArgumentNullException.ThrowIfNull(scene);
        width = Math.Max(1f, width);
        height = Math.Max(1f, height);
        // About a fifth of the width holds the factor labels; the axis keeps 20 px on the right for
        // its arrow.
        var chartLeft = Math.Clamp(width * 0.2f, Math.Min(56f, width * 0.3f), 150f);
        var chartRight = Math.Max(chartLeft + 1f, width - 20f);
        var axisY = Math.Clamp(height * 0.12f, 22f, 36f);
        var rowsTop = axisY + 10f;
        const float productGap = 8f;
        const float bottomPad = 8f;
        var rows = scene.Factors.Count + 1;
        var rowHeight = Math.Clamp((height - rowsTop - productGap - bottomPad) / rows, 16f, 46f);
        var productTop = rowsTop + scene.Factors.Count * rowHeight + productGap;
        var zeroXs = scene.Zeros.Select(z => chartLeft + (float)Math.Clamp(z.Position, 0d, 1d) * (chartRight - chartLeft)).ToArray();
        return new SignChartLayout(width, height, chartLeft, chartRight, axisY, rowsTop, rowHeight, productTop, scene.Factors.Count, zeroXs);
    }

    public float FactorRowTop(int factorIndex) => RowsTop + factorIndex * RowHeight;

    public float FactorRowCenterY(int factorIndex) => FactorRowTop(factorIndex) + RowHeight * 0.5f;

    public float ProductRowCenterY => ProductTop + RowHeight * 0.5f;

    /// <summary>Interval i runs from zero i-1 (or the axis start) to zero i (or the axis end).</summary>
    public float IntervalLeft(int intervalIndex) => intervalIndex <= 0 ? ChartLeft : _zeroXs[Math.Min(intervalIndex, _zeroXs.Length) - 1];

    public float IntervalRight(int intervalIndex) => intervalIndex >= _zeroXs.Length ? ChartRight : _zeroXs[Math.Max(0, intervalIndex)];

    /// <summary>The axis position (0 at ChartLeft, 1 at ChartRight) of a pixel x, kept inside [0, 1].</summary>
    public double AxisPositionFromX(float x) => Math.Clamp((x - ChartLeft) / (ChartRight - ChartLeft), 0f, 1f);

    /// <summary>A press on the mark where factor row <paramref name="factorIndex"/> crosses zero <paramref name="zeroIndex"/>.</summary>
    public bool HitFactorColumn(float x, float y, out int factorIndex, out int zeroIndex)
    {
        factorIndex = -1;
        zeroIndex = -1;
        for (var f = 0; f < FactorCount; f++)
        {
            if (Math.Abs(y - FactorRowCenterY(f)) <= MarkHitRadius && TryNearestZero(x, MarkHitRadius, out zeroIndex))
            {
                factorIndex = f;
                return true;
            }
        }

        zeroIndex = -1;
        return false;
    }

    public bool HitProductColumn(float x, float y, out int zeroIndex)
    {
        zeroIndex = -1;
        return Math.Abs(y - ProductRowCenterY) <= MarkHitRadius && TryNearestZero(x, MarkHitRadius, out zeroIndex);
    }

    /// <summary>A press on a zero's label or tick above the axis, or anywhere along its column bar.</summary>
    public bool HitZeroOrColumnBar(float x, float y, out int zeroIndex)
    {
        zeroIndex = -1;
        return y >= 0f && y <= Bottom && TryNearestZero(x, BarHitHalfWidth, out zeroIndex);
    }

    public bool HitFactorLabel(float x, float y, out int factorIndex)
    {
        factorIndex = -1;
        if (x < 0f || x >= ChartLeft || !TryFactorRow(y, out var row))
        {
            return false;
        }

        factorIndex = row;
        return true;
    }

    public bool HitFactorCell(float x, float y, out int factorIndex, out int intervalIndex)
    {
        factorIndex = -1;
        intervalIndex = -1;
        if (!TryInterval(x, out var interval) || !TryFactorRow(y, out var row))
        {
            return false;
        }

        factorIndex = row;
        intervalIndex = interval;
        return true;
    }

    public bool HitProductCell(float x, float y, out int intervalIndex)
    {
        intervalIndex = -1;
        return y >= ProductTop && y < Bottom && TryInterval(x, out intervalIndex);
    }

    /// <summary>True over any column mark (pallino) a press would cycle.</summary>
    public bool HitClickablePallino(float x, float y)
        => HitFactorColumn(x, y, out _, out _) || HitProductColumn(x, y, out _);

    private bool TryNearestZero(float x, float tolerance, out int zeroIndex)
    {
        zeroIndex = -1;
        var best = tolerance;
        for (var i = 0; i < _zeroXs.Length; i++)
        {
            var distance = Math.Abs(x - _zeroXs[i]);
            // Ties go to the later zero, which is drawn on top.
            if (distance <= best)
            {
                best = distance;
                zeroIndex = i;
            }
        }

        return zeroIndex >= 0;
    }

    private bool TryFactorRow(float y, out int row)
    {
        row = -1;
        if (y < RowsTop || FactorCount == 0)
        {
            return false;
        }

        var index = (int)((y - RowsTop) / RowHeight);
        if (index >= FactorCount)
        {
            return false;
        }

        row = index;
        return true;
    }

    private bool TryInterval(float x, out int interval)
    {
        interval = -1;
        if (x < ChartLeft || x > ChartRight)
        {
            return false;
        }

        // Zeros are kept sorted by position, so the interval is the number of zeros left of x.
        interval = _zeroXs.Count(zx => zx < x);
        return true;
    }
}
