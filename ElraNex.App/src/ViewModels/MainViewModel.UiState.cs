/*
 * Holds the main view model's UI state as observable fields: toolbar visibility, text formatting,
 * zoom, panel widths, dirty and OCR flags, and line selection. The CommunityToolkit source
 * generator turns each [ObservableProperty] field into a public property that raises change
 * notifications. [NotifyPropertyChangedFor] also raises notifications for the computed
 * ZoomPercentLabel, WindowTitle and IsOcrInteractionBlocked, which have no fields of their own.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElraNex.Core.Models;
using ElraNex.App.Services;
using ElraNex.App.Views;
using ElraNex.Core.Interfaces;
using ElraNex.Core.Services;
using Avalonia;
using Avalonia.Controls;

using Avalonia.Platform.Storage;
using SkiaSharp;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    // ─── Toolbar visibility ────────────────────────────────────────────────
    [ObservableProperty] private bool _showToolbarGreek;
    [ObservableProperty] private bool _showToolbarLog;
    [ObservableProperty] private bool _showToolbarTrig;
    [ObservableProperty] private bool _showToolbarAnalysis;
    [ObservableProperty] private bool _showToolbarSymbols;
    [ObservableProperty] private bool _showToolbarLogic;
    [ObservableProperty] private bool _showToolbarChemistry;
    [ObservableProperty] private bool _showToolbarMatrix;
    [ObservableProperty] private bool _showToolbarText;
    [ObservableProperty] private bool _showToolbarGraph;
    [ObservableProperty] private bool _showToolbarDraw;
    [ObservableProperty] private bool _showToolbarSignChart;
    [ObservableProperty] private bool _showToolbarOcr;
    [ObservableProperty] private bool _showLatexPreview;
    [ObservableProperty] private bool _showToolbarModeSeparator;

    // ─── Text editing state ───────────────────────────────────────────────
    [ObservableProperty] private bool _isBoldActive;
    [ObservableProperty] private bool _isItalicActive;
    [ObservableProperty] private bool _isUnderlineActive;
    [ObservableProperty] private bool _isTitleSize;
    [ObservableProperty] private bool _isCenterAlign;
    [ObservableProperty] private double _selectedTextFontSize;
    [ObservableProperty] private string _selectedTextFontFamily;

    // ─── Zoom ─────────────────────────────────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomPercentLabel))]
    private double _zoomLevel;
    /// <summary>
    /// Formats with no decimals, so a ZoomLevel of 125.6 shows as "126%". It refreshes only because
    /// _zoomLevel carries NotifyPropertyChangedFor for it.
    /// </summary>
    public string ZoomPercentLabel => $"{ZoomLevel:F0}%";

    // ─── Panel / guide state ──────────────────────────────────────────────
    [ObservableProperty] private double _sidePlotPanelWidth;
    [ObservableProperty] private double _templatePanelWidth;
    [ObservableProperty] private bool _showPageGuides;
    [ObservableProperty] private double _formulaLineSpacing;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle))]
    private bool _isDirty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOcrInteractionBlocked))]
    private bool _isOcrBusy;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOcrInteractionBlocked))]
    private bool _isOcrUiLocked;
    /// <summary>
    /// Prefixes a dot while there are unsaved changes. IsDirty notifies for WindowTitle, so a bound
    /// title updates when the flag flips.
    /// </summary>
    public string WindowTitle => (IsDirty ? "● " : "") + "CalcStone";
    /// <summary>
    /// True while either OCR flag is set. Both flags notify for this property, so clearing one flag
    /// leaves it true until the other clears too.
    /// </summary>
    public bool IsOcrInteractionBlocked => IsOcrBusy || IsOcrUiLocked;

    // ─── Line selection ───────────────────────────────────────────────────
    [ObservableProperty] private bool _hasLineSelection;
}
