/*
 * Tests the formula template catalog and the custom template list. Every built-in template must
 * insert into a fresh editor. Custom entries are added without duplicates, reordered by target
 * index, loaded back into an editor and removed.
 */
using ElraNex.Core.Editing;
using ElraNex.Core.Export;
using ElraNex.Core.Import;
using ElraNex.Core.Settings;
using Xunit;

namespace ElraNex.Tests.Core;

public class FormularyTests
{
    /// <summary>
    /// Parses LaTeX and wraps it as an entry in the "custom" topic; the ! assumes both steps
    /// succeed. SettingsTests reuses it.
    /// </summary>
    internal static CustomFormulaTemplateEntry Entry(string latex)
    {
        var row = LatexImporter.TryParse(latex).Content!;
        return CustomFormulaTemplates.TryCreateFromRow(row, "custom")!;
    }

    [Fact]
    public void Every_catalog_template_builds_and_inserts()
    {
        // Only built-in topics are checked.
        foreach (var topic in FormulaTemplateCatalog.Topics.Where(t => !FormulaTemplateCatalog.IsCustomTopic(t.Id)))
        {
            var templates = FormulaTemplateCatalog.ForTopic(topic.Id);
            // Every built-in topic has templates; passing the id as the message names the one that
            // failed.
            Assert.NotEmpty(templates);
            // The sign chart entry opens the sign chart instead of inserting a formula.
            foreach (var template in templates.Where(t => t.Id != "ineq-sign-chart"))
                Assert.True(new FormulaEditor().InsertFormulaTemplate(template.Id), template.Id);
        }

        // An unknown topic id such as "geo" normalizes to "custom".
        Assert.Equal("custom", FormulaTemplateCatalog.NormalizeCustomTopicId("geo"));
    }

    [Fact]
    public void A_custom_template_is_added_moved_loaded_and_removed()
    {
        var list = new List<CustomFormulaTemplateEntry>();
        var a = Entry("a^{2}");
        var b = Entry(@"\frac{1}{b}");
        var c = Entry(@"\sqrt{c}");
        Assert.True(CustomFormulaTemplates.TryAdd(list, a));
        Assert.True(CustomFormulaTemplates.TryAdd(list, b));
        Assert.True(CustomFormulaTemplates.TryAdd(list, c));
        // A second add of the same entry is refused, and a freshly parsed copy of "a^{2}" still
        // counts as equivalent, so content is compared rather than object identity.
        Assert.False(CustomFormulaTemplates.TryAdd(list, a));
        Assert.True(CustomFormulaTemplates.ContainsEquivalentContent(list, Entry("a^{2}").Content, "custom"));

        // The index is the target position: 0 moves c to the front, and 3, the list length, moves
        // it to the end; repeating the move when c is already last reports false.
        Assert.True(CustomFormulaTemplates.TryMoveToInTopic(list, "custom", c.Id, 0));
        Assert.Equal([c, a, b], list);
        Assert.True(CustomFormulaTemplates.TryMoveToInTopic(list, "custom", c.Id, 3));
        Assert.Equal([a, b, c], list);
        Assert.False(CustomFormulaTemplates.TryMoveToInTopic(list, "custom", c.Id, 3));

        var editor = new FormulaEditor();
        // TryLoadContent returns the stored row, which inserts back as the same LaTeX.
        Assert.True(editor.InsertFormulaRowAtCaret(CustomFormulaTemplates.TryLoadContent(b)!));
        Assert.Equal(@"\frac{1}{b}", LatexExporter.ToLatex(editor.Document.ActiveLine.Content));

        Assert.True(CustomFormulaTemplates.TryRemove(list, b.Id));
        Assert.Null(CustomFormulaTemplates.Find(list, b.Id));
    }
}
