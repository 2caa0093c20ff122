using System.Text.Json;
using App.Serialization;
using ElraNex.Core.Export;
using ElraNex.Core.Import;
using ElraNex.Core.Model;
using ElraNex.Core.Persistence;
using ElraNex.Core.Settings;

namespace ElraNex.Core.Editing;

/// <summary>The user's own formulas of the formulary (<see cref="CustomFormulaTemplateEntry"/> lists kept in the settings).</summary>
public static class CustomFormulaTemplates
{
    /// <summary>Id prefix that tells a user formula from a built-in template.</summary>
    public const string IdPrefix = "custom-";

    /// <summary>Gives every entry a known custom topic and an id (a blank one becomes a new "custom-…" id).</summary>
    public static void EnsureTopicIds(IList<CustomFormulaTemplateEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        foreach (var entry in entries)
        {
            entry.TopicId = FormulaTemplateCatalog.NormalizeCustomTopicId(entry.TopicId);
            if (string.IsNullOrWhiteSpace(entry.Id))
                entry.Id = NewId();
        }
    }

    /// <summary>The entries of one custom topic, in list order.</summary>
    public static IEnumerable<CustomFormulaTemplateEntry> ForTopic(IReadOnlyList<CustomFormulaTemplateEntry> entries, string? topicId)
    {
        var topic = FormulaTemplateCatalog.NormalizeCustomTopicId(topicId);
        return entries.Where(e => string.Equals(FormulaTemplateCatalog.NormalizeCustomTopicId(e.TopicId), topic, StringComparison.Ordinal));
    }

    public static CustomFormulaTemplateEntry? Find(IReadOnlyList<CustomFormulaTemplateEntry> entries, string id) =>
        entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.Ordinal));

    /// <summary>True when the topic already holds a formula with the same tree.</summary>
    public static bool ContainsEquivalentContent(IReadOnlyList<CustomFormulaTemplateEntry> entries, ElraNexNodeDto? content, string topicId)
    {
        if (content is null)
            return false;
        var key = ContentKey(content);
        return ForTopic(entries, topicId).Any(e => e.Content is not null && ContentKey(e.Content) == key);
    }

    /// <summary>The formula of an entry: its stored tree, else its LaTeX preview; null when neither reads.</summary>
    public static RowNode? TryLoadContent(CustomFormulaTemplateEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        try
        {
            if (entry.Content is not null)
            {
                var row = ElraNexDocumentSerializer.ToRowNode(entry.Content);
                return row.IsEmpty ? null : row;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or ArgumentException)
        {
            return null;
        }

        var parsed = LatexImporter.TryParse(entry.Preview);
        return parsed.Success && parsed.Content is { IsEmpty: false } content ? content : null;
    }

    /// <summary>A new entry for a formula, titled and previewed by its LaTeX; null for an empty formula.</summary>
    public static CustomFormulaTemplateEntry? TryCreateFromRow(RowNode row, string topicId)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.IsEmpty)
            return null;
        var latex = LatexExporter.ToLatex(row);
        if (string.IsNullOrWhiteSpace(latex))
            return null;
        return new CustomFormulaTemplateEntry
        {
            Id = NewId(),
            TopicId = FormulaTemplateCatalog.NormalizeCustomTopicId(topicId),
            Title = latex,
            Preview = latex,
            Content = ElraNexDocumentSerializer.ToNodeDto(row),
        };
    }

    /// <summary>Appends an entry with content and an id not yet in the list.</summary>
    public static bool TryAdd(List<CustomFormulaTemplateEntry> entries, CustomFormulaTemplateEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (entry?.Content is null || string.IsNullOrWhiteSpace(entry.Id) || Find(entries, entry.Id) is not null)
            return false;
        entry.TopicId = FormulaTemplateCatalog.NormalizeCustomTopicId(entry.TopicId);
        entries.Add(entry);
        return true;
    }

    public static bool TryRemove(List<CustomFormulaTemplateEntry> entries, string id)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var entry = Find(entries, id);
        return entry is not null && entries.Remove(entry);
    }

    /// <summary>
    /// Moves an entry within its topic so it stands before the entry now at
    /// <paramref name="insertBeforeIndex"/> of the topic's list (its count for the end). Entries of
    /// other topics keep their places. False when nothing moves.
    /// </summary>
    public static bool TryMoveToInTopic(List<CustomFormulaTemplateEntry> entries, string topicId, string sourceId, int insertBeforeIndex)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var inTopic = ForTopic(entries, topicId).ToList();
        var from = inTopic.FindIndex(e => string.Equals(e.Id, sourceId, StringComparison.Ordinal));
        if (from < 0)
            return false;
        var to = Math.Clamp(insertBeforeIndex, 0, inTopic.Count);
        if (to > from)
            to--;
        if (to == from)
            return false;

        var positions = inTopic.Select(e => entries.IndexOf(e)).ToList();
        var moved = inTopic[from];
        inTopic.RemoveAt(from);
        inTopic.Insert(to, moved);
        for (var i = 0; i < positions.Count; i++)
            entries[positions[i]] = inTopic[i];
        return true;
    }

    private static string NewId() => $"{IdPrefix}{Guid.NewGuid():N}";

    private static string ContentKey(ElraNexNodeDto content) =>
        JsonSerializer.Serialize(content, SettingsJsonContext.Default.ElraNexNodeDto);
}
