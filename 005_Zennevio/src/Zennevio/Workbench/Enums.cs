/*
 * Small enumerations whose trailing names alias earlier values, so each alias compares equal to
 * its target.
 */
namespace Zennevio.Workbench;

public enum Box3DKind { Carcass, Front, Back, Inner, Panel = Carcass, Door = Front, Trim = Front }
public enum IssueKind { Format, Internal, Duplicate, AutoCad }
public enum QuickFieldKind { Int, Double, Bool, Choice, Text, Integer = Int, Number = Double, Toggle = Bool, Pick = Choice }
public enum ChipKind { Normal, Teal, Amber, Accent = Teal, Muted = Normal }
/// <summary>
/// Default, Normal and Fixed share one value.
/// </summary>
public enum ParamState { Follow, Fixed, Override, Default = Fixed, Normal = Fixed, Inherited = Follow, Overridden = Override }
