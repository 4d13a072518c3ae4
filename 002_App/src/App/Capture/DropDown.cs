/*
 * Supplies fixed drop-down lists for string properties in a property grid. ValueListConverter
 * marks its values as both standard and exclusive, so an editor offers only those entries, and
 * each subclass in ValueConverters supplies its own list from StringTable. The arrays are built
 * again on each read, so they show whatever StringTable returns at that moment.
 */
using App.Capture;
using App.Strings;

namespace App.Capture
{
    /// <summary>
    /// Subclasses only provide Values; the order of the array is the order shown in the list.
    /// </summary>
    internal abstract class ValueListConverter : System.ComponentModel.StringConverter
    {
        protected abstract string[] Values { get; }
        public override bool GetStandardValuesSupported(System.ComponentModel.ITypeDescriptorContext context) { return true; }
        /// <summary>
        /// Returning true makes the list closed, so a property grid shows a pick list without free
        /// text entry.
        /// </summary>
        public override bool GetStandardValuesExclusive(System.ComponentModel.ITypeDescriptorContext context) { return true; }
        /// <summary>
        /// Runs each time the standard values are requested, so Values builds and wraps a fresh
        /// array every time.
        /// </summary>
        public override System.ComponentModel.TypeConverter.StandardValuesCollection
            GetStandardValues(System.ComponentModel.ITypeDescriptorContext context)
        { return new System.ComponentModel.TypeConverter.StandardValuesCollection(Values); }
    }
}

namespace ValueConverters
{
    /// <summary>
    /// Three entries, in the order 64, 62, 63, which is also their order in the drop-down.
    /// </summary>
    internal sealed class PrimaryValuesConverter : ValueListConverter
    {
        protected override string[] Values
        {
            get
            {
                return new string[]
                {
                                StringTable.StringAt64(),
                                StringTable.StringAt62(),
                                StringTable.StringAt63()
                };
            }
        }
    }
    /// <summary>
    /// Same pattern as the converter above, with entries 61, 59, 60 in that order.
    /// </summary>
    internal sealed class SecondaryValuesConverter : ValueListConverter
    {
        protected override string[] Values
        {
            get
            {
                return new string[]
                {
                                StringTable.StringAt61(),
                                StringTable.StringAt59(),
                                StringTable.StringAt60()
                };
            }
        }
    }
    /// <summary>
    /// The only four-entry list here, mixing two numbered entries with two named ones.
    /// </summary>
    internal sealed class TertiaryValuesConverter : ValueListConverter
    {
        protected override string[] Values
        {
            get
            {
                return new string[]
                {
                                StringTable.StringAt161(),
                                StringTable.StringAt162(),
                                StringTable.MaterialPieceMultiplier(),
                                StringTable.HiddenPartitionKeepOne()
                };
            }
        }
    }
    /// <summary>
    /// A two-choice list; the first entry is shown first.
    /// </summary>
    internal sealed class PairValuesConverter : ValueListConverter
    {
        protected override string[] Values
        {
            get { return new string[] { StringTable.InterferenceStop(), StringTable.InterferenceOverwrite() }; }
        }
    }
    /// <summary>
    /// A two-choice list, ordered as the StringTable calls appear.
    /// </summary>
    internal sealed class BoundsValuesConverter : ValueListConverter
    {
        protected override string[] Values
        {
            get { return new string[] { StringTable.SizingSeightLine(), StringTable.SizingSeightPoint() }; }
        }
    }
    /// <summary>
    /// Three entries, in the order the StringTable methods are called.
    /// </summary>
    internal sealed class QuaternaryValuesConverter : ValueListConverter
    {
        protected override string[] Values
        {
            get
            {
                return new string[]
                {
                                StringTable.SizingTargetLengthOnly(),
                                StringTable.SizingTargetWidthOnly(),
                                StringTable.SizingTargetBoth()
                };
            }
        }
    }
    /// <summary>
    /// Three entries, listed in call order as in the other converters.
    /// </summary>
    internal sealed class QuinaryValuesConverter : ValueListConverter
    {
        protected override string[] Values
        {
            get
            {
                return new string[]
                {
                                StringTable.DiningCornerFixed(),
                                StringTable.DiningCornerLengthFixed(),
                                StringTable.DiningCornerFree()
                };
            }
        }
    }
}
