namespace ElraNex.Core.Editing;

/// <summary>How much of the sheet view an editor change needs to rebuild.</summary>
public enum SheetUpdateKind
{
    None,

    /// <summary>Another line became active; no line changed.</summary>
    CaretOnly,

    /// <summary>A line was selected as a whole (set by the view model, not by the classifier).</summary>
    ActiveLineSelect,

    /// <summary>The same line stays active and only its content (or its instance) changed.</summary>
    SameLineIdentity,

    /// <summary>One line was inserted or removed.</summary>
    StructureChanged,

    FullRefresh,
}
