/*
 * Holds the observable state behind the touch layout: touch orientation, viewport size, safe-area
 * inset, the math keyboard's visibility and page, and the formula-symbol and sign-chart panels.
 * ObservableProperty generates a public property for each field. Each NotifyPropertyChangedFor
 * list names the computed properties whose change events are raised with that field's own, which
 * keeps bindings such as UseCompactTouchHeader current. If a computed flag starts reading a new
 * input, that input's field needs an attribute here, or the bound UI keeps a stale value.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Controls;
using ElraNex.App.Diagnostics;
using ElraNex.Core.Animation.Graphics;
using ElraNex.Core.Editing;
using ElraNex.Core.Mass;
using ElraNex.Core.Math;
using ElraNex.Core.Mechanics;
using ElraNex.Core.Plotting;
using ElraNex.Core.Simulation;

namespace ElraNex.App.ViewModels;

/// <summary>
/// 主窗口视图模型（符号系统工作台）。
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Touch orientation feeds the chrome, panel and keyboard-mode flags. Its list omits
    /// IsTabletLayout and IsLandscapeLayout, which only the viewport size fields notify.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UseCompactTouchHeader))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolBar))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolPanel))]
    [NotifyPropertyChangedFor(nameof(UseFormulaSymbolPopup))]
    [NotifyPropertyChangedFor(nameof(ShowFavoriteBar))]
    [NotifyPropertyChangedFor(nameof(ShowLatexStatusPanel))]
    [NotifyPropertyChangedFor(nameof(ShowMathKeyboardHost))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardFull))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardSystemBar))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardHandle))]
    [NotifyPropertyChangedFor(nameof(ShowEditorChromeRows))]
    private bool _isTouchOriented;

    /// <summary>
    /// Width notifies the tablet and landscape flags plus the touch chrome flags, but none of the
    /// math keyboard flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTabletLayout))]
    [NotifyPropertyChangedFor(nameof(IsLandscapeLayout))]
    [NotifyPropertyChangedFor(nameof(UseCompactTouchHeader))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolBar))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolPanel))]
    [NotifyPropertyChangedFor(nameof(UseFormulaSymbolPopup))]
    [NotifyPropertyChangedFor(nameof(ShowFavoriteBar))]
    [NotifyPropertyChangedFor(nameof(ShowLatexStatusPanel))]
    [NotifyPropertyChangedFor(nameof(ShowEditorChromeRows))]
    private double _viewportWidth;

    /// <summary>
    /// Height carries exactly the same list as width, so a change in either dimension alone
    /// refreshes every size-dependent layout flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTabletLayout))]
    [NotifyPropertyChangedFor(nameof(IsLandscapeLayout))]
    [NotifyPropertyChangedFor(nameof(UseCompactTouchHeader))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolBar))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolPanel))]
    [NotifyPropertyChangedFor(nameof(UseFormulaSymbolPopup))]
    [NotifyPropertyChangedFor(nameof(ShowFavoriteBar))]
    [NotifyPropertyChangedFor(nameof(ShowLatexStatusPanel))]
    [NotifyPropertyChangedFor(nameof(ShowEditorChromeRows))]
    private double _viewportHeight;

    /// <summary>
    /// Bottom safe-area inset; no computed properties are listed, so only its own change event is
    /// raised.
    /// </summary>
    [ObservableProperty]
    private double _safeAreaBottom;

    /// <summary>
    /// Together with the system-bar flag, this is the broadest source. It is the only kind of field
    /// here that also notifies MathKeyboardMode alongside the header and panel flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UseCompactTouchHeader))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolBar))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolPanel))]
    [NotifyPropertyChangedFor(nameof(UseFormulaSymbolPopup))]
    [NotifyPropertyChangedFor(nameof(ShowFavoriteBar))]
    [NotifyPropertyChangedFor(nameof(ShowLatexStatusPanel))]
    [NotifyPropertyChangedFor(nameof(ShowMathKeyboardHost))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardFull))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardSystemBar))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardHandle))]
    [NotifyPropertyChangedFor(nameof(MathKeyboardMode))]
    [NotifyPropertyChangedFor(nameof(ShowEditorChromeRows))]
    private bool _mathKeyboardOpen;

    /// <summary>
    /// Mirrors the open flag's list exactly, so switching between the system bar and the in-app
    /// keyboard refreshes the same set of flags.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UseCompactTouchHeader))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolBar))]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolPanel))]
    [NotifyPropertyChangedFor(nameof(UseFormulaSymbolPopup))]
    [NotifyPropertyChangedFor(nameof(ShowFavoriteBar))]
    [NotifyPropertyChangedFor(nameof(ShowLatexStatusPanel))]
    [NotifyPropertyChangedFor(nameof(ShowMathKeyboardHost))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardFull))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardSystemBar))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardHandle))]
    [NotifyPropertyChangedFor(nameof(MathKeyboardMode))]
    [NotifyPropertyChangedFor(nameof(ShowEditorChromeRows))]
    private bool _mathKeyboardSystemBar;

    /// <summary>
    /// Handle visibility refreshes only the host, handle and mode flags. It leaves the header,
    /// panel and editor chrome flags untouched.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMathKeyboardHost))]
    [NotifyPropertyChangedFor(nameof(IsMathKeyboardHandle))]
    [NotifyPropertyChangedFor(nameof(MathKeyboardMode))]
    private bool _mathKeyboardHandleVisible;

    /// <summary>
    /// Current keyboard page; nothing is listed as depending on it.
    /// </summary>
    [ObservableProperty]
    private MathKeyboardPage _mathKeyboardPage;

    /// <summary>
    /// This only affects ShowFormulaSymbolPanel, which also needs touch orientation. Opening the
    /// popup on a non-touch layout therefore leaves the panel hidden.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFormulaSymbolPanel))]
    private bool _isFormulaSymbolPopupOpen;

    /// <summary>
    /// A change here also raises IsSidePlotPanelOpen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSidePlotPanelOpen))]
    private bool _isSignChartPanelOpen;

    /// <summary>
    /// The event is raised only when a different scene is assigned, not when the existing scene
    /// changes internally.
    /// </summary>
    [ObservableProperty]
    private SignChartScene _signChartScene;

    /// <summary>
    /// Each of the three sign chart tool flags is refreshed whenever the active tool changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignChartAddColumnTool))]
    [NotifyPropertyChangedFor(nameof(IsSignChartSelectMoveTool))]
    [NotifyPropertyChangedFor(nameof(IsSignChartLabelTool))]
    private SignChartTool _signChartTool;
}
