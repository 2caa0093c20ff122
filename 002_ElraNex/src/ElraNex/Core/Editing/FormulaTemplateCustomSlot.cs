namespace ElraNex.Core.Editing;

/// <summary>
/// A user slot of a custom topic: <see cref="LatexKey"/> and <see cref="ButtonKey"/> name the
/// stored formula and the text of its button.
/// </summary>
public sealed record FormulaTemplateCustomSlot(string TopicId, string SlotId, string LatexKey, string ButtonKey);
