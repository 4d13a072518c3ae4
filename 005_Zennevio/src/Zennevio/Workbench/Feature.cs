/*
 * Holds the feature catalogue. Each Feature record bundles the strings for one feature, plus a
 * Defaults array and an OnRail flag. Stage falls back to "" and OnRail to false when a caller
 * omits them. FeatureCatalog.All lists the features grouped in the same order as the ribbon
 * panels. Find scans All in order with ordinal, case-sensitive string equality and returns the
 * first match, or null if there is none. DrawingGeometry returns path data for a rectangle from
 * (2.5,2) to (13.5,14), split by a vertical line at x = 8.
 */
using System.Collections.Generic;
using System.Linq;
using UiText = Localization.UiText;

namespace Zennevio.Workbench;

/// <summary>一项功能的最小描述 —— ribbon 按钮所指的那一项。</summary>
public sealed record Feature(string Id, string Name, string Group,
    string Internal, string[] Defaults, string Description, string Stage = "", bool OnRail = false);

/// <summary>完整功能目录 —— ribbon 只读这一份，不再各抄各的。</summary>
public static class FeatureCatalog
{
    /// <summary>
    /// Public const strings are copied at compile time into every assembly that reads them. A
    /// changed value therefore reaches other assemblies only after those assemblies are rebuilt.
    /// </summary>
    public const string GProduct  = "产品";
    public const string GDraw     = "快画";
    public const string GTrim     = "收口";
    public const string GView     = "视图";
    public const string GDim      = "标注";
    public const string GHardware = "五金";
    public const string GCheck    = "参数与检查";
    public const string GSettings = "设置";

    /// <summary>
    /// Built once when the type is initialised and grouped by Group in RibbonSpec.Panels order,
    /// with 4, 7, 5, 7, 4, 4, 7 and 6 entries, 44 in all. Every entry passes the same UiText.cvj()
    /// value as Stage instead of the empty default, and 16 entries set OnRail. Because Feature is a
    /// record, equality compares Defaults by array reference, so two entries with equal-looking
    /// default lists still compare unequal. Find returns the first entry with a given Id, so an
    /// earlier duplicate would hide a later one.
    /// </summary>
    public static IReadOnlyList<Feature> All { get; } =
    [
        new(UiText.cvd(), UiText.cve(), UiText.cvf(), UiText.cvg(), [UiText.cvh()], UiText.cvi(), UiText.cvj(), false),
        new(UiText.cvk(), UiText.cvl(), UiText.cvf(), UiText.cvm(), [UiText.cvn()], UiText.cvo(), UiText.cvj(), false),
        new(UiText.cvp(), UiText.cvq(), UiText.cvf(), UiText.cvr(), [UiText.cvs()], UiText.cvt(), UiText.cvj(), false),
        new(UiText.cvu(), UiText.cvv(), UiText.cvf(), UiText.cvw(), [UiText.cvx()], UiText.cvy(), UiText.cvj(), false),

        new(UiText.cvz(), UiText.cwa(), UiText.cwb(), UiText.cwc(), [UiText.cwd()], UiText.cwe(), UiText.cvj(), true),
        new(UiText.cwf(), UiText.cwg(), UiText.cwb(), UiText.cwh(), [UiText.cwi()], UiText.cwj(), UiText.cvj(), true),
        new(UiText.cwk(), UiText.cwl(), UiText.cwb(), UiText.cwm(), [UiText.cwn()], UiText.cwo(), UiText.cvj(), true),
        new(UiText.cwp(), UiText.cwq(), UiText.cwb(), UiText.cwr(), [UiText.cws()], UiText.cwt(), UiText.cvj(), true),
        new(UiText.cwu(), UiText.cwv(), UiText.cwb(), UiText.cww(), [UiText.cwx()], UiText.cwy(), UiText.cvj(), true),
        new(UiText.cwz(), UiText.cxa(), UiText.cwb(), UiText.cxb(), [UiText.cxc()], UiText.cxd(), UiText.cvj(), true),
        new(UiText.cxe(), UiText.cxf(), UiText.cwb(), UiText.cxg(), [UiText.cxh()], UiText.cxi(), UiText.cvj(), true),

        new(UiText.cxj(), UiText.cxk(), UiText.cxk(), UiText.cxl(), [UiText.cxm()], UiText.cxn(), UiText.cvj(), true),
        new(UiText.cxo(), UiText.cxp(), UiText.cxk(), UiText.cxq(), [UiText.cxr()], UiText.cxs(), UiText.cvj(), true),
        new(UiText.cxt(), UiText.cxu(), UiText.cxk(), UiText.cxv(), [UiText.cxw()], UiText.cxx(), UiText.cvj(), true),
        new(UiText.cxy(), UiText.cxz(), UiText.cxk(), UiText.cya(), [UiText.cyb()], UiText.cyc(), UiText.cvj(), true),
        new(UiText.cyd(), UiText.cye(), UiText.cxk(), UiText.cyf(), [UiText.cyg()], UiText.cyh(), UiText.cvj(), true),

        new(UiText.cyi(), UiText.cyj(), UiText.cyk(), UiText.cyl(), [UiText.cym()], UiText.cyn(), UiText.cvj(), true),
        new(UiText.cyo(), UiText.cyp(), UiText.cyk(), UiText.cyq(), [UiText.cyr()], UiText.cys(), UiText.cvj(), true),
        new(UiText.cyt(), UiText.cyu(), UiText.cyk(), UiText.cyv(), [UiText.cyw()], UiText.cyx(), UiText.cvj(), false),
        new(UiText.cyy(), UiText.cyz(), UiText.cyk(), UiText.cza(), [UiText.czb()], UiText.czc(), UiText.cvj(), false),
        new(UiText.czd(), UiText.cze(), UiText.cyk(), UiText.czf(), [UiText.czg()], UiText.czh(), UiText.cvj(), false),
        new(UiText.czi(), UiText.czj(), UiText.cyk(), UiText.czk(), [UiText.czl()], UiText.czm(), UiText.cvj(), false),
        new(UiText.czn(), UiText.czo(), UiText.cyk(), UiText.czp(), [UiText.czq()], UiText.czr(), UiText.cvj(), false),

        new(UiText.czs(), UiText.czt(), UiText.czu(), UiText.czv(), [UiText.czw()], UiText.czx(), UiText.cvj(), true),
        new(UiText.czy(), UiText.czz(), UiText.czu(), UiText.daa(), [UiText.dab()], UiText.dac(), UiText.cvj(), false),
        new(UiText.dad(), UiText.dae(), UiText.czu(), UiText.daf(), [UiText.dag()], UiText.dah(), UiText.cvj(), false),
        new(UiText.dai(), UiText.daj(), UiText.czu(), UiText.dak(), [UiText.dal()], UiText.dam(), UiText.cvj(), false),

        new(UiText.dan(), UiText.dao(), UiText.dap(), UiText.daq(), [UiText.dar()], UiText.das(), UiText.cvj(), false),
        new(UiText.dat(), UiText.dau(), UiText.dap(), UiText.dav(), [UiText.daw()], UiText.dax(), UiText.cvj(), false),
        new(UiText.day(), UiText.daz(), UiText.dap(), UiText.dba(), [UiText.dbb()], UiText.dbc(), UiText.cvj(), false),
        new(UiText.dbd(), UiText.dbe(), UiText.dap(), UiText.dbf(), [UiText.dbg()], UiText.dbh(), UiText.cvj(), false),

        new(UiText.dbi(), UiText.dbj(), UiText.dbk(), UiText.dbl(), [UiText.dbm()], UiText.dbn(), UiText.cvj(), false),
        new(UiText.dbo(), UiText.dbp(), UiText.dbk(), UiText.dbq(), [UiText.dbr()], UiText.dbs(), UiText.cvj(), true),
        new(UiText.dbt(), UiText.dbu(), UiText.dbk(), UiText.dbv(), [UiText.dbw()], UiText.dbx(), UiText.cvj(), false),
        new(UiText.dby(), UiText.dbz(), UiText.dbk(), UiText.dca(), [UiText.dcb()], UiText.dcc(), UiText.cvj(), false),
        new(UiText.dcd(), UiText.dce(), UiText.dbk(), UiText.dcf(), [UiText.dcg()], UiText.dch(), UiText.cvj(), false),
        new(UiText.dci(), UiText.dcj(), UiText.dbk(), UiText.dck(), [UiText.dcl()], UiText.dcm(), UiText.cvj(), false),
        new(UiText.dcn(), UiText.dco(), UiText.dbk(), UiText.dcp(), [UiText.dcq()], UiText.dcr(), UiText.cvj(), false),

        new(UiText.dcs(), UiText.dct(), UiText.dcu(), UiText.dcv(), [UiText.dcw()], UiText.dcx(), UiText.cvj(), false),
        new(UiText.dcy(), UiText.dcz(), UiText.dcu(), UiText.dda(), [UiText.ddb()], UiText.ddc(), UiText.cvj(), false),
        new(UiText.ddd(), UiText.dde(), UiText.dcu(), UiText.ddf(), [UiText.ddg()], UiText.ddh(), UiText.cvj(), false),
        new(UiText.ddi(), UiText.ddj(), UiText.dcu(), UiText.ddk(), [UiText.ddl()], UiText.ddm(), UiText.cvj(), false),
        new(UiText.ddn(), UiText.ddo(), UiText.dcu(), UiText.ddp(), [UiText.ddq()], UiText.ddr(), UiText.cvj(), false),
        new(UiText.dds(), UiText.ddt(), UiText.dcu(), UiText.ddu(), [UiText.ddv()], UiText.ddw(), UiText.cvj(), false)
    ];

    /// <summary>按 Id 查。</summary>
    public static Feature? Find(string id) =>
        All.FirstOrDefault(f => f.Id == id);

    /// <summary>Rail icon of a feature, as WPF path data on a 16-unit grid (a cabinet outline).</summary>
    public static string DrawingGeometry(string featureId) => "M2.5,2 L13.5,2 L13.5,14 L2.5,14 Z M8,2 L8,14";
}
