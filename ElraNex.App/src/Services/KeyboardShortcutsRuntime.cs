using Avalonia.Input;
using ElraNex.Core.Settings;

namespace ElraNex.App.Services;

/// <summary>
/// The shortcut bindings in force (catalog defaults merged with the stored overrides), shared by
/// the key handling, the menu gestures and the tooltips.
/// </summary>
public static class KeyboardShortcutsRuntime
{
    private static KeyboardShortcutMap? _map;

    public static KeyboardShortcutMap Current => _map ??= AppSettingsStore.LoadKeyboardShortcutMap();

    public static void ReloadFromStore() => _map = AppSettingsStore.LoadKeyboardShortcutMap();

    /// <summary>Stores the overrides and puts them in force.</summary>
    public static void Apply(IReadOnlyDictionary<string, string> overrides)
    {
        AppSettingsStore.RememberKeyboardShortcuts(overrides);
        _map = KeyboardShortcutMap.Resolve(overrides);
    }

    /// <summary>The printed form of the command's gesture, empty when it is unbound.</summary>
    public static string Format(string id) => Current.Format(id);

    /// <summary>The command's gesture for a menu item, or null when unbound or not an Avalonia key.</summary>
    public static KeyGesture? ToAvaloniaGesture(string id)
    {
        var spec = Current.Get(id);
        if (spec.IsUnbound || !Enum.TryParse<Key>(spec.Key, out var key))
            return null;
        var modifiers = KeyModifiers.None;
        if (spec.Ctrl)
            modifiers |= KeyModifiers.Control;
        if (spec.Shift)
            modifiers |= KeyModifiers.Shift;
        if (spec.Alt)
            modifiers |= KeyModifiers.Alt;
        return new KeyGesture(key, modifiers);
    }

    /// <summary>The command bound to the pressed key and modifiers.</summary>
    public static bool TryMatch(KeyEventArgs e, out string id)
    {
        var modifiers = e.KeyModifiers;
        return Current.TryMatch(
            modifiers.HasFlag(KeyModifiers.Control),
            modifiers.HasFlag(KeyModifiers.Shift),
            modifiers.HasFlag(KeyModifiers.Alt),
            e.Key.ToString(),
            out id);
    }
}
