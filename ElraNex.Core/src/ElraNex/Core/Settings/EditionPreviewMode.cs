namespace ElraNex.Core.Settings;

/// <summary>
/// Names the edition a build runs as. The companion transition design labels the values Automatic, Store
/// Complimentary, Store Locked and Premium, so <c>Preview Edition Mode</c> must use exactly those names. Code
/// reaches the value through an <c>IEditionService</c> capability boundary and never names a store, so side loaded
/// and test builds keep premium behaviour. <c>Automatic</c> reproduces the launch edition (store complimentary
/// before <c>2026-09-01</c>, locked after); the locked previews exercise the other side of it.
/// </summary>
public enum EditionPreviewMode
{
    /// <summary>The launch edition behaviour, likewise a build with no store identity.</summary>
    Automatic,

    /// <summary>The store invitation era, which presents Premium as funded.</summary>
    StoreComplimentary,

    /// <summary>The base product without paid premium feature access.</summary>
    StoreLocked,

    /// <summary>A side loaded or test build with all premium behaviour unlocked.</summary>
    Premium
}
