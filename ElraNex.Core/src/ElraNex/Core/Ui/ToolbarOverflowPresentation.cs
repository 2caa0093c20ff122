namespace ElraNex.Core.Ui;

/// <summary>
/// Toolbar overflow presentation modes.
/// </summary>
public enum ToolbarOverflowPresentation
{
    /// <summary>All items can be shown directly on the toolbar.</summary>
    AllInline,

    /// <summary>Some items remain inline while the rest move into a menu.</summary>
    InlineWithMore,

    /// <summary>
    /// Implicit value 2; members added after it leave existing values unchanged.
    /// </summary>
    SelectionMenu
}
