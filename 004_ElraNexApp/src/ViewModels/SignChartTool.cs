namespace ElraNex.App.ViewModels;

/// <summary>Chart interaction mode.</summary>
public enum SignChartTool
{
    AddColumn,

    /// <summary>
    /// Selects an existing column and moves it.
    /// </summary>
    SelectMove,

    /// <summary>
    /// Attaches a label to a column.
    /// </summary>
    Label,
}
