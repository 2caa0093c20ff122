using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraNex.Core.Settings;

/// <summary>
/// Resolved shortcut bindings (defaults merged with user overrides) for the
/// whole app. Also detects collisions and mutates a copy for rebinding flows.
/// </summary>
public sealed class KeyboardShortcutMap
{
    private readonly Dictionary<string, KeyGestureSpec> _byId;
    private readonly Dictionary<string, string> _gestureToId;

    private KeyboardShortcutMap(Dictionary<string, KeyGestureSpec> byId,
                                Dictionary<string, string> gestureToId)
    {
        _byId = byId;
        _gestureToId = gestureToId;
    }

    public IReadOnlyDictionary<string, KeyGestureSpec> ById => _byId;

    /// <summary>Build the runtime map from defaults + optional overrides.</summary>
    public static KeyboardShortcutMap Resolve(
        IReadOnlyDictionary<string, string>? overrides)
    {
        var byId = new Dictionary<string, KeyGestureSpec>(StringComparer.Ordinal);
        foreach (var def in KeyboardShortcutCatalog.All)
            byId[def.Id] = def.DefaultGesture;

        if (overrides != null)
        {
            foreach (var (id, raw) in overrides)
            {
                // Ids not in the catalog are dropped, and an override that fails to parse leaves
                // the default in place.
                if (!byId.ContainsKey(id)) continue;   // unknown id → ignored
                if (KeyGestureSpec.TryParse(raw, out var spec))
                    byId[id] = spec;
            }
        }

        return new KeyboardShortcutMap(byId, BuildLookupUnion(byId));
    }

    /// <summary>Returns the resolved gesture for a catalog entry.</summary>
    public KeyGestureSpec Get(string id)
        => _byId.TryGetValue(id, out var spec) ? spec : KeyGestureSpec.Unbound;

    /// <summary>Human-readable text for toolbar/tooltip hints.</summary>
    public string Format(string id) => Get(id).ToDisplayString();

    /// <summary>
    /// Given a raw keyboard event (modifier flags + Key/Char tokens), resolve
    /// the matching catalog id or <c>null</c>.
    /// </summary>
    public bool TryMatch(bool ctrl, bool shift, bool alt, string? key,
                         out string id)
    {
        var k = BuildLookupKey(ctrl, shift, alt, key);
        // On a miss, id is left null despite the non-nullable signature.
        return _gestureToId.TryGetValue(k, out id!);
    }

    /// <summary>
    /// Detect a collision: another non-unbound entry already binds <paramref
    /// name="gesture"/>. Returns the offending id via the out parameter.
    /// </summary>
    public bool TryFindConflict(KeyGestureSpec gesture, string? exceptId,
                                out string conflictingId)
    {
        conflictingId = string.Empty;
        if (gesture.IsUnbound) return false;

        foreach (var (otherId, othSpec) in _byId)
        {
            if (string.Equals(otherId, exceptId, StringComparison.Ordinal)) continue;
            if (othSpec.IsUnbound) continue;
            // Only the first clashing entry in enumeration order is reported.
            if (!Conflicts(othSpec, gesture, otherId, exceptId)) continue;

            conflictingId = otherId;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Apply a rebinding. Returns a new map snapshot plus the set of
    /// overrides that must be passed to <see cref="Resolve"/> on save.
    /// </summary>
    public KeyboardShortcutMap Assign(string id,
                                      KeyGestureSpec gesture,
                                      bool reassign,
                                      out IReadOnlyDictionary<string, string> overrides)
    {
        if (!_byId.ContainsKey(id))
            throw new ArgumentException("Unknown shortcut id: " + id, nameof(id));

        // Edits go to a copy, so this snapshot stays unchanged and callers holding it see no
        // mutation.
        var cloned = new Dictionary<string, KeyGestureSpec>(_byId, StringComparer.Ordinal);

        if (TryFindConflict(gesture, id, out var conflictId))
        {
            // Declining to reassign returns this same instance, and the overrides describe its
            // current state.
            if (!reassign)
            {
                overrides = ToOverrides(cloned);
                return this;
            }
            // Only the single conflict that was reported is unbound. Any further entries sharing
            // the gesture keep it.
            cloned[conflictId] = KeyGestureSpec.Unbound;
        }

        cloned[id] = gesture;
        overrides = ToOverrides(cloned);
        return new KeyboardShortcutMap(cloned, BuildLookupUnion(cloned));
    }

    public KeyboardShortcutMap Reset(string id, out IReadOnlyDictionary<string, string> overrides)
    {
        var cloned = new Dictionary<string, KeyGestureSpec>(_byId, StringComparer.Ordinal);
        // An id with no catalog default leaves the map unchanged, but a new snapshot is still
        // returned.
        if (KeyboardShortcutCatalog.DefaultsById.TryGetValue(id, out var def))
            cloned[id] = def;
        overrides = ToOverrides(cloned);
        return new KeyboardShortcutMap(cloned, BuildLookupUnion(cloned));
    }

    public KeyboardShortcutMap ResetAll(out IReadOnlyDictionary<string, string> overrides)
    {
        // With every id back at its default there is nothing to save, so the override set is
        // empty.
        overrides = new Dictionary<string, string>(StringComparer.Ordinal);
        return Resolve(null);
    }

    /// <summary>
    /// Drop any id that still matches its default.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ToOverrides(
        IReadOnlyDictionary<string, KeyGestureSpec> byId)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (id, spec) in byId)
        {
            // Entries without a catalog default are never saved. Entries equal to their default
            // are skipped, so resetting an id removes its override.
            if (!KeyboardShortcutCatalog.DefaultsById.TryGetValue(id, out var def)) continue;
            if (spec.Equals(def)) continue;
            result[id] = spec.ToCanonicalString();
        }
        return result;
    }

    /// <summary>Convenience overload that persists the current state as overrides.</summary>
    public IReadOnlyDictionary<string, string> ToOverrides() => ToOverrides(_byId);

    private static bool Conflicts(KeyGestureSpec a, KeyGestureSpec b,
                                  string idA, string? idB)
    {
        // Modifiers must match exactly; Ctrl+K never clashes with Ctrl+Shift+K.
        if (a.Ctrl != b.Ctrl || a.Shift != b.Shift || a.Alt != b.Alt) return false;
        // Same key token is enough.
        if (string.Equals(a.Key, b.Key, StringComparison.OrdinalIgnoreCase)) return true;

        // idB is the id being rebound, so the new gesture gains alternate keys only if it is
        // exactly that id's default.
        var aKeys = AllLookupKeys(idA, a);
        var bKeys = AllLookupKeys(idB, b);
        return aKeys.Overlaps(bKeys);
    }

    /// <summary>Lookup keys that one catalog entry synthesizes at match time.</summary>
    private static HashSet<string> AllLookupKeys(string? id, KeyGestureSpec spec)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            spec.Key,
        };

        // Alternate keys are added only when the spec equals the catalog default in key and all
        // three modifiers.
        var def = KeyboardShortcutCatalog.Find(id);
        if (def?.AlternateKeys != null && def.AlternateKeys.Count > 0)
        {
            // Only the canonical default gesture inherits alternate keys —
            // a rebound custom gesture for the same id does not.
            if (string.Equals(spec.Key, def.DefaultGesture.Key, StringComparison.OrdinalIgnoreCase) &&
                spec.Ctrl == def.DefaultGesture.Ctrl &&
                spec.Shift == def.DefaultGesture.Shift &&
                spec.Alt == def.DefaultGesture.Alt)
            {
                foreach (var alt in def.AlternateKeys)
                    set.Add(alt);
            }
        }

        return set;
    }

    /// <summary>
    /// Build the runtime lookup from a resolved map: for each catalog entry,
    /// it registers every key that synthesizes from the entry's primary gesture.
    /// </summary>
    private static Dictionary<string, string> BuildLookupUnion(
        IReadOnlyDictionary<string, KeyGestureSpec> byId)
    {
        // Key tokens compare case-insensitively, so "p" and "P" compose to the same entry. When
        // two entries produce the same composed key, the entry enumerated last overwrites the
        // earlier one.
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, spec) in byId)
        {
            if (spec.IsUnbound) continue;
            var keys = AllLookupKeys(id, spec);
            foreach (var k in keys)
            {
                var composed = BuildLookupKey(spec.Ctrl, spec.Shift, spec.Alt, k);
                lookup[composed] = id;
            }
        }
        return lookup;
    }

    /// <summary>
    /// The composed key lists modifiers in the fixed order C, S, A before a bar, so Ctrl+Shift with
    /// "P" becomes "CS|P" and Alt with a null key becomes "A|".
    /// </summary>
    private static string BuildLookupKey(bool ctrl, bool shift, bool alt, string? key)
        => $"{(ctrl ? "C" : "")}{(shift ? "S" : "")}{(alt ? "A" : "")}|{key}";
}
