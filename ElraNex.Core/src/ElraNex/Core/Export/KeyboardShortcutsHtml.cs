/*
 * Builds a standalone HTML page that lists keyboard shortcuts and writes it to a stream or a file.
 * The page has titled sections, each with its own table. ExportToFile creates the target folder
 * and file, then passes the stream to Export, which writes the UTF-8 bytes of the text from
 * BuildHtml. BuildHtml resolves a KeyboardShortcutMap from the optional overrides, reloads
 * CoreLocalizer, writes the head with inline CSS, then renders each Section from BuildSections and
 * finally the footer. Rebindable actions get their key text from the map through Combo, which
 * falls back to a built-in default, and all variable text passes through H before it enters the
 * markup.
 */
using System.Net;
using System.Text;
using ElraNex.Core.Localization;
using ElraNex.Core.Settings;

namespace ElraNex.Core.Export;

/// <summary>Exports active keyboard shortcuts as a printable HTML page.</summary>
public static class KeyboardShortcutsHtml
{
    /// <summary>
    /// Encodes markup-significant characters so that localized or user-bound text cannot open tags
    /// or break attributes. Null becomes an empty string, so a missing row value or note renders as
    /// an empty cell rather than throwing.
    /// </summary>
    private static string H(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);

    /// <summary>
    /// Writes the footer paragraph body and wraps the documentation path in a code element when the
    /// footer text contains it. The caller supplies the surrounding p tags.
    /// </summary>
    private static void AppendFooter(StringBuilder sb)
    {
        var footer = CoreLocalizer.Tf("Keys.Footer", "StoneMate");
        const string marker = "docs/keyboard-shortcuts.md";
        // The search is ordinal, so the path must appear with exactly this casing. Only its first
        // occurrence is wrapped.
        var index = footer.IndexOf(marker, StringComparison.Ordinal);
        // If the path is missing from the footer text, the whole footer is written as encoded
        // plain text with no code element.
        if (index < 0)
        {
            sb.Append(H(footer));
            return;
        }

        // The raw text is split before encoding, so the index stays valid. Encoding first could
        // lengthen the prefix and shift the position. For example, a footer "See
        // docs/keyboard-shortcuts.md." has index 4 and yields "See ", the wrapped path, and ".".
        sb.Append(H(footer[..index]));
        sb.Append("<code>").Append(H(marker)).Append("</code>");
        sb.Append(H(footer[(index + marker.Length)..]));
    }

    /// <summary>
    /// Returns the key text the map reports for an action, or the fallback when that text is null
    /// or empty. Unbound or unknown actions therefore still show a sensible default on the page.
    /// </summary>
    private static string Combo(KeyboardShortcutMap map, string actionId, string fallback)
    {
        var value = map.Format(actionId);
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    /// <summary>
    /// Builds the favorites range from the first and ninth slots only, e.g. "Ctrl+1 … Ctrl+9" with
    /// defaults. Slots 2 to 8 are never looked up, so custom bindings for them do not show.
    /// </summary>
    private static string SlotRange(KeyboardShortcutMap map)
    {
        var first = Combo(map, "Favorites.Slot1", "Ctrl+1");
        var last = Combo(map, "Favorites.Slot9", "Ctrl+9");
        return first + " … " + last;
    }

    /// <summary>
    /// Writes the full page into a stream the caller owns. The stream is flushed but not closed or
    /// rewound, so the caller must dispose it and reset its position before reading it back.
    /// </summary>
    public static void Export(Stream stream, IReadOnlyDictionary<string, string>? overrides = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var html = BuildHtml(overrides);
        // Encoding.GetBytes emits no byte order mark. The meta charset tag in the head is what
        // declares UTF-8 to the reader.
        var bytes = Encoding.UTF8.GetBytes(html);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    /// <summary>
    /// Writes the page to a file path, replacing any existing file. A null, empty or whitespace
    /// path throws before anything touches the disk.
    /// </summary>
    public static void ExportToFile(string path, IReadOnlyDictionary<string, string>? overrides = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // GetDirectoryName gives null for a root path and an empty string for a bare file name.
        // Both cases skip folder creation and use the path as given.
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);

        // The using declaration disposes the file stream once Export returns or throws, which the
        // stream-based Export does not do itself.
        using var stream = File.Create(path);
        Export(stream, overrides);
    }

    /// <summary>
    /// Produces the complete page as one string. Overrides go to KeyboardShortcutMap.Resolve, and a
    /// null value is passed along unchanged.
    /// </summary>
    public static string BuildHtml(IReadOnlyDictionary<string, string>? overrides = null)
    {
        var map = KeyboardShortcutMap.Resolve(overrides);
        // Reload runs before the Language value or any localized string is read, both here and in
        // BuildSections, so every string on the page comes from the same reloaded state.
        CoreLocalizer.Reload();

        // The capacity is only a starting size. The builder grows as sections are appended.
        var sb = new StringBuilder(8192);
        sb.AppendLine("<!DOCTYPE html>");
        // The lang attribute takes the localizer's current language, so the page's declared
        // language matches the text it contains.
        sb.AppendLine($"<html lang=\"{H(CoreLocalizer.Language)}\">");
        sb.AppendLine("<head>");
        sb.AppendLine("<meta charset=\"utf-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.AppendLine($"<title>{H(CoreLocalizer.Tf("Keys.DocTitle", "StoneMate"))}</title>");
        sb.AppendLine("<style>");
        // All CSS is inline so the saved page needs no other files. The first column takes 32% and
        // the key column 34%, leaving the rest for notes. Below 640px the note column is hidden.
        // kbd uses pre-wrap so the double spaces in the formula key labels stay visible. When
        // printing, the background is dropped and each table is kept from splitting across pages.
        sb.AppendLine(
            ":root {\n" +
            "  --ink: #1a2330;\n" +
            "  --muted: #5a6b7d;\n" +
            "  --accent: #2f4a6e;\n" +
            "  --rule: #d5dde5;\n" +
            "  --bg: #f7f5f1;\n" +
            "  --paper: #ffffff;\n" +
            "  --kbd: #eef2f6;\n" +
            "}\n" +
            "* { box-sizing: border-box; }\n" +
            "body {\n" +
            "  margin: 0;\n" +
            "  font-family: \"Source Sans 3\", \"Segoe UI\", \"Helvetica Neue\", sans-serif;\n" +
            "  color: var(--ink);\n" +
            "  background:\n" +
            "    radial-gradient(ellipse 80% 50% at 10% -10%, #dfe8f2 0%, transparent 55%),\n" +
            "    radial-gradient(ellipse 60% 40% at 100% 0%, #e8e0d4 0%, transparent 50%),\n" +
            "    var(--bg);\n" +
            "  line-height: 1.45;\n" +
            "}\n" +
            "main {\n" +
            "  max-width: 820px;\n" +
            "  margin: 0 auto;\n" +
            "  padding: 2.5rem 1.5rem 3rem;\n" +
            "}\n" +
            "header {\n" +
            "  margin-bottom: 2rem;\n" +
            "  padding-bottom: 1.25rem;\n" +
            "  border-bottom: 1px solid var(--rule);\n" +
            "}\n" +
            ".brand {\n" +
            "  margin: 0 0 0.35rem;\n" +
            "  font-family: Georgia, \"Times New Roman\", serif;\n" +
            "  font-size: 1.65rem;\n" +
            "  font-weight: 700;\n" +
            "  color: var(--accent);\n" +
            "  letter-spacing: 0.02em;\n" +
            "}\n" +
            "h1 {\n" +
            "  margin: 0 0 0.5rem;\n" +
            "  font-size: 1.35rem;\n" +
            "  font-weight: 650;\n" +
            "}\n" +
            ".lead, .intro, footer p {\n" +
            "  margin: 0;\n" +
            "  color: var(--muted);\n" +
            "  font-size: 0.95rem;\n" +
            "}\n" +
            ".intro { margin: 0 0 0.85rem; }\n" +
            "section { margin-bottom: 1.75rem; }\n" +
            "h2 {\n" +
            "  margin: 0 0 0.65rem;\n" +
            "  font-size: 1.05rem;\n" +
            "  color: var(--accent);\n" +
            "}\n" +
            "table {\n" +
            "  width: 100%;\n" +
            "  border-collapse: collapse;\n" +
            "  background: var(--paper);\n" +
            "  border: 1px solid var(--rule);\n" +
            "  border-radius: 6px;\n" +
            "  overflow: hidden;\n" +
            "}\n" +
            "th, td {\n" +
            "  text-align: left;\n" +
            "  padding: 0.55rem 0.75rem;\n" +
            "  vertical-align: top;\n" +
            "  border-bottom: 1px solid var(--rule);\n" +
            "  font-size: 0.92rem;\n" +
            "}\n" +
            "th {\n" +
            "  background: #f0f4f8;\n" +
            "  color: var(--accent);\n" +
            "  font-weight: 600;\n" +
            "  font-size: 0.8rem;\n" +
            "  text-transform: uppercase;\n" +
            "  letter-spacing: 0.04em;\n" +
            "}\n" +
            "tr:last-child td { border-bottom: none; }\n" +
            "td:nth-child(1) { width: 32%; }\n" +
            "td:nth-child(2) { width: 34%; }\n" +
            "kbd {\n" +
            "  display: inline-block;\n" +
            "  font-family: \"JetBrains Mono\", \"Cascadia Code\", Consolas, monospace;\n" +
            "  font-size: 0.86rem;\n" +
            "  font-weight: 500;\n" +
            "  color: var(--accent);\n" +
            "  background: var(--kbd);\n" +
            "  padding: 0.12rem 0.4rem;\n" +
            "  border-radius: 4px;\n" +
            "  white-space: pre-wrap;\n" +
            "}\n" +
            "footer {\n" +
            "  margin-top: 2rem;\n" +
            "  padding-top: 1rem;\n" +
            "  border-top: 1px solid var(--rule);\n" +
            "}\n" +
            "footer code {\n" +
            "  font-family: \"JetBrains Mono\", Consolas, monospace;\n" +
            "  font-size: 0.85em;\n" +
            "}\n" +
            "@media (max-width: 640px) {\n" +
            "  th:nth-child(3), td:nth-child(3) { display: none; }\n" +
            "  td:nth-child(1), td:nth-child(2) { width: auto; }\n" +
            "}\n" +
            "@media print {\n" +
            "  body { background: white; }\n" +
            "  main { max-width: none; padding: 0; }\n" +
            "  table { break-inside: avoid; }\n" +
            "}");
        sb.AppendLine("</style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("<main>");
        sb.AppendLine("<header>");
        // The brand name is a constant but still goes through H, like every other text inserted
        // into the markup.
        sb.AppendLine($"<p class=\"brand\">{H("StoneMate")}</p>");
        sb.AppendLine($"<h1>{H(CoreLocalizer.T("Keys.H1"))}</h1>");
        sb.AppendLine($"<p class=\"lead\">{H(CoreLocalizer.T("Keys.Lead"))}</p>");
        sb.AppendLine($"<p class=\"lead\">{H(CoreLocalizer.T("Keys.Lead.Customizable"))}</p>");
        sb.AppendLine("</header>");

        // BuildSections builds a fresh array on each call, so changes to the map or the language
        // show up the next time BuildHtml runs.
        foreach (var section in BuildSections(map))
        {
            sb.AppendLine("<section>");
            sb.Append("<h2>").Append(H(section.Title)).AppendLine("</h2>");
            // The intro paragraph appears only when the text is non-empty. Sections built with
            // Intro: null never get one, and an empty localized intro is also skipped.
            if (!string.IsNullOrEmpty(section.Intro))
                sb.Append("<p class=\"intro\">").Append(H(section.Intro)).AppendLine("</p>");
            sb.AppendLine("<table>");
            // The header row is looked up and written for every section, so each table is
            // self-contained and repeats the column titles.
            sb.AppendLine($"<thead><tr><th>{H(CoreLocalizer.T("Keys.ThAction"))}</th>" +
                $"<th>{H(CoreLocalizer.T("Keys.ThKeys"))}</th>" +
                $"<th>{H(CoreLocalizer.T("Keys.ThNote"))}</th></tr></thead>");
            sb.AppendLine("<tbody>");
            foreach (var row in section.Rows)
            {
                // Each row becomes three cells, with the key text inside kbd. An empty note, as
                // several rows pass, leaves the third cell blank.
                sb.Append("<tr><td>")
                .Append(H(row.Action))
                .Append("</td><td><kbd>")
                .Append(H(row.Keys))
                .Append("</kbd></td><td>")
                .Append(H(row.Note))
                .AppendLine("</td></tr>");
            }

            sb.AppendLine("</tbody></table>");
            sb.AppendLine("</section>");
        }

        sb.AppendLine("<footer>");
        sb.Append("<p>");
        // The footer text is written between the p tags opened and closed here, with the
        // documentation path marked as code when it is present.
        AppendFooter(sb);
        sb.AppendLine("</p>");
        sb.AppendLine("</footer>");
        sb.AppendLine("</main>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");
        return sb.ToString();
    }

    /// <summary>
    /// Declares the seven sections and their rows in display order. Key cells come from three
    /// sources. Combo reads the map for rebindable actions, so overrides apply. Literal strings
    /// such as "Alt+F4", "F7", "Esc" and the formula symbols are never looked up in the map. Some
    /// key cells are localized text, for gestures without a map entry. Paired actions are joined
    /// with " / ", e.g. "Ctrl+Z / Ctrl+Y" with defaults. The favorites row appears twice with
    /// different notes. The strike-through key text is built by passing the Formula.Cancel
    /// combination to CoreLocalizer.Tf.
    /// </summary>
    private static Section[] BuildSections(KeyboardShortcutMap map)
        => new[]
        {
            new Section(
                CoreLocalizer.T("Keys.S.Formula.Title"),
                CoreLocalizer.T("Keys.S.Formula.Intro"),
                [
                    new Row(CoreLocalizer.T("Keys.R.Frac.A"), "/  (Shift+7)", CoreLocalizer.T("Keys.R.Frac.N")),
                    new Row(CoreLocalizer.T("Keys.R.Pow.A"), "^  (Shift+ì)", CoreLocalizer.T("Keys.R.Pow.N")),
                    new Row(CoreLocalizer.T("Keys.R.Sub.A"), "_  (Shift+-)", CoreLocalizer.T("Keys.R.Sub.N")),
                    new Row(CoreLocalizer.T("Keys.R.Mul.A"), "*  (Shift++)", ""),
                    new Row(CoreLocalizer.T("Keys.R.Paren.A"), "(  (Shift+8)", CoreLocalizer.T("Keys.R.Paren.N")),
                    new Row(CoreLocalizer.T("Keys.R.Brack.A"), "[  (AltGr+è)", CoreLocalizer.T("Keys.R.Brack.N")),
                    new Row(CoreLocalizer.T("Keys.R.Sys.A"), "{  (AltGr+Shift+è)", CoreLocalizer.T("Keys.R.Sys.N")),
                    new Row(CoreLocalizer.T("Keys.R.Eq.A"), "=  (Shift+0)", ""),
                    new Row(
                        CoreLocalizer.T("Graffetta.Root"),
                        Combo(map, "Formula.Root", "Ctrl+R"),
                        CoreLocalizer.Tf("Keys.R.Sqrt.N", "StoneMate")),
                    new Row(
                        CoreLocalizer.T("Keys.R.Abs.A"),
                        Combo(map, "Formula.Abs", "Ctrl+|"),
                        CoreLocalizer.Tf("Keys.R.Abs.N", "StoneMate")),
                    new Row(
                        CoreLocalizer.T("Keys.R.Cancel.A"),
                        Combo(map, "Formula.Cancel", "Ctrl+Shift+X"),
                        CoreLocalizer.T("Keys.R.Cancel.N")),
                    new Row(
                        CoreLocalizer.T("Keys.R.Fav.A"),
                        SlotRange(map),
                        CoreLocalizer.T("Keys.R.Fav.N")),
                ]),
            new Section(
                CoreLocalizer.T("Keys.S.Doc.Title"),
                Intro: null,
                [
                    new Row(CoreLocalizer.T("Keys.R.New.A"), Combo(map, "File.New", "Ctrl+N"), ""),
                    new Row(CoreLocalizer.T("Keys.R.Open.A"), Combo(map, "File.Open", "Ctrl+O"), ""),
                    new Row(CoreLocalizer.T("Keys.R.Save.A"), Combo(map, "File.Save", "Ctrl+S"), CoreLocalizer.T("Keys.R.Save.N")),
                    new Row(CoreLocalizer.T("Keys.R.SaveAs.A"), Combo(map, "File.SaveAs", "Ctrl+Shift+S"), ""),
                    new Row(CoreLocalizer.T("Keys.R.Print.A"), Combo(map, "File.Print", "Ctrl+P"), CoreLocalizer.T("Keys.R.Print.N")),
                    new Row(CoreLocalizer.T("Keys.R.Quit.A"), "Alt+F4", ""),
                    new Row(CoreLocalizer.T("Keys.R.Zoom.A"), Combo(map, "View.ZoomIn", "Ctrl++") + " / " + Combo(map, "View.ZoomOut", "Ctrl+−"), CoreLocalizer.T("Keys.R.Zoom.N")),
                    new Row(CoreLocalizer.T("Keys.R.Zoom100.A"), Combo(map, "View.ZoomReset", "Ctrl+0"), ""),
                    new Row(CoreLocalizer.T("Keys.R.Undo.A"), Combo(map, "Edit.Undo", "Ctrl+Z") + " / " + Combo(map, "Edit.Redo", "Ctrl+Y"), CoreLocalizer.T("Keys.R.Undo.N")),
                    new Row(CoreLocalizer.T("Keys.R.Copy.A"), Combo(map, "Edit.Copy", "Ctrl+C"), CoreLocalizer.T("Keys.R.Copy.N")),
                    new Row(CoreLocalizer.T("Keys.R.Cut.A"), Combo(map, "Edit.Cut", "Ctrl+X"), CoreLocalizer.T("Keys.R.Cut.N")),
                    new Row(CoreLocalizer.T("Keys.R.Paste.A"), Combo(map, "Edit.Paste", "Ctrl+V"), CoreLocalizer.T("Keys.R.Paste.N")),
                ]),
            new Section(
                CoreLocalizer.T("Keys.S.Rows.Title"),
                Intro: null,
                [
                    new Row(CoreLocalizer.T("Keys.R.NewLine.A"), CoreLocalizer.T("Keys.R.NewLine.K"), CoreLocalizer.T("Keys.R.NewLine.N")),
                    new Row(CoreLocalizer.T("Keys.R.NewColumn.A"), CoreLocalizer.T("Keys.R.NewColumn.K"), CoreLocalizer.T("Keys.R.NewColumn.N")),
                    new Row(CoreLocalizer.T("Keys.R.Dup.A"), Combo(map, "Edit.Duplicate", "Ctrl+D"), CoreLocalizer.T("Keys.R.Dup.N")),
                    new Row(CoreLocalizer.T("Keys.R.DelLine.A"), Combo(map, "Edit.DeleteLine", "Ctrl+Shift+Delete"), CoreLocalizer.T("Keys.R.DelLine.N")),
                    new Row(CoreLocalizer.T("Keys.R.Move.A"), Combo(map, "Edit.MoveLineUp", "Alt+↑") + " / " + Combo(map, "Edit.MoveLineDown", "Alt+↓"), CoreLocalizer.T("Keys.R.Move.N")),
                    new Row(CoreLocalizer.T("Keys.R.Slot.A"), "Tab / Shift+Tab", CoreLocalizer.T("Keys.R.Slot.N")),
                    new Row(CoreLocalizer.T("Keys.R.EscMode.A"), "Esc", CoreLocalizer.T("Keys.R.EscMode.N")),
                ]),
            new Section(
                CoreLocalizer.T("Keys.S.Text.Title"),
                CoreLocalizer.T("Keys.S.Text.Intro"),
                [
                    new Row(CoreLocalizer.T("Keys.R.Bold.A"), Combo(map, "Text.Bold", "Ctrl+B"), CoreLocalizer.T("Keys.R.Bold.N")),
                    new Row(CoreLocalizer.T("Keys.R.Italic.A"), Combo(map, "Text.Italic", "Ctrl+I"), ""),
                    new Row(CoreLocalizer.T("Keys.R.Under.A"), Combo(map, "Text.Underline", "Ctrl+U"), ""),
                    new Row(CoreLocalizer.T("Keys.R.SelAll.A"), Combo(map, "Edit.SelectAll", "Ctrl+A"), CoreLocalizer.T("Keys.R.SelAll.N")),
                ]),
            new Section(
                CoreLocalizer.T("Keys.S.Insert.Title"),
                CoreLocalizer.T("Keys.S.Insert.Intro"),
                [
                    new Row(CoreLocalizer.T("Keys.R.Strike.A"), CoreLocalizer.Tf("Keys.R.Strike.K", Combo(map, "Formula.Cancel", "Ctrl+Shift+X")), CoreLocalizer.T("Keys.R.Strike.N")),
                    new Row(CoreLocalizer.T("Keys.R.Fav.A"), SlotRange(map), CoreLocalizer.T("Keys.R.FavBar.N")),
                    new Row(CoreLocalizer.T("Template.Toggle"), Combo(map, "View.TemplatePanel", "Ctrl+Shift+T"), CoreLocalizer.T("Menu.View.Template.Checkbox.Tooltip")),
                    new Row(CoreLocalizer.T("Keys.R.Graffetta.A"), Combo(map, "Help.Graffetta", "Ctrl+Shift+H"), CoreLocalizer.T("Keys.R.Graffetta.N")),
                    new Row(CoreLocalizer.T("Keys.R.IndexTree.A"), "F7", ""),
                    new Row(CoreLocalizer.T("Keys.R.AnTab.A"), CoreLocalizer.T("Keys.R.AnTab.K"), CoreLocalizer.T("Keys.R.AnTab.N")),
                    new Row(CoreLocalizer.T("Keys.R.BaseTab.A"), CoreLocalizer.T("Keys.R.BaseTab.K"), CoreLocalizer.T("Keys.R.BaseTab.N")),
                ]),
            new Section(
                CoreLocalizer.T("Keys.S.Ocr.Title"),
                CoreLocalizer.T("Keys.S.Ocr.Intro"),
                [
                    new Row(CoreLocalizer.T("Keys.R.OcrFile.A"), CoreLocalizer.T("Keys.R.OcrFile.K"), CoreLocalizer.T("Keys.R.OcrFile.N")),
                    new Row(CoreLocalizer.T("Keys.R.OcrScreen.A"), CoreLocalizer.T("Keys.R.OcrFile.K"), CoreLocalizer.T("Keys.R.OcrScreen.N")),
                    new Row(CoreLocalizer.T("Keys.R.Graph.A"), CoreLocalizer.T("Keys.R.Graph.K"), CoreLocalizer.T("Keys.R.Graph.N")),
                    new Row(CoreLocalizer.T("Handwriting.Expand.Title"), CoreLocalizer.T("Menu.Edit.HandwritingFormula.Tooltip"), CoreLocalizer.T("Handwriting.Expand.Hint.External")),
                    new Row(CoreLocalizer.T("Keys.R.Draw.A"), CoreLocalizer.T("Keys.R.Draw.K"), CoreLocalizer.T("Keys.R.Draw.N")),
                    new Row(CoreLocalizer.T("Keys.R.DrawCurve.A"), CoreLocalizer.T("Keys.R.DrawCurve.K"), CoreLocalizer.T("Keys.R.DrawCurve.N")),
                ]),
            new Section(
                CoreLocalizer.T("Keys.S.Draw.Title"),
                Intro: null,
                [
                    new Row(CoreLocalizer.T("Keys.R.DrawZoom.A"), CoreLocalizer.T("Keys.R.DrawZoom.K"), CoreLocalizer.T("Keys.R.DrawZoom.N")),
                    new Row(CoreLocalizer.T("Keys.R.DrawPan.A"), CoreLocalizer.T("Keys.R.DrawPan.K"), CoreLocalizer.T("Keys.R.DrawPan.N")),
                    new Row(CoreLocalizer.T("Keys.R.DrawUndo.A"), CoreLocalizer.T("Keys.R.DrawUndo.K"), CoreLocalizer.T("Keys.R.DrawUndo.N")),
                    new Row(CoreLocalizer.T("Keys.R.DrawEsc.A"), CoreLocalizer.T("Keys.R.DrawEsc.K"), CoreLocalizer.T("Keys.R.DrawEsc.N")),
                    new Row(CoreLocalizer.T("Keys.R.DrawDel.A"), CoreLocalizer.T("Keys.R.DrawDel.K"), CoreLocalizer.T("Keys.R.DrawDel.N")),
                ]),
        };

    /// <summary>Section of the HTML keyboard list (title, optional intro, table rows).</summary>
    private sealed record Section(
        string Title,
        string? Intro,
        IReadOnlyList<Row> Rows);

    /// <summary>Table row: action name, key combination, optional help note.</summary>
    private sealed record Row(string Action, string Keys, string Note);
}
