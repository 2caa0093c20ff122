using System;
using System.IO;
using System.Text;
using ElraNex.Core.Localization;
using ElraNex.Core.Model;

namespace ElraNex.Core.Persistence;

/// <summary>
/// يبني الاسم الافتراضي للمستند من بياناته: <c>العنوان_(الاسم_اللقب)_YYYYMMDD</c>
/// وينظّف المقاطع من رموز مسار الملفات.
/// </summary>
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

        var fallbackTitle = CoreLocalizer.T("Doc.DefaultTitle");
        // SanitizeSegment already returns the fallback for blank or fully stripped titles; the ??
        // only covers a null localized title.
        var title = SanitizeSegment(metadata.Title, fallbackTitle) ?? fallbackTitle;
        var first = SanitizeSegment(metadata.AuthorFirstName, null);
        var last = SanitizeSegment(metadata.AuthorLastName, null);
        // A missing creation date falls back to today's local date, so the same unsaved document
        // can get different names on different days.
        var created = (metadata.CreatedDate ?? DateOnly.FromDateTime(DateTime.Today)).ToString("yyyyMMdd");

        var segments = new System.Collections.Generic.List<string> { title };
        if (first != null || last != null)
        {
            // With only one name part present it appears alone, for example
            // "Title_(Ali)_20240101".
            var fullName = first is not null && last is not null ? $"{first}_{last}" : (first ?? last);
            segments.Add($"({fullName})");
        }

        segments.Add(created);
        return string.Join('_', segments);
    }

    /// <summary>
    /// يستبدل رموز مسار الملفات غير الصالحة بشرطة سفلية ويحوّل المسافات إلى شرطة سفلية.
    /// قيمة التراجع تُستعمل عندما لا يتبقى شيء بعد التنظيف.
    /// </summary>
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
            // Underscores in the input are handled like spaces, so "a _ b" becomes "a_b".
            if (ch == ' ' || ch == '_')
            {
                // تُطوى أيُّ مسافاتٍ وشَرطاتٍ سُفليةٍ متكرّرةٍ إلى شَرطةٍ سُفليةٍ واحدةٍ، لئلّا تُبنى أسماء
                // ملفاتٍ تحتوي سِلْسِلاً طويلةً من الشرطات أو المسافات.
                if (builder.Length > 0 && builder[^1] != '_')
                {
                    builder.Append('_');
                }
            }
            else
            {
                // Invalid characters come from the current platform's
                // Path.GetInvalidFileNameChars, so a name built on one system may still contain
                // characters another rejects; they are replaced with '_' but not collapsed.
                builder.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
            }
        }

        // Leading and trailing underscores, including ones produced from invalid characters, are
        // trimmed; a value made only of invalid characters yields the fallback.
        var result = builder.ToString().Trim('_');
        return result.Length == 0 ? fallback : result;
    }
}
