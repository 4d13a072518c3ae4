/*
 * Property-grid converters that offer fixed drop-down lists of localized strings. The abstract
 * base reports each list as supported and exclusive. Each sealed subclass supplies its entries
 * from StringTable, in the order they appear in the list.
 */
using System.ComponentModel;
using App.Cabinet.Ui;
using Localization;

namespace App.Cabinet.Ui
{
  /// <summary>
  /// Subclasses provide only Values; the base turns it into the standard values collection.
  /// </summary>
  internal abstract class StandardValuesConverter : StringConverter
  {
    protected abstract string[] Values { get; }

    public override bool GetStandardValuesSupported(ITypeDescriptorContext? context) => true;

    /// <summary>
    /// An exclusive list tells the property grid to accept only the listed strings, not free text.
    /// </summary>
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext? context) => true;

    /// <summary>
    /// Values is read on every call, and each subclass getter builds a new array, so the list is
    /// rebuilt each time it is requested.
    /// </summary>
    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context) => new(Values);
  }
}

namespace ChoiceConverters
{
  internal sealed class StyleValuesConverter : StandardValuesConverter
  {
    /// <summary>
    /// The order of entries here is the order shown in the drop-down.
    /// </summary>
    protected override string[] Values =>
    [
            StringTable.GetCachedString63(),
            StringTable.GetCachedString61(),
            StringTable.GetCachedString62()
        ];
  }

  internal sealed class AlignValuesConverter : StandardValuesConverter
  {
    protected override string[] Values =>
    [
            StringTable.GetCachedString60(),
            StringTable.GetCachedString58(),
            StringTable.GetCachedString59()
        ];
  }

  internal sealed class ModeValuesConverter : StandardValuesConverter
  {
    protected override string[] Values =>
    [
            StringTable.GetCachedString173(),
            StringTable.GetCachedString174(),
            StringTable.GetCachedString1094(),
            StringTable.GetCachedString1277()
        ];
  }
}

namespace PropertyConverters
{
  internal sealed class OrientationValuesConverter : StandardValuesConverter
  {
    /// <summary>
    /// Two-entry lists like this one still show as drop-downs, since the base reports standard
    /// values as supported.
    /// </summary>
    protected override string[] Values =>
    [
            StringTable.GetCachedString1227(),
            StringTable.GetCachedString1226()
        ];
  }

  internal sealed class DisplayValuesConverter : StandardValuesConverter
  {
    protected override string[] Values =>
    [
            StringTable.GetCachedString475(),
            StringTable.GetCachedString477()
        ];
  }

  internal sealed class UnitValuesConverter : StandardValuesConverter
  {
    protected override string[] Values =>
    [
            StringTable.GetCachedString469(),
            StringTable.GetCachedString471(),
            StringTable.GetCachedString473()
        ];
  }

  internal sealed class ScaleValuesConverter : StandardValuesConverter
  {
    protected override string[] Values =>
    [
            StringTable.GetCachedString1229(),
            StringTable.GetCachedString465(),
            StringTable.GetCachedString1228()
        ];
  }
}
