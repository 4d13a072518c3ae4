namespace Zennevio.Core;

/// <summary>
/// One row of a sub-toolbar's parameter area (工具栏二级界面模式).
/// </summary>
public sealed record ParamInfo(string Key, string Label, string Value, ParamState State);
