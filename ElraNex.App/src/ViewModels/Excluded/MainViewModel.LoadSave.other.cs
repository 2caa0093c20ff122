/*
 * Holds the main view model's editor and document state: the current document path, flags for
 * dirty tracking, session start and auto-save queuing, and hooks the views set, such as the
 * storage provider, dialog owner and modal host. The window title is computed on each read from
 * the path and IsDirty. Two static picker filters describe formula image and PDF inputs.
 * Toolkit-generated observable properties hold the status text, LaTeX preview, toolbar visibility,
 * zoom, line spacing and busy flags, with the defaults shown.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Controls;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.Core.Editing;
using ElraNex.Core.Export;
using ElraNex.Core.Model;
using ElraNex.Core.Ocr;
using ElraNex.Core.Parsing;
using ElraNex.Core.Persistence;
using ElraNex.Core.Settings;
using ElraNex.Core.Text;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The single formula editor whose events the constructor subscribes to.
    /// </summary>
    private readonly FormulaEditor _editor;
    /// <summary>
    /// Null or whitespace means the document has no file yet, and the title then shows the
    /// localized untitled name.
    /// </summary>
    private string? _documentPath;
    private bool _suppressDirty;
    private bool _sessionStarted;
    private string? _saveLocationHint;
    private bool _autoSaveRunning;
    private bool _autoSaveQueued;
    private bool _editFailedDialogOpen;

    public ObservableCollection<RecentDocumentItemViewModel> RecentDocuments { get; }

    public bool HasRecentDocuments { get; }

    public IStorageProvider? StorageProvider { get; set; }

    /// <summary>Finestra proprietaria per dialoghi modali from ViewModel.</summary>
    public Window? DialogOwner { get; set; }

    public Panel? ModalHost { get; set; }

    public string WindowTitle
    {
        get
        {
            // Only the file name without its extension is shown. For example, a path ending in
            // "notes.mate" gives "notes", followed by " *" while IsDirty is true.
            var name = string.IsNullOrWhiteSpace(_documentPath)
                ? Localizer.T("Ui.Cnt.Senza_titolo")
                : Path.GetFileNameWithoutExtension(_documentPath);
            return IsDirty ? $"StoneMate — {name} *" : $"StoneMate — {name}";
        }
    }

    /// <summary>
    /// Pattern list for the image picker filter. Matching uses file extensions only.
    /// </summary>
    private static FilePickerFileType FormulaImageFileType { get; } =
        new(Localizer.T("Ui.Cnt.Immagini"))
        {
            Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.tif", "*.tiff", "*.webp"]
        };

    private static FilePickerFileType FormulaPdfFileType { get; } =
        new(Localizer.T("Ui.Cnt.PDF"))
        {
            Patterns = ["*.pdf"]
        };

    /// <summary>
    /// Callback the view can set, invoked when keyboard shortcuts change.
    /// </summary>
    public Action? ShortcutsChanged { get; set; }

    /// <summary>
    /// Each [ObservableProperty] field becomes a public property that raises change notification.
    /// For example, statusText becomes StatusText.
    /// </summary>
    [ObservableProperty] private string statusText =
        Localizer.T("Msg.StoneMate_pronto_Scegli_elemento_dalle_toolbar");
    [ObservableProperty] private string latexPreview = "=";
    [ObservableProperty] private EditorToolbarMode toolbarMode = EditorToolbarMode.FormulaBase;
    [ObservableProperty] private bool showToolbarBase = true;
    [ObservableProperty] private bool showToolbarGreek = true;
    [ObservableProperty] private bool showToolbarLog = true;
    [ObservableProperty] private bool showToolbarTrig = true;
    [ObservableProperty] private bool showToolbarAnalysis = true;
    [ObservableProperty] private bool showToolbarSymbols = true;
    /// <summary>
    /// Unlike most other toolbar groups, the logic and chemistry toolbars start hidden.
    /// </summary>
    [ObservableProperty] private bool showToolbarLogic;
    [ObservableProperty] private bool showToolbarChemistry;
    [ObservableProperty] private bool showToolbarMatrix = true;
    [ObservableProperty] private bool showToolbarText = true;
    [ObservableProperty] private bool showToolbarGraph = true;
    [ObservableProperty] private bool showToolbarDraw = true;
    [ObservableProperty] private bool showToolbarSignChart = true;
    [ObservableProperty] private bool showToolbarOcr = true;
    [ObservableProperty] private bool showLatexPreview = true;
    [ObservableProperty] private bool showToolbarModeSeparator = true;
    [ObservableProperty] private bool isTitleSize;
    /// <summary>
    /// The starting font size, zoom and line spacing come from the shared constants, not from
    /// stored settings.
    /// </summary>
    [ObservableProperty] private double selectedTextFontSize = DisplaySettings.DefaultCharacterFontSize;
    [ObservableProperty] private double zoomLevel = SheetZoom.Default;
    [ObservableProperty] private bool showPageGuides = true;
    [ObservableProperty] private double formulaLineSpacing = FormulaLineSpacingMetrics.Normal;
    [ObservableProperty] private bool isDirty;
    [ObservableProperty] private bool isOcrBusy;

}
