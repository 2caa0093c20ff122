/*
 * Turns formula template topics and definitions into display text by building a localization key
 * and looking it up through Localizer. When a stored title already starts with "Tpl.", it is used
 * as the key. Otherwise a key is built from the id, and the title serves only as the fallback
 * text.
 */
using System;
using ElraNex.Core.Editing;

namespace ElraNex.App.Localization;

/// <summary>Display strings for formula templates.</summary>
internal static class FormulaTemplateUi
{
    public static string TopicTitle(string topicId) =>
        Localize($"Tpl.Topic.{topicId}");

    public static string TopicTitle(FormulaTemplateTopic topic) =>
        Localize(
            topic.Title.StartsWith("Tpl.", StringComparison.Ordinal) ? topic.Title : $"Tpl.Topic.{topic.Id}",
            topic.Title);

    public static string TemplateTitle(FormulaTemplateDefinition definition) =>
        Localize(
            definition.Title.StartsWith("Tpl.", StringComparison.Ordinal) ? definition.Title : $"Tpl.{definition.Id}",
            definition.Title);

    public static string TemplateTitle(string id, string fallback) =>
        Localize(fallback.StartsWith("Tpl.", StringComparison.Ordinal) ? fallback : $"Tpl.{id}", fallback);

    /// <summary>
    /// Localizer.T hands back the key itself when no entry exists, so equality with the key signals
    /// a miss. For example, a missing "Tpl.Topic.x" returns the fallback title, or the key when
    /// there is no fallback.
    /// </summary>
    private static string Localize(string key, string? fallback = null)
    {
        var localized = Localizer.T(key);
        return string.Equals(localized, key, StringComparison.Ordinal)
            ? fallback ?? key
            : localized;
    }
}
