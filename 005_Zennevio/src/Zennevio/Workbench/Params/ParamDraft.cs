/*
 * Keeps the edits typed against a ParamSheet. The pending map holds only values that differ from
 * the sheet, and the errors map holds per-field messages supplied through SetErrors. Set
 * normalizes a value, refuses it when Check returns a message, and compares it with the sheet
 * value through Same. A value typed back to the sheet value removes the pending entry. Load swaps
 * in a new sheet and prunes the entries that no longer apply. Changed fires after each change that
 * takes effect, and Load and SetErrors raise it every time they are called.
 */
using System.Collections.Generic;
using System.Linq;
using Localization;

namespace Zennevio.Workbench.Params;

/// <summary>A unit submission, written in memory only.</summary>
public sealed class ParamDraft
{
    private readonly Dictionary<string, string> pending = new(System.StringComparer.Ordinal);
    private readonly Dictionary<string, string> errors = new(System.StringComparer.Ordinal);

    public ParamDraft(ParamSheet sheet) => Sheet = sheet;

    public ParamSheet Sheet { get; private set; }

    public IReadOnlyDictionary<string, string> Pending => pending;

    public IReadOnlyDictionary<string, string> Errors => errors;
    public int Count => pending.Count;

    /// <summary>Fires on any change to the pending set or the errors.</summary>
    public event System.Action? Changed;

    /// <summary>
    /// Prefers the pending value and falls back to the sheet's displayed value. For an unknown key,
    /// Find's result is passed to Display as null.
    /// </summary>
    public string ValueOf(string key) =>
        pending.TryGetValue(key, out var v) ? v : ParamText.Display(Sheet.Find(key)?.Value);

    public bool IsPending(string key) => pending.ContainsKey(key);

    /// <summary>
    /// Returns a message for a refused value, or null when the value is accepted.
    /// </summary>
    public static string? Check(ParamField f, string value)
    {
        if (f.Kind == ParamFieldKind.ReadOnly) return UiText.ParamReadOnly();
        if (f.Kind == ParamFieldKind.Number && !ParamText.TryNum(value, out _)) return UiText.ParamNotNumber();
        // A choice field with an empty option list accepts any value.
        if (f.Kind == ParamFieldKind.Choice && f.Options.Count > 0 && !f.Options.Contains(value)) return UiText.ParamBadChoice();
        return null;
    }

    /// <summary>Whether a value overflows what the member can carry — a warning, not a block.</summary>
    public static bool IsOutOfRange(ParamField f, string value)
    {
        if (f.Kind == ParamFieldKind.Number && ParamText.TryNum(value, out var v))
            return (f.Min is { } lo && v < lo - 1e-9) || (f.Max is { } hi && v > hi + 1e-9);
        return false;
    }

    /// <summary>Returns whether the pending set changed; false when the value is refused.</summary>
    public bool Set(string key, string value)
    {
        var f = Sheet.Find(key);
        if (f is null) return false;
        // Normalizing before Check lets toggle text and full-width decimal marks pass validation
        // in their stored form.
        value = Normalize(f, value);
        if (Check(f, value) is not null) return false;
        // Any accepted value clears the key's error, even when the pending set stays the same.
        var clearedError = errors.Remove(key);
        bool changed;
        // Typing back to the sheet value removes the entry, and this only counts as a change if
        // there was an entry to remove.
        if (Same(f, ParamText.Display(f.Value), value))
            changed = pending.Remove(key);
        else if (pending.TryGetValue(key, out var prev) && Same(f, prev, value))
            changed = false;
        else
        {
            pending[key] = value;
            changed = true;
        }
        // The non-short-circuit | evaluates both flags, so clearing an error alone still raises
        // Changed while the method returns false.
        if (changed | clearedError) Changed?.Invoke();
        return changed;
    }

    public bool Revert(string key)
    {
        // Using | instead of || makes both Remove calls run, so a pending value and its error are
        // dropped together.
        var changed = pending.Remove(key) | errors.Remove(key);
        if (changed) Changed?.Invoke();
        return changed;
    }

    public void Clear()
    {
        if (pending.Count == 0 && errors.Count == 0) return;
        pending.Clear();
        errors.Clear();
        Changed?.Invoke();
    }

    /// <summary>Reload: with keepPending, typed values survive unless they are now read-only, gone or already saved;
    /// otherwise they are discarded.</summary>
    public void Load(ParamSheet sheet, bool keepPending)
    {
        Sheet = sheet;
        errors.Clear();
        if (!keepPending)
            pending.Clear();
        else
            foreach (var key in pending.Keys.ToList())
            {
                var f = sheet.Find(key);
                // Drops an entry whose field is gone or now read-only, or whose value the new
                // sheet already holds.
                if (f is null || f.Kind == ParamFieldKind.ReadOnly || Same(f, ParamText.Display(f.Value), pending[key]))
                    pending.Remove(key);
            }
        Changed?.Invoke();
    }

    public void SetErrors(IReadOnlyDictionary<string, string> fieldErrors)
    {
        errors.Clear();
        foreach (var (k, v) in fieldErrors)
            errors[k] = v;
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns a copy, so later edits do not change a snapshot that is already in use.
    /// </summary>
    public IReadOnlyDictionary<string, string> Snapshot() =>
        new Dictionary<string, string>(pending, System.StringComparer.Ordinal);

    public List<ParamField> OutOfRange() =>
        pending.Select(kv => (f: Sheet.Find(kv.Key), v: kv.Value)).Where(x => x.f is not null && IsOutOfRange(x.f!, x.v)).Select(x => x.f!).ToList();

    public bool IsVisible(ParamField f) =>
        f.ShowIfKey.Length == 0 || f.ShowIfValues.Contains(ValueOf(f.ShowIfKey));

    private static string Normalize(ParamField f, string value)
    {
        var v = ParamText.Display(value);
        if (f.Kind == ParamFieldKind.Toggle)
            return ParamText.IsOn(v) ? UiText.ParamOn() : UiText.ParamOff();
        if (f.Kind == ParamFieldKind.Number)
            return v.Replace('，', '.').Replace('。', '.');
        return v;
    }

    private static bool Same(ParamField f, string a, string b)
    {
        // Numbers that parse are compared with a tolerance, so "2.50" and "2.5" match. If either
        // side fails to parse, the code falls through to a trimmed ordinal comparison.
        if (f.Kind == ParamFieldKind.Number && ParamText.TryNum(a, out var x) && ParamText.TryNum(b, out var y))
            return System.Math.Abs(x - y) < 1e-9;
        if (f.Kind == ParamFieldKind.Toggle)
            return ParamText.IsOn(a) == ParamText.IsOn(b);
        return string.Equals(a.Trim(), b.Trim(), System.StringComparison.Ordinal);
    }
}
