/*
 * Turns a Markdown manual into one self-contained HTML page with an embedded style sheet.
 * ExportToFile reads the source and writes the page, and Build wraps the rendered body in the
 * document shell. RenderBody walks the lines once and hands each kind of block to a renderer,
 * which consumes that block's lines and returns the index of the next unread line. Block renderers
 * pass their text through RenderInline, which handles code spans, links, bold, emphasis, backslash
 * escapes and entities, and escapes everything else. Headings get anchors made unique within one
 * call, and the first level-1 heading becomes the page title.
 */
using System.Text;

namespace ElraNex.Core.Export;

/// <summary>
/// Converts the UTF-8 Markdown user manual into a standalone HTML document.
/// </summary>
/// <remarks>
/// The manual is a closed document we author ourselves, so this is a small
/// CommonMark-subset converter (ATX headings, bold/emphasis, code, links,
/// lists, blockquotes, pipe tables, horizontal rules) rather than a
/// general-purpose engine. Raw HTML lines pass through unchanged.
/// </remarks>
public static class UserManualHtml
{
    /// <summary>
    /// Converts the Markdown manual and writes the resulting HTML document to
    /// <paramref name="htmlPath"/> as UTF-8, creating any missing directories.
    /// </summary>
    /// <param name="markdownPath">Path of the source Markdown file.</param>
    /// <param name="htmlPath">Destination path of the HTML file.</param>
    /// <param name="language">BCP 47 language code written to the HTML lang attribute.</param>
    public static void ExportToFile(string markdownPath, string htmlPath, string language)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(markdownPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(htmlPath);

        // File.ReadAllText honours a byte order mark if one is present and otherwise reads UTF-8,
        // which matches the encoding the manual is authored in.
        string markdown = File.ReadAllText(markdownPath);
        string html = Build(markdown, language);
        // A bare file name has an empty directory part, so nothing is created and the file is
        // written relative to the current directory.
        string? directory = Path.GetDirectoryName(htmlPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // UTF8Encoding(false) writes no byte order mark; the meta charset tag emitted by Build
        // already declares UTF-8.
        File.WriteAllText(htmlPath, html, new UTF8Encoding(false));
    }

    /// <summary>
    /// Renders the Markdown manual as a complete standalone HTML document.
    /// </summary>
    /// <param name="markdown">The manual source.</param>
    /// <param name="language">BCP 47 language code written to the HTML lang attribute.</param>
    public static string Build(string markdown, string language)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        // A null or blank language falls back to "en". Otherwise the tag is trimmed, lower-cased
        // and cut to its first two characters, so "pt-BR" becomes "pt" and " EN-us " becomes "en".
        string lang = string.IsNullOrWhiteSpace(language) ? "en" : language.Trim().ToLowerInvariant();
        if (lang.Length > 2)
        {
            lang = lang[..2];
        }

        // The body is rendered before the head because the title written into the head is only
        // known after the headings have been scanned.
        string body = RenderBody(markdown, out string title);

        // The capacity is the source length plus room for the shell and the style sheet, which
        // only avoids early regrowth and does not limit the output.
        StringBuilder builder = new(markdown.Length + 4096);
        builder.AppendLine("<!DOCTYPE html>");
        builder.AppendLine($"<html lang=\"{EscapeHtml(lang)}\">");
        builder.AppendLine("<head>");
        builder.AppendLine("<meta charset=\"utf-8\">");
        builder.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        builder.AppendLine($"<title>{EscapeHtml(title)}</title>");
        builder.AppendLine("<style>");
        builder.AppendLine(StyleSheet);
        builder.AppendLine("</style>");
        builder.AppendLine("</head>");
        builder.AppendLine("<body>");
        builder.AppendLine("<main>");
        builder.Append(body);
        builder.AppendLine("</main>");
        builder.AppendLine("</body>");
        builder.AppendLine("</html>");

        return builder.ToString();
    }

    private static string RenderBody(string markdown, out string title)
    {
        // This default stays as the title when the manual has no usable level-1 heading.
        title = "StoneMate";
        // "\r\n" is replaced before lone '\r', so a Windows line ending becomes one newline rather
        // than two and does not create an extra blank line.
        string normalized = markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        string[] lines = normalized.Split('\n');

        StringBuilder builder = new(normalized.Length);
        // This set lives for the whole call, so two headings that slug the same way get distinct
        // ids, such as "faq" and then "faq-2".
        HashSet<string> usedAnchors = new(StringComparer.Ordinal);
        int index = 0;
        // The order of the checks matters. Comments are tested before the general '<' pass-through
        // because "<!--" also starts with '<'. Each branch either advances index itself or takes
        // the index returned by a renderer.
        while (index < lines.Length)
        {
            string raw = lines[index];
            string trimmed = raw.Trim();

            if (IsHtmlCommentLine(raw))
            {
                index = SkipComment(lines, index);
                continue;
            }

            if (trimmed.Length == 0)
            {
                index++;
                continue;
            }

            // Raw HTML is copied one line at a time with its indentation kept and only trailing
            // whitespace removed. Markdown inside such a line is not processed.
            if (trimmed.StartsWith('<'))
            {
                builder.AppendLine(raw.TrimEnd());
                index++;
                continue;
            }

            if (TryRenderHeading(trimmed, out int level, out string headingText))
            {
                // Only the first level-1 heading sets the title, because after that the title no
                // longer equals the default. For example, "# User Guide" followed by "# Appendix"
                // gives the title "User Guide".
                if (level == 1 && title == "StoneMate")
                {
                    title = headingText;
                }

                // ToSlug emits only letters, digits and hyphens, but the anchor is still escaped
                // because it is written inside an attribute value.
                string anchor = UniqueAnchor(ToSlug(headingText), usedAnchors);
                builder.Append("<h").Append(level).Append(" id=\"").Append(EscapeHtml(anchor)).Append("\">")
                    .Append(RenderInline(headingText)).Append("</h").Append(level).AppendLine(">");
                index++;
                continue;
            }

            if (IsHorizontalRule(trimmed))
            {
                builder.AppendLine("<hr>");
                index++;
                continue;
            }

            if (trimmed.StartsWith("|", StringComparison.Ordinal))
            {
                index = RenderTable(lines, index, builder);
                continue;
            }

            // A quote must be "> text" or a lone ">". A line such as ">text", with no space, falls
            // through to the paragraph renderer.
            if (trimmed.StartsWith("> ", StringComparison.Ordinal) || trimmed == ">")
            {
                index = RenderBlockquote(lines, index, builder);
                continue;
            }

            if (IsUnordered(trimmed) || IsOrdered(trimmed))
            {
                index = RenderList(lines, index, builder);
                continue;
            }

            // RenderParagraph stops on the same block starts tested above, and the current line
            // matched none of them, so the call always consumes at least one line and the loop
            // keeps moving forward.
            index = RenderParagraph(lines, index, builder);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Joins consecutive plain lines with single spaces into one paragraph, so a soft line break in
    /// the source becomes a space. The paragraph ends at a blank line or at any line that would
    /// start another block.
    /// </summary>
    private static int RenderParagraph(string[] lines, int start, StringBuilder builder)
    {
        List<string> parts = [];
        int index = start;
        while (index < lines.Length)
        {
            string current = lines[index];
            string trimmed = current.Trim();
            if (trimmed.Length == 0)
            {
                break;
            }

            if (IsHtmlCommentLine(current)
                || trimmed.StartsWith('<')
                || TryRenderHeading(trimmed, out _, out _)
                || IsHorizontalRule(trimmed)
                || trimmed.StartsWith('|')
                || trimmed.StartsWith("> ", StringComparison.Ordinal)
                || trimmed == ">"
                || IsUnordered(trimmed)
                || IsOrdered(trimmed))
            {
                break;
            }

            parts.Add(trimmed);
            index++;
        }

        if (parts.Count > 0)
        {
            builder.Append("<p>").Append(RenderInline(string.Join(" ", parts))).AppendLine("</p>");
        }

        return index;
    }

    /// <summary>
    /// Gathers consecutive quote lines into one paragraph. A lone "&gt;" is skipped and does not
    /// start a new paragraph, so "&gt; a", "&gt;", "&gt; b" renders as "a b". If the block holds
    /// only lone "&gt;" lines, an empty quote is emitted.
    /// </summary>
    private static int RenderBlockquote(string[] lines, int start, StringBuilder builder)
    {
        List<string> quoted = [];
        int index = start;
        while (index < lines.Length)
        {
            string trimmed = lines[index].Trim();
            if (trimmed.StartsWith("> ", StringComparison.Ordinal))
            {
                quoted.Add(trimmed[2..].Trim());
                index++;
            }
            else if (trimmed == ">")
            {
                index++;
            }
            else
            {
                break;
            }
        }

        builder.Append("<blockquote><p>").Append(RenderInline(string.Join(" ", quoted))).AppendLine("</p></blockquote>");
        return index;
    }

    /// <summary>
    /// The list type is fixed by its first line. A line of the other type, or any non-item line,
    /// ends the list, and the main loop then starts a new list or block. Lines are trimmed first,
    /// so indentation is ignored and nested items become items of the same flat list.
    /// </summary>
    private static int RenderList(string[] lines, int start, StringBuilder builder)
    {
        bool ordered = IsOrdered(lines[start].Trim());
        builder.AppendLine(ordered ? "<ol>" : "<ul>");
        int index = start;
        while (index < lines.Length)
        {
            string trimmed = lines[index].Trim();
            if (ordered)
            {
                if (!IsOrdered(trimmed))
                {
                    break;
                }

                // StripOrdered drops the number, so the list always renumbers from 1 in the
                // browser whatever numbers the source uses.
                builder.Append("<li>").Append(RenderInline(StripOrdered(trimmed))).AppendLine("</li>");
            }
            else
            {
                if (!IsUnordered(trimmed))
                {
                    break;
                }

                // Cutting two characters is safe because IsUnordered has already confirmed that
                // the line starts with "- ".
                builder.Append("<li>").Append(RenderInline(trimmed[2..].Trim())).AppendLine("</li>");
            }

            index++;
        }

        builder.AppendLine(ordered ? "</ol>" : "</ul>");
        return index;
    }

    /// <summary>
    /// Consumes every consecutive line that starts with '|'. Divider rows are dropped wherever they
    /// appear, and the first remaining row becomes the header. A single row produces only a thead,
    /// and a table made only of divider lines produces an empty table element. Rows are written
    /// with the number of cells they have, without padding.
    /// </summary>
    private static int RenderTable(string[] lines, int start, StringBuilder builder)
    {
        List<string[]> rows = [];
        int index = start;
        while (index < lines.Length && lines[index].Trim().StartsWith('|'))
        {
            string[] cells = SplitTableCells(lines[index].Trim());
            if (!IsDividerRow(cells))
            {
                rows.Add(cells);
            }

            index++;
        }

        builder.AppendLine("<table>");
        for (int row = 0; row < rows.Count; row++)
        {
            if (row == 0)
            {
                builder.AppendLine("<thead><tr>");
            }
            else if (row == 1)
            {
                builder.AppendLine("<tbody>");
                builder.AppendLine("<tr>");
            }
            else
            {
                builder.AppendLine("<tr>");
            }

            string cellTag = row == 0 ? "th" : "td";
            foreach (string cell in rows[row])
            {
                builder.Append('<').Append(cellTag).Append('>').Append(RenderInline(cell.Trim())).Append("</").Append(cellTag).Append('>');
            }

            builder.AppendLine("</tr>");

            if (row == 0)
            {
                builder.AppendLine("</thead>");
            }
        }

        // A tbody is opened only when a second row exists, so it is closed under the same
        // condition to keep the tags balanced.
        if (rows.Count > 1)
        {
            builder.AppendLine("</tbody>");
        }

        builder.AppendLine("</table>");
        return index;
    }

    /// <summary>
    /// Splits on '|' except inside backtick code spans, so "| `a|b` | c |" yields "`a|b`" and "c".
    /// The backticks stay in the cell text so RenderInline can still render the span.
    /// </summary>
    private static string[] SplitTableCells(string line)
    {
        List<string> cells = [];
        StringBuilder current = new();
        bool inCode = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // Each backtick toggles the code state, so an odd count leaves the rest of the line in
            // code and stops it from being split any further.
            if (c == '`')
            {
                inCode = !inCode;
                current.Append(c);
                continue;
            }

            if (c == '|' && !inCode)
            {
                cells.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        cells.Add(current.ToString());

        // A row written as "| a | b |" is split around its fences, leaving one
        // empty cell at each end; a genuine empty cell lives in the middle.
        if (cells.Count > 0 && cells[0].Trim().Length == 0)
        {
            cells.RemoveAt(0);
        }

        if (cells.Count > 0 && cells[^1].Trim().Length == 0)
        {
            cells.RemoveAt(cells.Count - 1);
        }

        return cells.ToArray();
    }

    /// <summary>
    /// A row counts as a divider only when every cell is non-empty and made only of '-', ':' and
    /// spaces. For example, "---", ":--" and ":-:" qualify, but a row with a blank cell does not.
    /// </summary>
    private static bool IsDividerRow(IReadOnlyList<string> cells)
    {
        if (cells.Count == 0)
        {
            return false;
        }

        foreach (string cell in cells)
        {
            string value = cell.Trim();
            if (value.Length == 0)
            {
                return false;
            }

            foreach (char c in value)
            {
                if (c != '-' && c != ':' && c != ' ')
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Scans left to right, and at each position the first construct that matches wins: backslash
    /// escape, code span, link, bold, emphasis, entity, then a plain escaped character. Link
    /// labels, bold and emphasis are rendered recursively, while code span text is only escaped.
    /// </summary>
    internal static string RenderInline(string text)
    {
        StringBuilder result = new(text.Length + 16);
        int index = 0;
        while (index < text.Length)
        {
            // A backslash emits the next character literally, so "\*" gives "*" and does not start
            // emphasis. A backslash at the very end has no partner and is written as a plain
            // character.
            if (text[index] == '\\' && index + 1 < text.Length)
            {
                result.Append(EscapeHtml(text[index + 1].ToString()));
                index += 2;
                continue;
            }

            if (text[index] == '`')
            {
                int close = text.IndexOf('`', index + 1);
                // IndexOf returns -1 when there is no closing backtick, so an unmatched backtick
                // fails this test and is written as plain text.
                if (close > index)
                {
                    result.Append("<code>").Append(EscapeHtml(text[(index + 1)..close])).Append("</code>");
                    index = close + 1;
                    continue;
                }
            }

            if (text[index] == '[')
            {
                int closeBracket = text.IndexOf("](", index, StringComparison.Ordinal);
                if (closeBracket > index)
                {
                    int closeParen = text.IndexOf(')', closeBracket + 2);
                    if (closeParen > closeBracket)
                    {
                        string label = text[(index + 1)..closeBracket];
                        // The href is escaped and not parsed further, so a double quote in it
                        // becomes "&quot;" and stays inside the attribute.
                        string href = text[(closeBracket + 2)..closeParen];
                        result.Append("<a href=\"").Append(EscapeHtml(href)).Append("\">")
                            .Append(RenderInline(label)).Append("</a>");
                        index = closeParen + 1;
                        continue;
                    }
                }
            }

            if (index + 1 < text.Length && text[index] == '*' && text[index + 1] == '*')
            {
                int close = text.IndexOf("**", index + 2, StringComparison.Ordinal);
                if (close > index)
                {
                    result.Append("<strong>").Append(RenderInline(text[(index + 2)..close])).Append("</strong>");
                    index = close + 2;
                    continue;
                }
            }

            if (text[index] == '*')
            {
                int close = text.IndexOf('*', index + 1);
                // The closing star must not sit directly after the opening one. As a result, "**"
                // left over from failed bold matching, or a lone "*" with no partner, is written
                // as a plain character.
                if (close > index + 1)
                {
                    result.Append("<em>").Append(RenderInline(text[(index + 1)..close])).Append("</em>");
                    index = close + 1;
                    continue;
                }
            }

            // Without this, authored entities such as "&copy;" or "&#x2014;" would be escaped a
            // second time into "&amp;copy;".
            if (text[index] == '&' && TryMatchEntity(text, index, out string entity))
            {
                result.Append(entity);
                index += entity.Length;
                continue;
            }

            result.Append(EscapeHtml(text[index].ToString()));
            index++;
        }

        return result.ToString();
    }

    /// <summary>
    /// Returns true when the text at <paramref name="index"/> starts with an HTML
    /// entity that should pass through unescaped (a named, decimal or hex reference).
    /// </summary>
    private static bool TryMatchEntity(string text, int index, out string entity)
    {
        // The '&' check repeats the caller's test so the method stands on its own.
        entity = string.Empty;
        // At least four characters from the '&' are needed, for example "&lt;".
        if (index + 3 >= text.Length || text[index] != '&')
        {
            return false;
        }

        int close = text.IndexOf(';', index + 1);
        // The first ';' after the '&' must come directly after a non-empty body, and the whole
        // reference can be at most 16 characters including '&' and ';'. Text such as "& more;"
        // fails the later body checks and is escaped.
        if (close <= index + 1 || close - index > 16)
        {
            return false;
        }

        string body = text[(index + 1)..close];
        bool valid = body.Length > 0;
        if (valid)
        {
            if (body[0] == '#')
            {
                bool decimalDigits = body[1..].All(char.IsDigit);
                // "&#x2014;" has the body "#x2014". It fails the decimal test because of the 'x'
                // and passes the hex test. "&#169;" passes the decimal test.
                bool hexDigits = body.Length > 2 && (body[1] == 'X' || body[1] == 'x')
                    && body[2..].All(Uri.IsHexDigit);
                valid = decimalDigits || hexDigits;
            }
            else
            {
                // Named references may contain only letters, so "&copy;" passes, while "&a b;" and
                // "&x1;" are escaped.
                valid = body.All(char.IsLetter);
            }
        }

        if (!valid)
        {
            return false;
        }

        entity = text[index..(close + 1)];
        return true;
    }

    /// <summary>
    /// Lower-cases the heading, keeps letters and digits, turns spaces, hyphens and underscores
    /// into one hyphen, and drops everything else. For example, "What's New -- Setup" becomes
    /// "whats-new-setup". Leading and trailing hyphens are removed, and a heading left with no
    /// characters becomes "section".
    /// </summary>
    internal static string ToSlug(string heading)
    {
        StringBuilder result = new(heading.Length);
        string lower = heading.Trim().ToLowerInvariant();
        foreach (char c in lower)
        {
            if (char.IsLetterOrDigit(c))
            {
                result.Append(c);
            }
            else if (c is ' ' or '-' or '_')
            {
                if (result.Length == 0 || result[^1] != '-')
                {
                    result.Append('-');
                }
            }
        }

        string slugged = System.Text.RegularExpressions.Regex.Replace(result.ToString(), "-{2,}", "-").Trim('-');
        return slugged.Length == 0 ? "section" : slugged;
    }

    /// <summary>
    /// HashSet.Add returns false for a value it already holds, so suffixes are tried from 2 upward
    /// until one is free. Three "FAQ" headings give "faq", "faq-2" and "faq-3".
    /// </summary>
    private static string UniqueAnchor(string baseAnchor, HashSet<string> used)
    {
        string anchor = baseAnchor;
        int suffix = 2;
        while (!used.Add(anchor))
        {
            anchor = baseAnchor + "-" + suffix;
            suffix++;
        }

        return anchor;
    }

    /// <summary>
    /// Consumes lines up to and including the first one that contains "--&gt;", so a one-line
    /// comment consumes only itself. Text after "--&gt;" on that line is dropped, and a comment
    /// that is never closed consumes the rest of the document.
    /// </summary>
    private static int SkipComment(string[] lines, int start)
    {
        int index = start;
        while (index < lines.Length)
        {
            bool closes = lines[index].Contains("-->", StringComparison.Ordinal);
            index++;
            if (closes)
            {
                break;
            }
        }

        return index;
    }

    private static bool IsHtmlCommentLine(string line)
    {
        return line.TrimStart().StartsWith("<!--", StringComparison.Ordinal);
    }

    /// <summary>
    /// Counts the leading '#' characters, which must number 1 to 6 and be followed by a space. "##
    /// Setup" gives level 2 and the text "Setup", while "#Setup" and "####### x" are rejected and
    /// fall through to a paragraph. Any trailing '#' characters stay in the text.
    /// </summary>
    private static bool TryRenderHeading(string line, out int level, out string text)
    {
        level = 0;
        text = string.Empty;
        while (level < line.Length && line[level] == '#')
        {
            level++;
        }

        if (level < 1 || level > 6 || level >= line.Length || line[level] != ' ')
        {
            level = 0;
            return false;
        }

        text = line[(level + 1)..].Trim();
        // Because callers pass trimmed lines, a line made only of '#' characters never reaches
        // this point with text, so it is treated as a paragraph.
        return text.Length > 0;
    }

    private static bool IsHorizontalRule(string line)
    {
        // Only three or more hyphens count as a rule, so "***" and "___" stay as paragraph text.
        return line.Length >= 3 && line.All(c => c == '-');
    }

    private static bool IsUnordered(string line)
    {
        // Only "- " marks a bullet item, so lines starting with "* " or "+ " are treated as
        // paragraphs.
        return line.StartsWith("- ", StringComparison.Ordinal);
    }

    private static bool IsOrdered(string line)
    {
        int i = 0;
        while (i < line.Length && char.IsDigit(line[i]))
        {
            i++;
        }

        // One or more digits must be followed by ". " and at least one more character. "10. Step"
        // matches, while "1.Step" does not.
        return i > 0 && i + 1 < line.Length && line[i] == '.' && line[i + 1] == ' ';
    }

    private static string StripOrdered(string line)
    {
        // IsOrdered has already confirmed digits followed by ". ", so the first ". " is the one
        // after the number. For example, "12. Open" becomes "Open".
        int separator = line.IndexOf(". ", StringComparison.Ordinal);
        return separator >= 0 ? line[(separator + 2)..].Trim() : line;
    }

    private static string EscapeHtml(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // '&' is replaced first so that the entities added by the later replacements are not
        // escaped a second time. Single quotes are left as they are because every attribute this
        // class writes uses double quotes.
        return text
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);
    }

    /// <summary>
    /// The raw string is placed verbatim inside the style element, with the indentation before the
    /// closing quotes removed. The p[align="center"] and img rules apply to raw HTML lines that
    /// pass through unchanged.
    /// </summary>
    private const string StyleSheet = """
        :root {
          --ink: #1a2330;
          --muted: #5a6b7d;
          --accent: #2f4a6e;
          --rule: #d5dde5;
          --bg: #f7f5f1;
          --paper: #ffffff;
          --kbd: #eef2f6;
          --link: #2563eb;
        }
        * { box-sizing: border-box; }
        body {
          margin: 0;
          font-family: "Source Sans 3", "Segoe UI", "Helvetica Neue", sans-serif;
          color: var(--ink);
          background:
            radial-gradient(ellipse 80% 50% at 10% -10%, #dfe8f2 0%, transparent 55%),
            radial-gradient(ellipse 60% 40% at 100% 0%, #e8e0d4 0%, transparent 50%),
            var(--bg);
          line-height: 1.5;
        }
        main {
          max-width: 1080px;
          margin: 0 auto;
          padding: 2.5rem 1.5rem 3rem;
        }
        h1 {
          margin: 0.2rem 0 0.8rem;
          font-size: 1.85rem;
          font-weight: 650;
          color: var(--accent);
        }
        h2 {
          margin: 2rem 0 0.75rem;
          font-size: 1.35rem;
          color: var(--accent);
        }
        h3 {
          margin: 1.4rem 0 0.5rem;
          font-size: 1.08rem;
          color: var(--accent);
        }
        p { margin: 0.55rem 0; }
        a { color: var(--link); }
        ul, ol { margin: 0.4rem 0 0.8rem; padding-left: 1.3rem; }
        li { margin: 0.2rem 0; }
        blockquote {
          margin: 0.8rem 0;
          padding: 0.6rem 0.9rem;
          border-left: 3px solid var(--accent);
          background: var(--paper);
          color: var(--ink);
        }
        blockquote p { margin: 0; }
        hr {
          border: none;
          border-top: 1px solid var(--rule);
          margin: 1.6rem 0;
        }
        table {
          width: 100%;
          border-collapse: collapse;
          background: var(--paper);
          border: 1px solid var(--rule);
          border-radius: 6px;
          overflow: hidden;
          margin: 0.8rem 0 1rem;
        }
        th, td {
          text-align: left;
          padding: 0.55rem 0.75rem;
          vertical-align: top;
          border-bottom: 1px solid var(--rule);
          font-size: 0.95rem;
        }
        th {
          background: #f0f4f8;
          color: var(--accent);
          font-weight: 600;
        }
        tr:last-child td { border-bottom: none; }
        code {
          font-family: "JetBrains Mono", "Cascadia Code", Consolas, monospace;
          font-size: 0.88em;
          background: var(--kbd);
          padding: 0.08rem 0.32rem;
          border-radius: 4px;
        }
        img { max-width: 100%; height: auto; }
        p[align="center"] { text-align: center; }
        em { color: var(--muted); }
        @media print {
          body { background: white; }
          main { max-width: none; padding: 0; }
        }
        """;
}
