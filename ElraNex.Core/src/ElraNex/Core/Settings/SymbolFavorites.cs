/*
 * Tracks which formula symbols get inserted and turns that history into a recent-symbols bar.
 * Remember updates a caller-owned usage list and returns the new last-used key. BuildBar ranks
 * that list and the key into at most MaxBarCount entries and pads the bar with DefaultSeeds. Both
 * pass every key through IsTrackable, so operators, variables and numbers never enter the history.
 */
using System.Linq;

namespace ElraNex.Core.Settings;

public sealed class SymbolUsageEntry
{
    public string Key { get; set; } = string.Empty;
    public int Count { get; set; }
    public long LastUsedTicks { get; set; }
}

public static class SymbolFavorites
{
    /// <summary>
    /// This only bounds the seed bar shown when there is no usable history; a bar built from
    /// history can reach MaxBarCount.
    /// </summary>
    public const int TopSlotCount = 9;
    public const int MaxBarCount = 10;

    public static IReadOnlyList<string> DefaultSeeds { get; } =
    [
        "√", "π", "≤", "≥", "≠", "∞", "log", "sin", "lim",
    ];

    private static readonly HashSet<string> OperatorKeys = new(StringComparer.Ordinal)
    {
        "/", "^", "_", "*", "×", "=", "+", "-", "−", "÷", "!", "(", ")", "[", "]", "{", "}", "|",
    };

    private static readonly HashSet<string> FunctionLibraryKeys = new(StringComparer.Ordinal)
    {
        "log", "ln", "sin", "cos", "tan", "cot", "sec", "csc",
        "arcsin", "arccos", "arctan", "exp", "sqrt", "abs",
    };

    private static readonly HashSet<string> StructureKeys = new(StringComparer.Ordinal)
    {
        "√", "ⁿ√", "x̸", "| |", "logₙ", "eˣ",
        "Σ…", "Π…", "∫…", "lim", "d/dx", "f₁", "f₂",
        "orb↑", "orb↑↓", "orb□", "orb1s",
    };

    /// <summary>Practical formula symbols for recent bar — not variables, not numbers.</summary>
    public static bool IsTrackable(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        var k = key.Trim();

        // Order matters: operators are rejected first, and then named functions and structures
        // such as "sin" and "d/dx" are accepted before the ASCII letter-and-digit tests could
        // reject them.
        if (OperatorKeys.Contains(k)) return false;
        if (StructureKeys.Contains(k) || FunctionLibraryKeys.Contains(k)) return true;
        // Plain ASCII letters and digits, alone or in runs such as "x", "7" or "ab2", are refused.
        // Any key with a non-ASCII character, such as "π" or "≤", falls through as trackable.
        if (k.Length == 1 && k[0] < 128 && char.IsLetterOrDigit(k[0])) return false;
        if (k.All(c => c < 128)
            && !FunctionLibraryKeys.Contains(k)
            && k.All(char.IsLetterOrDigit))
            return false;

        return true;
    }

    public static bool IsFunctionName(string key) =>
        FunctionLibraryKeys.Contains(key.Trim());

    public static bool IsStructureKey(string key) =>
        StructureKeys.Contains(key.Trim());

    public static string? Remember(IList<SymbolUsageEntry> usage, string? lastUsedKey, string? key)
    {
        ArgumentNullException.ThrowIfNull(usage);

        // An untracked key leaves the history alone and hands back the previous last-used key.
        if (!IsTrackable(key)) return lastUsedKey;

        var trimmed = key!.Trim();
        lastUsedKey = trimmed;
        var now = DateTimeOffset.UtcNow.UtcTicks;
        // Keys are stored trimmed and matched ordinally, so a repeat bumps Count and refreshes
        // LastUsedTicks instead of adding a row.
        var entry = usage.FirstOrDefault(e => string.Equals(e.Key, trimmed, StringComparison.Ordinal));
        if (entry is null)
        {
            usage.Add(new SymbolUsageEntry { Key = trimmed, Count = 1, LastUsedTicks = now });
        }
        else
        {
            entry.Count++;
            entry.LastUsedTicks = now;
        }

        return lastUsedKey;
    }

    public static IReadOnlyList<string> BuildBar(IReadOnlyList<SymbolUsageEntry>? usage, string? lastUsedKey)
    {
        var entries = (usage ?? Array.Empty<SymbolUsageEntry>())
            .Where(e => IsTrackable(e.Key) && e.Count > 0)
            .ToList();

        if (entries.Count == 0)
            return DefaultSeeds.Take(TopSlotCount).ToList();

        // Recency ranks first and Count only breaks ties. Distinct keeps the most recent of any
        // duplicate keys before the cap is applied.
        var ranked = entries
            .OrderByDescending(e => e.LastUsedTicks)
            .ThenByDescending(e => e.Count)
            .Select(e => e.Key.Trim())
            .Distinct(StringComparer.Ordinal)
            .Take(MaxBarCount)
            .ToList();

        // A last-used key missing from the ranked list, because the cap cut it or it was never in
        // usage, goes to the front, and the last entries are dropped to stay within ten.
        if (IsTrackable(lastUsedKey) && !ranked.Contains(lastUsedKey!.Trim(), StringComparer.Ordinal))
        {
            ranked.Insert(0, lastUsedKey.Trim());
            while (ranked.Count > MaxBarCount)
                ranked.RemoveAt(ranked.Count - 1);
        }

        // Fill practical fallbacks without displacing the ranked set (max 10)
        if (entries.Count > 0)
        {
            // Seeds not already present are appended in order until the bar holds ten. For
            // example, three used symbols with no overlap get the first seven seeds.
            foreach (var seed in DefaultSeeds)
            {
                if (ranked.Count >= MaxBarCount) break;
                if (!ranked.Contains(seed, StringComparer.Ordinal))
                    ranked.Add(seed);
            }
        }

        return ranked;
    }

    /// <summary>
    /// Every constant matches a StructureKeys entry, so these keys are always trackable and pass
    /// IsStructureKey.
    /// </summary>
    public static class Keys
    {
        public const string Root = "√";
        public const string RootIndex = "ⁿ√";
        public const string Cancel = "x̸";
        public const string Abs = "| |";
        public const string LogBase = "logₙ";
        public const string Exp = "eˣ";
        public const string Sum = "Σ…";
        public const string Product = "Π…";
        public const string Integral = "∫…";
        public const string Limit = "lim";
        public const string Derivative = "d/dx";
        public const string F1 = "f₁";
        public const string F2 = "f₂";
        public const string OrbitalUp = "orb↑";
        public const string OrbitalPair = "orb↑↓";
        public const string OrbitalEmpty = "orb□";
        public const string OrbitalName = "orb1s";
    }
}
