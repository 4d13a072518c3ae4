/*
 * Builds a WorkbenchVm whose rail, product browser, inspector and status bar are all filled in one
 * call. The rail is loaded from the supplied alias settings. Every other section is filled from
 * literals or Localization.UiText calls written here. Each section is loaded first and then given
 * its selection. The browser's selected id and the inspector's id both use "terrain.report".
 */
using System.Collections.Generic;

namespace Zennevio.Workbench
{
    /// <summary>
    /// 把检查器预留的模型填上内容。
    /// </summary>
    public static class DemoData
    {
        /// <summary>
        /// Each call creates a new WorkbenchVm and new node, tab, group and row lists. Changing one
        /// result leaves the lists of later results untouched.
        /// </summary>
        public static WorkbenchVm Build(AliasSettings aliases = null)
        {
            var vm = new WorkbenchVm();

            // A null aliases argument falls back to a default-constructed AliasSettings, so
            // LoadFrom never gets null from this method.
            vm.Rail.LoadFrom(aliases ?? new AliasSettings());
            vm.Rail.ActiveId = "rail.terrain";

            // Only nodes that carry an Id are marked Selectable. The three top-level groups and
            // the report's three child rows have no Id. Expanded is set to false on two nodes, and
            // the rest keep the property's default.
            vm.Browser.Load(new List<ProductNode>
            {
                new ProductNode
                {
                    Name = "数据管理", Badge = "8",
                    Children = new List<ProductNode>
                    {
                        new ProductNode
                        {
                            Id = "terrain.report", Name = "图面表格", Badge = "8",
                            Selectable = true, HasOverride = true,
                            Children = new List<ProductNode>
                            {
                                new ProductNode { Name = "表格内容", Badge = "32" },
                                new ProductNode { Name = "字体与小数位", HasOverride = true },
                                new ProductNode { Name = "块属性写入", Badge = "7" },
                            },
                        },
                        new ProductNode { Id = "terrain.elevation.topo", Name = "地面高程属性", Badge = "默认", Selectable = true, Expanded = false },
                        new ProductNode { Id = "terrain.elevation.free", Name = "自由点属性", Badge = "Z", Selectable = true },
                        new ProductNode { Id = "terrain.properties", Name = "表格属性管理", Badge = "KPH", Selectable = true },
                    }
                },
                new ProductNode
                {
                    Name = "数据表格", Badge = "2",
                    Children = new List<ProductNode>
                    {
                        new ProductNode { Id = "offset.table", Name = "偏移点表格", Badge = "8", Selectable = true },
                        new ProductNode { Id = "coordinate.table", Name = "坐标转换表格", Badge = "默认", Selectable = true },
                        new ProductNode { Id = "percent.table", Name = "百分比桩号表格", Badge = "KPH", Selectable = true },
                    }
                },
                new ProductNode
                {
                    Name = "数据浏览", Badge = "1", Expanded = false,
                    Children = new List<ProductNode> { new ProductNode { Id = "data.detail", Name = "数据明细表", Badge = "默认", Selectable = true } }
                },
            }, 12);
            // The selection is set once the tree has been loaded. It matches the Id of the first
            // selectable node and the id passed to the inspector below.
            vm.Browser.SelectedId = "terrain.report";

            var defaultTabs = new List<InspectorTab>();
            // This is the only tab with several groups. Its rows mix the Fixed, Follow and
            // Override states. The "decimal" row also supplies Choices, whose first entry equals
            // its current Value, and the "bold" row is made read-only with Editable = false.
            var design = new InspectorTab
            {
                Title = "设计 ·",
                Groups = new List<ParamGroup>
                {
                    new ParamGroup { Title = "必填 · 数据来源", Note = "文本/坐标二选一", Rows = new List<ParamRow>
                    {
                        new ParamRow { Key = "source", Label = "数据来源", Value = "8", Unit = "二维命令行", State = ParamState.Fixed },
                        new ParamRow { Key = "source.extra", Label = "追加数据", Value = "Z", Unit = "二维命令行", State = ParamState.Fixed },
                        new ParamRow { Key = "extra.order", Label = "追加方式", Value = "8", Unit = "二维命令行", State = ParamState.Fixed },
                    }},
                    new ParamGroup { Title = "文字与符号", Rows = new List<ParamRow>
                    {
                        new ParamRow { Key = "font", Label = "图面字体", Value = "32", State = ParamState.Follow },
                        new ParamRow { Key = "footer", Label = "脚注美元符号", Value = "$E$N$Z", State = ParamState.Override, Hint = "继承 … 解析值" },
                        new ParamRow { Key = "shape", Label = "高程异形字", Value = "√7+7≠7#", State = ParamState.Follow },
                    }},
                    new ParamGroup { Title = Localization.UiText.cwa(), Note = Localization.UiText.dpp(), Rows = new List<ParamRow>
                    {
                        new ParamRow { Key = Localization.UiText.dpq(), Label = Localization.UiText.dpr(), Value = Localization.UiText.dps(), State = ParamState.Follow },
                        new ParamRow { Key = Localization.UiText.dpt(), Label = Localization.UiText.dpu(), Value = Localization.UiText.dpv(), State = ParamState.Override },
                    }},
                    new ParamGroup { Title = "地形图参数", Note = "粗黑短线用于区分地形与地物", Rows = new List<ParamRow>
                    {
                        new ParamRow { Key = "decimal", Label = "Z小数位", Value = "自动", State = ParamState.Follow, Choices = new[] { "自动", "2", "3" } },
                        new ParamRow { Key = "unit", Label = "文字单位", Value = "0.6", State = ParamState.Follow },
                        new ParamRow { Key = "bold", Label = "加粗短线", Value = "启用", State = ParamState.Fixed, Editable = false },
                        new ParamRow { Key = "linemark", Label = "长度标注线", Value = "关闭", State = ParamState.Fixed },
                    }},
                },
            };
            defaultTabs.Add(design);
            // Every row in this tab's single group has Editable = false. Only the last row sets a
            // State (Override), and all its texts come from Localization.UiText calls.
            defaultTabs.Add(new InspectorTab
            {
                Title = Localization.UiText.dqm(),
                Groups = new List<ParamGroup>
                {
                    new ParamGroup { Title = Localization.UiText.dqn(), Note = Localization.UiText.dqo(), Rows = new List<ParamRow>
                    {
                        new ParamRow { Key = Localization.UiText.dqp(), Label = Localization.UiText.dqq(), Value = Localization.UiText.dqr(), Editable = false },
                        new ParamRow { Key = Localization.UiText.dqs(), Label = Localization.UiText.dqt(), Value = Localization.UiText.dqr(), Editable = false },
                        new ParamRow { Key = Localization.UiText.dqu(), Label = Localization.UiText.dqv(), Value = Localization.UiText.dqw(), Editable = false },
                        new ParamRow { Key = Localization.UiText.dqx(), Label = Localization.UiText.dqy(), Value = Localization.UiText.dqw(), Editable = false },
                        new ParamRow { Key = Localization.UiText.dqz(), Label = Localization.UiText.dra(), Value = Localization.UiText.drb(), State = ParamState.Override, Editable = false },
                    }},
                },
            });
            // The last three tabs get an empty, non-null Groups list, so they carry no rows.
            defaultTabs.Add(new InspectorTab { Title = "界面 · Ⅱ", Groups = new List<ParamGroup>() });
            defaultTabs.Add(new InspectorTab { Title = "属性 · 缺0736", Groups = new List<ParamGroup>() });
            defaultTabs.Add(new InspectorTab { Title = "系统 · Ⅱ", Groups = new List<ParamGroup>() });
            // The inspector receives the same id and name as the selected browser node, two
            // further text lines, three chips and the five tabs in the order they were added.
            vm.Inspector.Load(
                "terrain.report",
                "图面表格",
                "地形图命令序列 · 5 步 · 子命令 韶玖收集图面数据",
                "替换 XData · 复制 Aldm",
                new[]
                {
                    new Chip("不落笔", ChipKind.Teal),
                    new Chip("可暂存", ChipKind.Normal),
                    new Chip("市建注意", ChipKind.Amber),
                },
                defaultTabs);
            // The status bar is filled last, after every other section has been loaded.
            vm.Status.Update(12, 418, 1264, 0.2, 1, 20413, true);
            return vm;
        }
    }
}
