using ElraNex.App.Localization;
using ElraNex.Core.Settings;

namespace ElraNex.App.Services;

/// <summary>
/// Decides the premium features (chemistry, graph and GeoGebra, sign chart, OCR, export and print).
/// A build with no store identity runs as <see cref="EditionPreviewMode.Automatic"/>, the launch
/// edition: store complimentary before <see cref="LaunchCutoff"/>, locked from that day on. Only a
/// side loaded or test build (<see cref="EditionPreviewMode.Premium"/>) honours the stored edition
/// preview; the edition and the clock are set by nothing but a test's own internal call.
/// </summary>
public static class PremiumAccess
{
    /// <summary>The first day of the locked launch edition.</summary>
    public static readonly DateTime LaunchCutoff = new(2026, 9, 1);

    private static EditionPreviewMode _buildEdition = EditionPreviewMode.Automatic;
    private static Func<DateTime> _clock = () => DateTime.Now;

    public static AppEditionKind Edition =>
        AppHost.IsBrowser ? AppEditionKind.Web
        : _buildEdition == EditionPreviewMode.Premium ? AppEditionKind.Premium
        : AppEditionKind.Store;

    /// <summary>No ElraNex build carries a store package identity.</summary>
    public static bool IsMicrosoftStoreBuild => false;

    /// <summary>Only a premium (side loaded or test) build may preview the store editions.</summary>
    public static bool AllowEditionPreview => _buildEdition == EditionPreviewMode.Premium;

    /// <summary>
    /// The mode in force: the build's own edition, or, where previews are allowed, the stored
    /// preview unless it is Automatic.
    /// </summary>
    public static EditionPreviewMode EffectiveMode
    {
        get
        {
            if (!AllowEditionPreview)
                return _buildEdition;
            var preview = EditionPreviewModes.Parse(AppSettingsStore.GetEditionPreview());
            return preview == EditionPreviewMode.Automatic ? _buildEdition : preview;
        }
    }

    public static bool CanUsePremiumFeatures => EffectiveMode switch
    {
        EditionPreviewMode.Premium or EditionPreviewMode.StoreComplimentary => true,
        EditionPreviewMode.StoreLocked => false,
        _ => _clock().Date < LaunchCutoff,
    };

    /// <summary>The star marks premium features that a store edition offers for free for now.</summary>
    public static bool ShowComplimentaryStar =>
        Edition == AppEditionKind.Store && CanUsePremiumFeatures;

    /// <summary>True when the feature is locked; the reason is then shown in the status bar.</summary>
    public static bool DenyIfLocked(out string reason)
    {
        if (CanUsePremiumFeatures)
        {
            reason = string.Empty;
            return false;
        }

        reason = Localizer.T("Premium.Locked");
        return true;
    }

    public static string WithStar(string label) => ShowComplimentaryStar ? label + " " + PremiumStarUi.Star : label;

    /// <summary>Test-only: the build edition (Automatic = no store identity). Null restores it.</summary>
    internal static void SetEditionForTesting(EditionPreviewMode? edition) =>
        _buildEdition = edition ?? EditionPreviewMode.Automatic;

    /// <summary>Test-only: the clock the launch edition reads. Null restores the system clock.</summary>
    internal static void SetClockForTesting(Func<DateTime>? clock) => _clock = clock ?? (() => DateTime.Now);
}
