using Avalonia.Input;

namespace ElraNex.App;

/// <summary>
/// Global flags shared with views when the same Avalonia UI runs in host-provided modes
/// (browser WASM and native Android).
/// </summary>
public static class AppHost
{
    /// <summary>Restricted sandbox hosts (browser WASM). See also <see cref="IsAndroid"/>.</summary>
    public static bool IsBrowser { get; } = OperatingSystem.IsBrowser();

    /// <summary>Native Android shell.</summary>
    public static bool IsAndroid { get; } = OperatingSystem.IsAndroid();

    /// <summary>Same host restrictions as the browser shell.</summary>
    public static bool IsLimitedHost => IsBrowser || IsAndroid;

    public static bool UsesOverlayDialogs => IsBrowser || IsAndroid;

    public static bool LacksDurablePath => IsBrowser || IsAndroid;

    public static bool IsTouchOriented { get; private set; }

    public static double ViewportWidth { get; private set; }

    public static double ViewportHeight { get; private set; }

    /// <summary>Reserved bottom space for the safe area.</summary>
    public static double SafeAreaBottom { get; private set; }

    /// <summary>
    /// Raised only when touch changes or a size moves by more than 0.5.
    /// </summary>
    public static event Action? DeviceInfoChanged;

    /// <summary>
    /// Uses the shorter side, so rotating does not change it: 1024x768 is a tablet, 800x600 is not.
    /// </summary>
    public static bool IsTabletLayout => Math.Min(ViewportWidth, ViewportHeight) >= 768;

    /// <summary>
    /// False while the width is still 0, before any update.
    /// </summary>
    public static bool IsLandscape => ViewportWidth > ViewportHeight && ViewportWidth > 0;

    /// <summary>
    /// Dev flag: treat Android mouse taps like sheet touches.
    /// </summary>
    public static bool TreatAndroidMouseAsSheetTouch { get; set; }

    /// <summary>
    /// Touch gestures for full-page sheets: limited hosts with touch input.
    /// </summary>
    public static bool UsesTouchSheetGestures =>
        IsLimitedHost && IsTouchOriented;

    /// <summary>Pointer types that should behave like a finger on phone-limited hosts.</summary>
    public static bool IsSheetTouchPointer(PointerType type) =>
        UsesTouchSheetGestures &&
        (type is PointerType.Touch or PointerType.Pen ||
         (IsAndroid && TreatAndroidMouseAsSheetTouch && type == PointerType.Mouse));

    /// <summary>
    /// Follows IsLimitedHost; SupportsOcr follows this value.
    /// </summary>
    public static bool SupportsDesktopExtras => !IsLimitedHost;

    public static bool SupportsOcr => SupportsDesktopExtras;

    /// <summary>Browser-only: host callback receiving soft keyboard text.</summary>
    public static Action<string>? BrowserSoftKeyboardText { get; set; }

    /// <summary>Browser-only: host callback to open or close the soft keyboard.</summary>
    public static Action<bool>? SetSoftKeyboardOpen { get; set; }

    public static void UpdateDeviceInfo(bool touch, double width, double height, double safeBottom)
    {
        // Compared before the fields are overwritten. The 0.5 tolerance ignores sub-pixel jitter:
        // a width going from 412.3 to 412.6 raises no event.
        bool changed = IsTouchOriented != touch ||
                       Math.Abs(ViewportWidth - width) > 0.5 ||
                       Math.Abs(ViewportHeight - height) > 0.5 ||
                       Math.Abs(SafeAreaBottom - safeBottom) > 0.5;
        IsTouchOriented = touch;
        ViewportWidth = width;
        ViewportHeight = height;
        // Negative insets are stored as 0.
        SafeAreaBottom = Math.Max(0, safeBottom);

        // Raised only after all four values are stored, so handlers read a consistent state.
        if (changed)
            DeviceInfoChanged?.Invoke();
    }

    /// <summary>Browser shell: reset input state.</summary>
    public static event Action? BrowserInputReset;

    public static void RaiseBrowserInputReset() => BrowserInputReset?.Invoke();

    /// <summary>App was backgrounded.</summary>
    public static event Action? HostDeactivated;

    public static void RaiseHostDeactivated() => HostDeactivated?.Invoke();

    /// <summary>
    /// Host callback: open an HTML document in-app. Returns false when not handled.
    /// </summary>
    public static Func<string, bool>? TryOpenHtmlDocument { get; set; }

    /// <summary>Host callback: shut down the host application.</summary>
    public static Action? TryShutdownHost { get; set; }
}
