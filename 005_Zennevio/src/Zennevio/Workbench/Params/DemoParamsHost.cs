/*
 * Keeps the demo's current parameter values and rebuilds a ParamSheet from them, with a separate
 * draft copy used for previews. Preview edits only the draft and returns a throwaway preview
 * sheet. Apply and Restore change Values, rebuild Sheet and reset the draft to a fresh copy of
 * Values, so the next preview starts from the applied state.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zennevio.Workbench.Params;

/// <summary>参数 Demo 的本地控制器：预览是临时的，应用才会改变图纸。</summary>
public sealed class DemoParamsHost
{
    private readonly Dictionary<string, string> _defaults = DemoParams.Defaults();
    public DemoParamsHost() { Values = DemoParams.Initial(); _previewDraft = new(Values, System.StringComparer.Ordinal); Sheet = DemoParams.Build(Values, _defaults); }
    public Dictionary<string, string> Values { get; private set; } // 当前图纸参数
    public ParamSheet Sheet { get; private set; }
    public int ApplyCount { get; private set; }
    public int PreviewCount { get; private set; }
    public IReadOnlyDictionary<string, string> LastChanges { get; private set; }
    private Dictionary<string, string> _previewDraft; // 预览草稿
    private double _hardMaxWidth = 2400;
    /// <summary>允许应用的最大宽度。</summary>
    public double HardMaxWidth { get => _hardMaxWidth; set => _hardMaxWidth = value; }
    /// <summary>实时预览只更新草稿。</summary>
    public ParamApplyResult Preview(string key, string value)
    {
        PreviewCount++;
        // One reserved key discards every draft edit by recopying Values; any other key overwrites
        // that single draft entry.
        if (key == Localization.UiText.dzl()) _previewDraft = new(Values, System.StringComparer.Ordinal);
        else _previewDraft[key] = value;
        // Build errors become a Fail result carrying the exception message, so previewing never
        // throws to the caller.
        try { return ParamApplyResult.Success(Localization.UiText.cvj(), null, DemoParams.BuildPreview(_previewDraft, _defaults)); }
        catch (System.Exception e) { return ParamApplyResult.Fail(e.Message); }
    }
    /// <summary>应用时才替换 Sheet。</summary>
    public ParamApplyResult Apply(IReadOnlyDictionary<string, string> changes)
    {
        // LastChanges is recorded before validation, so a rejected apply still updates it.
        LastChanges = changes.ToDictionary(a => a.Key, a => a.Value);
        // Checked only when the width key is present and parses as a number: with the default
        // limit, 2500 fails, leaving Values, Sheet and ApplyCount untouched.
        if (changes.TryGetValue(Localization.UiText.dkt(), out var wv) && ParamText.TryNum(wv, out var w) && w > HardMaxWidth)
            return ParamApplyResult.Fail(Localization.UiText.emm() + wv + Localization.UiText.emn() + ParamText.Num(HardMaxWidth) + Localization.UiText.emo(), new Dictionary<string, string> { [Localization.UiText.dkt()] = Localization.UiText.emp() + ParamText.Num(HardMaxWidth) + Localization.UiText.emq() });
        foreach (var c in changes) Values[c.Key] = c.Value;
        ApplyCount++;
        Sheet = DemoParams.Build(Values, _defaults);
        _previewDraft = new(Values, System.StringComparer.Ordinal);
        return ParamApplyResult.Success(Localization.UiText.emr() + changes.Count + Localization.UiText.dzn(), Sheet);
    }
    /// <summary>回退单个参数、一组参数或全部默认值。</summary>
    public ParamApplyResult Restore(string key)
    {
        if (key == Localization.UiText.drp()) Values = new(_defaults, System.StringComparer.Ordinal);
        else if (key == Localization.UiText.eja()) foreach (var k in Values.Keys.Where(a => a.StartsWith(Localization.UiText.ejf()) && a.EndsWith(Localization.UiText.ejg())).ToList()) Values.Remove(k);
        else if (_defaults.TryGetValue(key, out var v)) Values[key] = v; else Values.Remove(key);
        Sheet = DemoParams.Build(Values, _defaults); _previewDraft = new(Values, System.StringComparer.Ordinal);
        return ParamApplyResult.Success(key == Localization.UiText.drp() ? Localization.UiText.emt() : key == Localization.UiText.eja() ? Localization.UiText.ems() : Localization.UiText.dzd(), Sheet);
    }
}
