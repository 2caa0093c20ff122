using System.Globalization;
using ElraNex.Core.Model;
using static ElraNex.Core.Localization.CoreLocalizer;

namespace ElraNex.Core.Export;

/// <summary>The title, header (date, author) and footer (page number) the sheet and the exports show.</summary>
public static class DocumentChrome
{
    public static string FormatDocumentTitle(DocumentMetadata metadata)
        => string.IsNullOrWhiteSpace(metadata.Title) ? T("Doc.DefaultTitle") : metadata.Title.Trim();

    /// <summary>First and last name, either of which may be missing; empty when both are.</summary>
    public static string FormatAuthorName(DocumentMetadata metadata)
        => string.Join(' ', new[] { metadata.AuthorFirstName, metadata.AuthorLastName }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part!.Trim()));

    /// <summary>The creation date in the current culture's long form; empty without a date.</summary>
    public static string FormatDocumentDate(DocumentMetadata metadata)
        => metadata.CreatedDate?.ToString("D", CultureInfo.CurrentCulture) ?? string.Empty;

    public static string FormatPageFooter(int pageNumber) => $"– {pageNumber} –";
}
