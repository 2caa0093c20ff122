/*
 * Derives read-only touch layout flags from touch orientation, math keyboard state and the
 * selected math form. They raise no change events of their own and refresh only through the
 * attributes on their input fields.
 */
using Avalonia;
using ElraNex.App.Controls;

namespace ElraNex.App.ViewModels;

/// <summary>
/// 触屏布局推导、数学面板开合与现代态遮罩同步（Compact / Expanded 等与 Avalonia 无关的编排逻辑）。
/// </summary>
public partial class MainViewModel
{
    /// <summary>
    /// Example: touch on, keyboard open, host hidden gives false.
    /// </summary>
    public bool UseCompactTouchHeader =>
        IsTouchOriented && !IsTouchCompactInterfaceMode && !IsMathKeyboardFull
                        && (!MathKeyboardOpen || ShowMathKeyboardHost);

    public bool ShowFormulaSymbolBar => false;

    public bool ShowFormulaSymbolPanel => IsTouchOriented && IsFormulaSymbolPopupOpen;

    public bool UseFormulaSymbolPopup => IsTouchOriented;

    public bool ShowFavoriteBar => IsTouchOriented && SelectedMathForm == MathFormKind.Favorites;

    public bool ShowLatexStatusPanel => !IsTouchOriented && SelectedMathForm == MathFormKind.Latex;
}
