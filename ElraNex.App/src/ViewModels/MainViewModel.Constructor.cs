using ElraNex.App.Services;
using ElraNex.Core.Editing;
using ElraNex.Core.Plotting;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Creates the editor with an empty sheet, the graph backend and the collections the views bind,
    /// subscribes the editor events, and loads the stored settings, templates, favourite symbols
    /// and recent documents.
    /// </summary>
    public MainViewModel()
    {
        _editor = new FormulaEditor();
        _graphBackend = new FunctionGraphBackend();
        Lines = [];
        RecentDocuments = [];

        _editor.Changed += OnEditorChanged;
        _editor.CaretChanged += OnEditorCaretChanged;
        _editor.HistoryChanged += OnEditorHistoryChanged;
        _editor.EditFailed += OnEditorEditFailed;

        // The stored values are set on the fields, so the change hooks do not write them back.
        _zoomLevel = AppSettingsStore.GetSheetZoom();
        _sidePlotPanelWidth = AppSettingsStore.GetSidePlotPanelWidth();
        _templatePanelWidth = AppSettingsStore.GetTemplatePanelWidth();
        _graffettaAnswerFontSize = GraffettaFontMin;
        _showPageGuides = true;
        _signChartScene = SignChartScene.Empty;

        InitMathKeyboard();
        InitFormulaTemplates();
        LoadFavoriteBarSymbols();
        ApplyDisplaySettingsFromStore(rebuild: false);
        ApplyFirstLevelBarVisibility(AppSettingsStore.GetFirstLevelBarVisibility());
        RefreshRecentDocumentsMenu();
        PublishDrawScene();
        RefreshFull();
    }
}
