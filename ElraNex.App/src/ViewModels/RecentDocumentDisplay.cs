/*
 * Builds a recent-list label: the entry title, else the file name of its path, else the localized
 * untitled text, followed by the creation date in short form when one is set.
 */
using System.Globalization;
using ElraNex.Core.Settings;

namespace ElraNex.App.ViewModels;

internal static class RecentDocumentDisplay
{
    public static string BuildDisplayName(RecentDocumentEntry entry)
    {
        var title = !string.IsNullOrWhiteSpace(entry.Title)
            ? entry.Title!
            : string.IsNullOrWhiteSpace(entry.Path)
                ? ElraNex.App.Localization.Localizer.T("Common.Untitled")
                : Path.GetFileName(entry.Path);

        if (entry.CreatedDate is { } date)
        {
            return $"{title} — {date.ToString("d", CultureInfo.CurrentCulture)}";
        }

        return title;
    }
}
