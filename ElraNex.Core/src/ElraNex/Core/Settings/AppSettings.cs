using System;
using System.Collections.Generic;


namespace ElraNex.Core.Settings;


/// <summary>
/// Every collection starts empty rather than null, but the public setters still let a caller or
/// deserializer assign null.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Null when no document has been recorded.
    /// </summary>
    public string? LastDocumentPath { get; set; }

    /// <summary>
    /// Defaults to the literal "system" rather than a culture name, so code reading it cannot treat
    /// every value as one.
    /// </summary>
    public string UiLanguage { get; set; } = "system";

    /// <summary>
    /// Author names start as empty strings rather than null.
    /// </summary>
    public string AuthorFirstName { get; set; } = string.Empty;

    public string AuthorLastName { get; set; } = string.Empty;

    public List<RecentDocumentEntry> RecentDocuments { get; set; } = new();

    public double CharacterFontSize { get; set; } = DisplaySettings.DefaultCharacterFontSize;

    public double FormulaLineSpacing { get; set; } = DisplaySettings.DefaultFormulaLineSpacing;

    public double SheetZoomLevel { get; set; } = 1.0;

    /// <summary>Width of the side plot panel.</summary>
    public double SidePlotPanelWidth { get; set; } = DisplaySettings.DefaultSidePlotPanelWidth;

    /// <summary>Width of the formula template panel.</summary>
    public double TemplatePanelWidth { get; set; } = DisplaySettings.DefaultTemplatePanelWidth;

    /// <summary>Tracks symbol usage data.</summary>
    public List<SymbolUsageEntry> SymbolUsage { get; set; } = new();

    /// <summary>The last-used custom bar symbol.</summary>
    public string? LastUsedBarSymbol { get; set; }

    /// <summary>User-created formula templates.</summary>
    public List<CustomFormulaTemplateEntry> CustomFormulaTemplates { get; set; } = new();

    /// <summary>Controls which first-level bars are visible.</summary>
    public ToolbarFirstLevelVisibility FirstLevelBar { get; set; } = new();

    /// <summary>
    /// False until explicitly set.
    /// </summary>
    public bool HasShownAbout { get; set; }

    /// <summary>
    /// User-defined keyboard shortcuts mapping action ID to key gesture string.
    /// </summary>
    public Dictionary<string, string> KeyboardShortcuts { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Persisted Graffetta editing mode toggle.
    /// </summary>
    public bool? GraffettaEnabled { get; set; }

    /// <summary>
    /// Preview edition type. Defaults to "auto".
    /// </summary>
    public string? EditionPreview { get; set; } = "auto";
}
