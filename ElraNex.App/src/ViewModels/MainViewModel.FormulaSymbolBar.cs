/*
 * Derives layout flags for the formula symbol bar or popup, the editor chrome rows and the
 * on-screen math keyboard. They come from host information in AppHost, touch orientation, the
 * viewport size and three keyboard state flags: MathKeyboardOpen, MathKeyboardSystemBar and
 * MathKeyboardHandleVisible. The public open and hide methods set those three flags together, and
 * every other property here is computed from them on demand.
 */
using System;
using ElraNex.App.Controls;
using ElraNex.Core.Editing;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Touch math requires both a limited host and a touch-oriented device.
    /// </summary>
    public bool IsTouchMathAvailable => AppHost.IsLimitedHost && IsTouchOriented;

    /// <summary>Hardware/desktop keyboard hints; hidden on touch math browsers.</summary>
    public bool ShowShortcutHints => !IsTouchMathAvailable;

    /// <summary>Tablet keeps inline header math tools; phone uses the compact popup strip.</summary>
    public bool IsTabletLayout => Math.Min(ViewportWidth, ViewportHeight) >= 768
                                  || AppHost.IsTabletLayout;

    /// <summary>
    /// Landscape is true when the viewport is wider than tall with a positive width. Otherwise it
    /// falls back to the host's report, so a 0×0 viewport defers to AppHost.
    /// </summary>
    public bool IsLandscapeLayout => ViewportWidth > ViewportHeight && ViewportWidth > 0
                                     || AppHost.IsLandscape;

    /// <summary>
    /// The compact header is used on touch math when the layout is not a tablet, or when a full
    /// keyboard or system bar is showing.
    /// </summary>
    public bool UseCompactTouchHeader => IsTouchMathAvailable
                                       && (!IsTabletLayout
                                           || MathKeyboardOpen
                                           || MathKeyboardSystemBar);

    public bool ShowFormulaSymbolBar => FormulaSymbolRowFits && !UseFormulaSymbolPopup;

    public bool ShowFormulaSymbolPanel => ShowFormulaSymbolBar || IsFormulaSymbolPopupOpen;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the row fits off touch math, or when neither
    /// keyboard nor system bar is showing and the layout is tablet or portrait. A phone in
    /// landscape with no keyboard does not fit.
    /// </summary>
    private bool FormulaSymbolRowFits => !IsTouchMathAvailable
                                         || !MathKeyboardOpen
                                         && !MathKeyboardSystemBar
                                         && (IsTabletLayout || !IsLandscapeLayout);

    public bool ShowFavoriteBar => IsFormulaMode && FormulaSymbolRowFits;

    /// <summary>Phone: a tab opens the symbol sheet.</summary>
    public bool UseFormulaSymbolPopup => UsesFormulaSymbolPopup(IsTouchMathAvailable, IsTabletLayout);

    internal static bool UsesFormulaSymbolPopup(bool isBrowserTouch, bool isTabletLayout) =>
        isBrowserTouch && !isTabletLayout;

    /// <summary>
    /// reopen is computed before SelectFormulaTopic changes ToolbarMode. Tapping the tab of a topic
    /// whose popup is already open therefore closes it, and any other tab opens the popup when
    /// popup mode applies.
    /// </summary>
    private void SelectFormulaTopicFromTab(EditorToolbarMode topic)
    {
        var reopen = IsFormulaSymbolPopupOpen && ToolbarMode == topic;
        SelectFormulaTopic(topic);
        IsFormulaSymbolPopupOpen = UseFormulaSymbolPopup && !reopen;
    }

    public void CloseFormulaSymbolPopup() => IsFormulaSymbolPopupOpen = false;

    /// <summary>
    /// Chrome rows are hidden only on touch math, in a non-tablet landscape layout, while the full
    /// keyboard or system bar is showing.
    /// </summary>
    public bool ShowEditorChromeRows => !IsTouchMathAvailable
                                      || IsTabletLayout
                                      || !IsLandscapeLayout
                                      || (!MathKeyboardOpen && !MathKeyboardSystemBar);

    /// <summary>
    /// Hidden while the compact touch header is in use.
    /// </summary>
    public bool ShowLatexStatusPanel => ShowLatexPreview && !UseCompactTouchHeader;

    /// <summary>
    /// The keyboard host appears for any of the three keyboard states, but only under touch math.
    /// </summary>
    public bool ShowMathKeyboardHost => IsTouchMathAvailable
                                        && (MathKeyboardOpen || MathKeyboardSystemBar
                                                             || MathKeyboardHandleVisible);

    public bool IsMathKeyboardFull => MathKeyboardOpen && !MathKeyboardSystemBar;

    public bool IsMathKeyboardSystemBar => MathKeyboardSystemBar;

    public bool IsMathKeyboardHandle => MathKeyboardHandleVisible && !MathKeyboardOpen
                                                                  && !MathKeyboardSystemBar;

    /// <summary>
    /// The system bar takes precedence over the full keyboard. Handle is returned whenever neither
    /// is set, even if the handle is not visible.
    /// </summary>
    public MathKeyboardMode MathKeyboardMode =>
        MathKeyboardSystemBar ? MathKeyboardMode.SystemBar
        : MathKeyboardOpen ? MathKeyboardMode.Full
        : MathKeyboardMode.Handle;

    /// <summary>
    /// Does nothing without touch math. It clears the system bar and handle so that only the full
    /// keyboard state is set, and closes the template panel on non-tablet layouts.
    /// </summary>
    public void OpenMathKeyboardForFormula()
    {
        if (!IsTouchMathAvailable)
            return;
        MathKeyboardSystemBar = false;
        MathKeyboardHandleVisible = false;
        if (!IsTabletLayout)
            IsTemplatePanelOpen = false;
        MathKeyboardOpen = true;
        EnsureReadableZoomForMathKeyboard();
        RequestEditorFocus();
    }

    /// <summary>
    /// Phone layouts only. The target zoom is 1.2 in landscape and 1.4 in portrait, and zoom is
    /// only ever raised. The 0.001 margin leaves a zoom of 1.3995 unchanged for a 1.4 target.
    /// </summary>
    private void EnsureReadableZoomForMathKeyboard()
    {
        if (IsTabletLayout)
            return;
        var target = IsLandscapeLayout ? 1.2 : 1.4;
        if (ZoomLevel + 0.001 < target)
            ZoomLevel = SheetZoom.Clamp(target);
    }

    /// <summary>Standard text input; optional bottom bar when requested.</summary>
    public void OpenSystemKeyboardForText(bool showReturnBar)
    {
        // Without touch math nothing changes. Otherwise the full math keyboard closes, and
        // showReturnBar chooses between the system bar (true) and the handle (false).
        if (!IsTouchMathAvailable)
            return;
        MathKeyboardOpen = false;
        MathKeyboardSystemBar = showReturnBar;
        MathKeyboardHandleVisible = !showReturnBar;
    }

    /// <param name="keepHandle">When dismissing math mode, show the slim handle.</param>
    public void HideMathKeyboard(bool keepHandle = true)
    {
        // Runs on any host, but the handle stays visible only under touch math.
        MathKeyboardOpen = false;
        MathKeyboardSystemBar = false;
        MathKeyboardHandleVisible = keepHandle && IsTouchMathAvailable;
    }
}
