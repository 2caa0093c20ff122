/*
 * Covers keyboard shortcut reassignment and its persisted overrides, export and import of
 * settings, stepping the sheet zoom on a tenth grid, and checks that every localized string table
 * has the English keys with the same placeholders.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElraNex.App.Localization;
using ElraNex.Core.Editing;
using ElraNex.Core.Localization;
using ElraNex.Core.Settings;
using Xunit;

namespace ElraNex.Tests.Core;

public class SettingsTests
{
    [Fact]
    public void Reassigning_a_taken_gesture_moves_it_and_survives_a_reload_of_the_overrides()
    {
        // Resolving with no overrides gives the default map.
        var map = KeyboardShortcutMap.Resolve(null);
        var save = map.Get("File.Save");

        // Without reassign, a gesture already held by another command is declined and the same map
        // comes back unchanged.
        var declined = map.Assign("File.Open", save, reassign: false, out _);
        Assert.Same(map, declined);

        // With reassign, a new map gives the gesture to File.Open, unbinds File.Save and hands
        // back the overrides that describe the change.
        var moved = map.Assign("File.Open", save, reassign: true, out var overrides);
        Assert.Equal(save, moved.Get("File.Open"));
        Assert.True(moved.Get("File.Save").IsUnbound);
        Assert.True(moved.TryMatch(save.Ctrl, save.Shift, save.Alt, save.Key, out var id));
        Assert.Equal("File.Open", id);

        // Resolving from the overrides alone must rebuild the same assignment.
        var reloaded = KeyboardShortcutMap.Resolve(overrides);
        Assert.Equal(save, reloaded.Get("File.Open"));
        Assert.True(reloaded.Get("File.Save").IsUnbound);
    }

    [Fact]
    public void Settings_exported_by_settings_transfer_import_back()
    {
        // Zoom level 9 lies above the allowed maximum.
        var settings = new AppSettings { AuthorLastName = "Rossi", SheetZoomLevel = 9, LastDocumentPath = "/tmp/x.smate" };
        settings.CustomFormulaTemplates.Add(FormularyTests.Entry("x+1"));

        var json = SettingsTransfer.Export(settings, "1.0");
        Assert.Equal(SettingsImportError.None, SettingsTransfer.TryParse(json, out var file));
        var current = new AppSettings { LastDocumentPath = "/here.smate" };
        current.CustomFormulaTemplates.Add(FormularyTests.Entry("x+1"));
        // The author comes from the file, the zoom is clamped to Max, and the last document path
        // stays the current one; with replaceFormulas false, the equal "x+1" template is skipped,
        // giving 0 added and 1 skipped.
        var outcome = SettingsTransfer.Apply(current, file!, replaceFormulas: false);

        Assert.Equal("Rossi", outcome.Settings.AuthorLastName);
        Assert.Equal(SheetZoom.Max, outcome.Settings.SheetZoomLevel);
        Assert.Equal("/here.smate", outcome.Settings.LastDocumentPath);
        Assert.Equal((0, 1), (outcome.FormulasAdded, outcome.FormulasSkipped));

        // The replacement needs the exported JSON to contain this exact text with one space after
        // the colon; version 2 is then rejected, while "{}" is not recognised as a settings file.
        Assert.Equal(SettingsImportError.UnsupportedVersion, SettingsTransfer.TryParse(json.Replace("\"formatVersion\": 1", "\"formatVersion\": 2"), out _));
        Assert.Equal(SettingsImportError.NotSettingsFile, SettingsTransfer.TryParse("{}", out _));
    }

    [Fact]
    public void Sheet_zoom_steps_on_a_ten_percent_grid_within_its_bounds()
    {
        // 1.04 steps up to 1.1 and down to 1.0, the neighbouring tenths; Max stays at Max, NaN
        // becomes Default, and 1.5 reads as 150 percent.
        Assert.Equal(1.1, SheetZoom.ZoomIn(1.04));
        Assert.Equal(1.0, SheetZoom.ZoomOut(1.04));
        Assert.Equal(SheetZoom.Max, SheetZoom.ZoomIn(SheetZoom.Max));
        Assert.Equal(SheetZoom.Default, SheetZoom.Clamp(double.NaN));
        Assert.Equal(150, SheetZoom.ToPercent(1.5));
    }

    /// <summary>
    /// Every language's table of the app and of the core holds the keys of its English table, with the same
    /// placeholders: a missing key shows its name on screen, a dropped placeholder loses a value.
    /// </summary>
    [Fact]
    public void Every_string_table_holds_the_english_keys_with_their_placeholders()
    {
        // Both the app and the core assembly, each with its resource name prefix.
        foreach (var (assembly, prefix) in new[] { (typeof(Localizer).Assembly, "ElraNex.App"), (typeof(CoreLocalizer).Assembly, "ElraNex.Core") })
        {
            var english = Table(assembly, prefix, AppLanguages.Fallback);
            foreach (var language in AppLanguages.Supported.Where(l => l != AppLanguages.Fallback))
            {
                var table = Table(assembly, prefix, language);
                Assert.Equal(english.Keys, table.Keys);
                // For each key, the sorted placeholder lists must match; the keys were already
                // checked equal above.
                Assert.All(english, entry => Assert.Equal(Placeholders(entry.Value), Placeholders(table[entry.Key])));
            }
        }
    }

    private static Dictionary<string, string> Table(Assembly assembly, string prefix, string language)
    {
        // The ! assumes a resource exists for every supported language.
        using var stream = assembly.GetManifestResourceStream($"{prefix}.Localization.strings.{language}.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    private static IEnumerable<string> Placeholders(string text)
        => Regex.Matches(text, @"\{\d+[^}]*\}").Select(m => m.Value).Order();
}
