/*
 * Describes one formula template saved in AppSettings.CustomFormulaTemplates: an id, a title and
 * preview text, plus an optional serialized node tree as its content.
 */
using ElraNex.Core.Persistence;

namespace ElraNex.Core.Settings;

public sealed class CustomFormulaTemplateEntry
{
    public string Id { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Preview { get; set; } = string.Empty;

    public ElraNexNodeDto? Content { get; set; }
}
