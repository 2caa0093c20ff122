/*
 * Holds fixed product constants, takes the website address from UserManualCatalog per language,
 * and derives the version from the executing assembly.
 */
using System;
using System.Reflection;
using ElraNex.Core.Localization;

namespace ElraNex.App.Services;

internal static class AppMetadata
{
    public const string ProductName = "StoneMate";
    public const string Author = "Alex Rowan";
    public const string ContactEmail = "contact@stonemate.example";
    public const string WebsiteUrl = "https://stonemate.example/";
    public const string EnglishWebsiteUrl = "https://stonemate.example/en/";

    public static string WebsiteUrlForLanguage(string effectiveLanguage) =>
        UserManualCatalog.WebsiteUrl(effectiveLanguage);

    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
}
