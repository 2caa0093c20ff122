namespace ElraNex.App.ViewModels;

public enum SignChartTool
{
    AddColumn,
    SelectMove,
    Label
}
