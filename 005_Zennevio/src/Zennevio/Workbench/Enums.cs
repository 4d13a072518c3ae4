namespace Zennevio.Workbench;

public enum Box3DKind { Carcass, Front, Back, Inner }
public enum IssueKind { Format, Internal, Duplicate, AutoCad }
public enum QuickFieldKind { Int, Double, Bool, Choice, Text }
public enum ChipKind { Normal, Teal, Amber }
/// <summary>
/// Follow has value 0, so an unset ParamState reads as Follow; keep it first.
/// </summary>
public enum ParamState { Follow, Fixed, Override }
