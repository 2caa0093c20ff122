/*
 * Models a keyboard shortcut as three modifier flags plus a key name, and converts it to and from
 * text. TryParse strips modifier prefixes in any order, then passes the rest through
 * NormalizeKeyName, so "ctrl+=" becomes Ctrl with OemPlus. ToCanonicalString writes modifiers in a
 * fixed Ctrl, Shift, Alt order, and ToDisplayString prints symbols through DisplayKeyName. A null
 * or empty Key marks the gesture unbound: Matches rejects it, and both string forms render it as
 * empty text.
 */
using System.Text;

namespace ElraNex.Core.Settings;

/// <summary>
/// A keyboard shortcut: modifier flags plus a key name. An empty key means the command is unbound.
/// </summary>
public readonly record struct KeyGestureSpec(bool Ctrl, bool Shift, bool Alt, string Key)
{
    private static readonly KeyGestureSpec UnboundGesture = new(false, false, false, string.Empty);

    public static KeyGestureSpec Unbound => UnboundGesture;

    /// <summary>
    /// Null also counts as unbound, and a default instance of the struct has a null Key.
    /// </summary>
    public bool IsUnbound => string.IsNullOrEmpty(Key);

    /// <summary>
    /// Modifiers must match exactly, so Ctrl+A does not match Ctrl+Shift+A. The key is compared
    /// ignoring case, so "a" matches "A".
    /// </summary>
    public bool Matches(bool ctrl, bool shift, bool alt, string key)
        => !IsUnbound
           && Ctrl == ctrl
           && Shift == shift
           && Alt == alt
           && string.Equals(Key, key, StringComparison.OrdinalIgnoreCase);

    /// <summary>Stable text form used for persistence, e.g. <c>Ctrl+Shift+OemPlus</c>.</summary>
    public string ToCanonicalString()
    {
        if (IsUnbound)
        {
            return string.Empty;
        }

        var builder = new StringBuilder(24);
        // The modifier order is fixed whatever order was parsed, so "Shift+Ctrl+A" and
        // "Ctrl+Shift+A" persist as the same text.
        if (Ctrl)
        {
            builder.Append("Ctrl+");
        }
        if (Shift)
        {
            builder.Append("Shift+");
        }
        if (Alt)
        {
            builder.Append("Alt+");
        }
        builder.Append(Key);
        return builder.ToString();
    }

    /// <summary>Human-readable form, with key names replaced by their printed symbols.</summary>
    public string ToDisplayString()
    {
        if (IsUnbound)
        {
            return string.Empty;
        }

        var builder = new StringBuilder(24);
        if (Ctrl)
        {
            builder.Append("Ctrl+");
        }
        if (Shift)
        {
            builder.Append("Shift+");
        }
        if (Alt)
        {
            builder.Append("Alt+");
        }
        builder.Append(DisplayKeyName(Key));
        return builder.ToString();
    }

    /// <summary>
    /// Main-row and numeric-pad names map to the same symbol, so D5 and NumPad5 both display as
    /// "5". Names not listed are shown unchanged.
    /// </summary>
    public static string DisplayKeyName(string key) => key switch
    {
        "OemPlus" or "Add" => "+",
        "OemMinus" or "Subtract" => "−",
        "OemPipe" or "OemBackslash" => "|",
        "NumPad0" or "D0" => "0",
        "NumPad1" or "D1" => "1",
        "NumPad2" or "D2" => "2",
        "NumPad3" or "D3" => "3",
        "NumPad4" or "D4" => "4",
        "NumPad5" or "D5" => "5",
        "NumPad6" or "D6" => "6",
        "NumPad7" or "D7" => "7",
        "NumPad8" or "D8" => "8",
        "NumPad9" or "D9" => "9",
        "Up" => "↑",
        "Down" => "↓",
        "Delete" => "Delete",
        _ => key
    };

    /// <summary>
    /// Parses a gesture such as <c>Ctrl+Shift+A</c>. Blank text yields <see cref="Unbound"/>.
    /// </summary>
    public static bool TryParse(string text, out KeyGestureSpec spec)
    {
        // Assigned first so that every false return leaves spec unbound.
        spec = Unbound;
        // Blank text succeeds as unbound rather than failing, so clearing a shortcut is valid
        // input.
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var remaining = text.Trim();
        bool ctrl = false;
        bool shift = false;
        bool alt = false;

        // Repeats until no prefix matches, so modifiers may come in any order. A repeat such as
        // "Ctrl+Ctrl+A" just sets the same flag again.
        bool stripped = true;
        while (stripped)
        {
            stripped = false;
            if (TryStripPrefix("Ctrl+") || TryStripPrefix("Control+"))
            {
                ctrl = true;
                stripped = true;
            }
            else if (TryStripPrefix("Shift+") || TryStripPrefix("Maiusc+"))
            {
                shift = true;
                stripped = true;
            }
            else if (TryStripPrefix("Alt+"))
            {
                alt = true;
                stripped = true;
            }
        }

        // Text made only of modifiers, such as "Ctrl+", leaves no key and is rejected. "Ctrl++" is
        // accepted, because stripping leaves "+" as the key.
        if (string.IsNullOrEmpty(remaining))
        {
            return false;
        }

        string? key = NormalizeKeyName(remaining);
        if (key is null)
        {
            return false;
        }

        spec = new KeyGestureSpec(ctrl, shift, alt, key);
        return true;

        // Changes the captured remaining, so each successful strip shortens the text the next
        // check sees.
        bool TryStripPrefix(string prefix)
        {
            if (!remaining.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            remaining = remaining[prefix.Length..];
            return true;
        }
    }

    public static KeyGestureSpec Parse(string text)
    {
        if (!TryParse(text, out var spec))
        {
            throw new FormatException("Invalid key gesture: '" + text + "'.");
        }

        return spec;
    }

    /// <summary>
    /// Maps typed symbols and aliases to the names the display table uses, so parsing then
    /// displaying round-trips: "=" becomes OemPlus and displays as "+". Any other text passes
    /// through as typed.
    /// </summary>
    private static string NormalizeKeyName(string key)
    {
        if (key is "+" or "=")
        {
            return "OemPlus";
        }
        if (key is "-" or "−")
        {
            return "OemMinus";
        }
        if (key == "|")
        {
            return "OemPipe";
        }
        if (key == "↑")
        {
            return "Up";
        }
        if (key == "↓")
        {
            return "Down";
        }
        if (key.Equals("Canc", StringComparison.OrdinalIgnoreCase)
            || key.Equals("Del", StringComparison.OrdinalIgnoreCase)
            || key.Equals("Delete", StringComparison.OrdinalIgnoreCase))
        {
            return "Delete";
        }
        // A single digit gets a D prefix, so "7" becomes "D7" and displays as "7".
        if (key.Length == 1 && key[0] >= '0' && key[0] <= '9')
        {
            return "D" + key;
        }
        if (key.Length == 1 && char.IsLetter(key[0]))
        {
            return char.ToUpperInvariant(key[0]).ToString();
        }

        return key;
    }
}
