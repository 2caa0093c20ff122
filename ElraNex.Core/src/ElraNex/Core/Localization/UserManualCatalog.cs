namespace ElraNex.Core.Localization;

/// <summary>
/// Where the user manual and the product site are: the Markdown and HTML manual under a
/// <c>Docs</c> folder (<c>Docs/&lt;language&gt;/UserManual.md</c>), and the site's URLs. The manual is
/// shipped in English only; every language opens it until its own is added to
/// <see cref="ManualLanguages"/>.
/// </summary>
public static class UserManualCatalog
{
    private const string ItalianWebsiteUrl = "https://stonemate.example/";
    private const string EnglishWebsiteUrl = "https://stonemate.example/en/";
    private const string MarkdownFileName = "UserManual.md";
    private const string HtmlFileName = "UserManual.html";

    /// <summary>Languages the manual is written in.</summary>
    public static IReadOnlyList<string> ManualLanguages { get; } = ["en"];

    /// <summary>The Italian site serves Italian; every other language, null included, gets the English one.</summary>
    public static bool UseItalian(string? language)
        => string.Equals(language?.Trim(), "it", StringComparison.OrdinalIgnoreCase);

    public static string WebsiteUrl(string? language) => UseItalian(language) ? ItalianWebsiteUrl : EnglishWebsiteUrl;

    public static string ManualUrl(string? language) => WebsiteUrl(language) + "manual/";

    /// <summary>The manual's language for a UI language (the HTML lang attribute).</summary>
    public static string HtmlLanguage(string? language)
    {
        string code = language?.Trim().ToLowerInvariant() ?? string.Empty;
        return ManualLanguages.Contains(code) ? code : AppLanguages.Fallback;
    }

    public static IReadOnlyList<string> MarkdownSegments(string? language) => [HtmlLanguage(language), MarkdownFileName];

    public static IReadOnlyList<string> HtmlSegments(string? language) => [HtmlLanguage(language), HtmlFileName];

    public static string Combine(string root, params string[] segments) => Path.Combine([root, .. segments]);

    public static string CombineHtml(string root, string language) => Combine(root, [.. HtmlSegments(language)]);

    /// <summary>
    /// The Markdown manual: <c>Docs</c> beside the program first, then a <c>docs</c> folder in the
    /// program's folder or up to seven folders above it. Null when there is none.
    /// </summary>
    public static string? FindMarkdown(string language)
    {
        string[] segments = [.. MarkdownSegments(language)];
        string beside = Combine(Path.Combine(AppContext.BaseDirectory, "Docs"), segments);
        if (File.Exists(beside))
            return beside;

        string? dir = AppContext.BaseDirectory;
        for (int i = 0; i < 8 && !string.IsNullOrEmpty(dir); i++)
        {
            string candidate = Combine(Path.Combine(dir, "docs"), segments);
            if (File.Exists(candidate))
                return candidate;
            dir = Directory.GetParent(dir)?.FullName;
        }

        return null;
    }
}
