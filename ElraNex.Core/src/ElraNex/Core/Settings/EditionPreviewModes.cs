/*
 * Converts edition preview modes to the strings stored in settings and back, writing one canonical
 * value per mode and reading loosely so that unknown text falls back to Automatic.
 */
namespace ElraNex.Core.Settings;

public static class EditionPreviewModes
{
    public const string Automatic = "auto";
    public const string StoreComplimentary = "storeComplimentary";
    public const string StoreLocked = "storeLocked";
    public const string Premium = "premium";

    /// <summary>
    /// Any mode without its own case, Automatic included, writes "auto", which Parse maps back to
    /// Automatic.
    /// </summary>
    public static string ToPreference(EditionPreviewMode mode) => mode switch
    {
        EditionPreviewMode.StoreComplimentary => StoreComplimentary,
        EditionPreviewMode.StoreLocked => StoreLocked,
        EditionPreviewMode.Premium => Premium,
        _ => Automatic,
    };

    /// <summary>
    /// Matching ignores case and surrounding whitespace and accepts underscore or hyphen spellings,
    /// so " Store-Locked " gives StoreLocked, while null, empty or unknown text gives Automatic.
    /// </summary>
    public static EditionPreviewMode Parse(string? preference) => (preference ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "storecomplimentary" or "store_complimentary" or "store-complimentary" => EditionPreviewMode.StoreComplimentary,
        "storelocked" or "store_locked" or "store-locked" => EditionPreviewMode.StoreLocked,
        "premium" => EditionPreviewMode.Premium,
        _ => EditionPreviewMode.Automatic,
    };
}
