using ElraNex.Core.Localization;

namespace ElraNex.App.Services;

/// <summary>
/// Centralised distribution URLs for native update prompts. The English site uses an <c>/en</c> path
/// prefix on the same download host as Italian (<see cref="ItalianDownloadUrl"/>).
/// </summary>
public static class AppUpdateLinks
{
    public const string MicrosoftStoreProductId = "STORE_PRODUCT_ID";

    public const string MicrosoftStoreWebUrl =
        "https://apps.microsoft.com/store/detail/" + MicrosoftStoreProductId + "?cid=DevShareMCLPCS";

    public const string MicrosoftStoreProtocolUrl =
        "ms-windows-store://pdp/?ProductId=" + MicrosoftStoreProductId;

    public const string ItalianDownloadUrl = "https://downloads.example/download";

    public const string EnglishDownloadUrl = "https://downloads.example/en/download";

    /// <summary>
    /// UseItalian decides between the two pages; every other language, including null, gets the
    /// English page.
    /// </summary>
    public static string DownloadPageUrl(string? effectiveLanguage) =>
        UserManualCatalog.UseItalian(effectiveLanguage) ? ItalianDownloadUrl : EnglishDownloadUrl;

    /// <summary>
    /// Store builds open the Store app through its protocol URL and ignore the language; other
    /// builds get the localized download page.
    /// </summary>
    public static string PrimaryNativeUrl(bool microsoftStoreBuild, string? effectiveLanguage) =>
        microsoftStoreBuild
            ? MicrosoftStoreProtocolUrl
            : DownloadPageUrl(effectiveLanguage);
}
