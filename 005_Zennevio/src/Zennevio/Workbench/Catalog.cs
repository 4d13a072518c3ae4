/*
 * Describes the ribbon tab as data. RibbonSpec.Panels lists the panels in display order, and each
 * panel names its buttons by feature id and size. Panel titles and button ids come from UiText
 * calls that match the Group and Id values used by FeatureCatalog.All.
 */
using System.Collections.Generic;
using UiText = Localization.UiText;

namespace Zennevio.Workbench;

/// <summary>一处 ribbon 按钮 —— 按目录里的「id」。</summary>
/// <param name="Large">是否为大按钮。</param>
public sealed record RibbonButton(string FeatureId, bool Large);

/// <summary>一栏 —— 一级。</summary>
/// <param name="Title">标题。</param>
/// <param name="Buttons">这一栏里的按钮，按显示顺序。</param>
public sealed record RibbonPanel(string Title, IReadOnlyList<RibbonButton> Buttons);

/// <summary>选项卡清单的策源地，只有一次定义，其余所有处都在读。</summary>
public static class RibbonSpec
{
    /// <summary>选项卡标题。</summary>
    public const string TabTitle = "速匠";

    /// <summary>
    /// Built once when the type is initialised. The eight panels hold 4, 7, 5, 6, 4, 4, 5 and 6
    /// buttons, 41 in all. The catalogue has 44 entries, so the entries whose ids come from czn,
    /// dbt and dcd get no button. Button order inside a panel need not follow catalogue order; for
    /// example, the last panel puts ddi before dcy.
    /// </summary>
    public static IReadOnlyList<RibbonPanel> Panels { get; } =
    [
        new(UiText.cvf(), [
            new(UiText.cvd(), true),  new(UiText.cvp(), true),
            new(UiText.cvk(), false), new(UiText.cvu(), false),
        ]),
        new(UiText.cwb(), [
            new(UiText.cvz(), true), new(UiText.cwf(), true), new(UiText.cwk(), true), new(UiText.cwp(), true),
            new(UiText.cwu(), true), new(UiText.cwz(), true), new(UiText.cxe(), true),
        ]),
        new(UiText.cxk(), [
            new(UiText.cxj(), true),
            new(UiText.cxo(), false), new(UiText.cxt(), false), new(UiText.cxy(), false), new(UiText.cyd(), false),
        ]),
        new(UiText.cyk(), [
            new(UiText.cyt(), true),
            new(UiText.cyi(), false), new(UiText.cyo(), false), new(UiText.cyy(), false), new(UiText.czd(), false), new(UiText.czi(), false),
        ]),
        new(UiText.czu(), [
            new(UiText.czs(), true),
            new(UiText.czy(), false), new(UiText.dad(), false), new(UiText.dai(), false),
        ]),
        new(UiText.dap(), [
            new(UiText.dan(), true),
            new(UiText.dat(), false), new(UiText.day(), false), new(UiText.dbd(), false),
        ]),
        new(UiText.dbk(), [
            new(UiText.dbi(), true),  new(UiText.dbo(), true),
            new(UiText.dby(), false), new(UiText.dci(), false), new(UiText.dcn(), false),
        ]),
        new(UiText.dcu(), [
            new(UiText.dcs(), true),
            new(UiText.ddi(), false), new(UiText.dcy(), false), new(UiText.ddd(), false), new(UiText.ddn(), false), new(UiText.dds(), false),
        ]),
    ];
}
