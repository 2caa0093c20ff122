/*
 * Builds a document file name from metadata, in the form Title_(Author)_yyyyMMdd, and
 * BuildFileName adds ".smate". Each text segment goes through SanitizeSegment, which collapses
 * spaces and underscores and replaces characters the OS forbids in file names. An empty title
 * falls back to the localized default title. A missing author drops the parenthesised part, and a
 * missing date uses today's local date.
 */
using System.Text;
using ElraNex.Core.Model;

namespace ElraNex.Core.Persistence;

using static ElraNex.Core.Localization.CoreLocalizer;

public static class DocumentFileNames
{
    public static string BuildFileName(DocumentMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        return BuildBaseName(metadata) + ".smate";
    }

    public static string BuildBaseName(DocumentMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);

        var fallback = T("Doc.DefaultTitle");
        var title = SanitizeSegment(metadata.Title, fallback) ?? fallback;
        var first = SanitizeSegment(metadata.AuthorFirstName, fallback: null);
        var last = SanitizeSegment(metadata.AuthorLastName, fallback: null);
        var date = (metadata.CreatedDate ?? DateOnly.FromDateTime(DateTime.Today)).ToString("yyyyMMdd");

        var parts = new List<string> { title };

        if (first is not null || last is not null)
        {
            // One name alone is used bare: first "X" with no last name gives "(X)", and both give
            // "(X_Y)".
            var author = first is not null && last is not null
                ? first + "_" + last
                : first ?? last;

            parts.Add("(" + author + ")");
        }

        parts.Add(date);

        return string.Join('_', parts);
    }

    public static string? SanitizeSegment(string? value, string? fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var trimmed = value.Trim();
        var invalid = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(trimmed.Length);

        foreach (var ch in trimmed)
        {
            // Runs of spaces and underscores become a single '_', and leading ones are dropped, so
            // "  a _ b" gives "a_b".
            if (ch is ' ' or '_')
            {
                if (builder.Length > 0 && builder[^1] != '_')
                {
                    builder.Append('_');
                }

                continue;
            }

            // The invalid set depends on the OS. Replacements are not collapsed, so on Windows
            // "a??b" gives "a__b".
            builder.Append(invalid.Contains(ch) ? '_' : ch);
        }

        // Strips any '_' left at the ends. A value made only of invalid characters or separators
        // returns the fallback.
        var result = builder.ToString().Trim('_');
        return result.Length == 0 ? fallback : result;
    }
}
