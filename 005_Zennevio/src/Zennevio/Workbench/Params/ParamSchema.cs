/*
 * Describes a parameter sheet as sections whose fields sit in three places: directly in the
 * section, inside blocks, or as the edges of door covers. ParamSheet walks all three places to
 * find, count and check fields. ParamPreview holds rectangles for an elevation view and a plan
 * view, and ties each rectangle to the currently active field keys through key matching.
 * ParamApplyResult reports either a success, which can carry a sheet and a preview, or a failure
 * with messages keyed by field.
 */
using Localization;

namespace Zennevio.Workbench.Params;

public sealed class ParamSection
{
    public string Key { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
    public ParamSectionKind Kind { get; init; } = ParamSectionKind.Fields;
    public bool Wide { get; init; }
    public int Columns { get; init; } = 1;
    public List<ParamField> Fields { get; init; } = new();
    public List<ParamBlock> Blocks { get; init; } = new();
    public List<DoorCoverSpec> DoorCovers { get; init; } = new();

    public string RestoreKey { get; init; } = string.Empty;
    public string RestoreText { get; init; } = string.Empty;
}

public sealed record PreviewRect(double X, double Y, double W, double H, string Label, string Key,
    PreviewStyle Style = PreviewStyle.Board);

public sealed class ParamPreview
{
    public double Width { get; init; }
    public double Height { get; init; }
    public double Depth { get; init; }
    public double PlanOffset { get; init; }
    public List<PreviewRect> Elevation { get; init; } = new();
    public List<PreviewRect> Plan { get; init; } = new();

    /// <summary>
    /// True only when the active set is non-empty, the rectangle key is non-empty, and at least one
    /// of its split keys is in the set; for example "door1 door2" matches an active set holding
    /// "door2".
    /// </summary>
    public static bool KeyMatch(string rectKey, IReadOnlyCollection<string> active) =>
        active.Count > 0
        && !string.IsNullOrEmpty(rectKey)
        && SplitKeys(rectKey).Any(active.Contains);

    /* 把 Key 列表拆成单键。空格/逗号都认。 */
    public static string[] SplitKeys(string keys) =>
        (keys ?? string.Empty).Split(new[] { ' ', ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
}

public sealed class ParamApplyResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    public ParamSheet? Sheet { get; init; }
    public ParamPreview? Preview { get; init; }
    public IReadOnlyDictionary<string, string> FieldErrors { get; init; } = new Dictionary<string, string>();

    public static ParamApplyResult Success(string message, ParamSheet? sheet = null,
        ParamPreview? preview = null) =>
        new() { Ok = true, Message = message, Sheet = sheet, Preview = preview };

    /// <summary>
    /// A null field-error map becomes an empty dictionary, so FieldErrors is never null on a
    /// failure.
    /// </summary>
    public static ParamApplyResult Fail(string message,
        IReadOnlyDictionary<string, string>? fieldErrors = null) =>
        new() { Ok = false, Message = message,
            FieldErrors = fieldErrors ?? new Dictionary<string, string>() };
}

public sealed class ParamSheet
{
    public const string RestoreAll = "all";
    public const string PreviewReset = "#重置";

    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public List<ParamSection> Sections { get; init; } = new();
    public ParamPreview? Preview { get; set; }

    /// <summary>
    /// Yields lazily, section by section: direct fields first, then block fields, then each door
    /// cover's edge fields. Find, OverrideCount and Validate each enumerate it again.
    /// </summary>
    public IEnumerable<ParamField> AllFields()
    {
        foreach (ParamSection section in Sections)
        {
            foreach (ParamField field in section.Fields)
                yield return field;
            foreach (ParamBlock block in section.Blocks)
            {
                foreach (ParamField field in block.Fields)
                    yield return field;
            }
            foreach (DoorCoverSpec cover in section.DoorCovers)
            {
                foreach (DoorCoverEdge edge in cover.Edges)
                    yield return edge.Field;
            }
        }
    }

    /// <summary>
    /// Compares keys with ordinal equality and returns null when nothing matches. If keys repeat,
    /// the first in AllFields order wins.
    /// </summary>
    public ParamField? Find(string key) =>
        AllFields().FirstOrDefault(f => f.Key == key);

    /// <summary>
    /// Read-only fields are left out even when their state is Override.
    /// </summary>
    public int OverrideCount =>
        AllFields().Count(f => f.Kind != ParamFieldKind.ReadOnly && f.State == ParamState.Override);

    public bool HasDoorCover =>
        Sections.Any(s => s.Kind == ParamSectionKind.DoorCover && s.DoorCovers.Count > 0);

    /// <summary>
    /// Collects messages instead of throwing; an empty list means none of these checks failed.
    /// </summary>
    public List<string> Validate()
    {
        var errors = new List<string>();
        // Empty keys are never added here, so several keyless fields are each reported by label
        // rather than as duplicates.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (ParamField f in AllFields())
        {
            if (f.Key.Length == 0)
                errors.Add(UiText.del() + f.Label + UiText.eoc());
            else if (!seen.Add(f.Key))
                errors.Add(UiText.eod() + f.Key);

            if (f.Kind == ParamFieldKind.Choice && f.Options.Count == 0)
                errors.Add(UiText.del() + f.Label + UiText.eoe());

            foreach (string option in f.Options)
            {
                if (ParamText.HasEnglishWord(option))
                    errors.Add(UiText.del() + f.Label + UiText.eof() + option + UiText.eog());
            }

            // Fields whose kind is the enum's default value skip this value check.
            if (ParamText.HasEnglishWord(f.Value) && f.Kind != default(ParamFieldKind))
                errors.Add(UiText.del() + f.Label + UiText.eoh() + f.Value + UiText.eog());
        }
        return errors;
    }
}
