/*
 * Type converters that show bool and enum values as localized text in the property panel and parse
 * that text back. OnOffConverter maps true and false to two table strings and accepts several
 * spellings on input. ChineseEnumConverter looks up each enum member name first in a map for its
 * enum type, then in a shared default map, and otherwise shows the raw name. It reverses the same
 * lookup when the user edits a value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using App.Strings;
using Zennevio.Core;

namespace Zennevio.Cad
{
    /// <summary>
    /// 布尔属性在「特性」面板里显示为文字。
    /// 真实值仍是 bool。
    /// </summary>
    public sealed class OnOffConverter : BooleanConverter
    {
        public override object? ConvertTo(ITypeDescriptorContext? c, CultureInfo? culture,
            object? value, Type? destinationType)
        {
            // Only string output of an actual bool is replaced; other requests go to
            // BooleanConverter.
            if (destinationType == typeof(string) && value is bool b)
                return b ? StringTable.StringAt394() : StringTable.StringAt393();
            return base.ConvertTo(c, culture, value, destinationType);
        }

        public override object? ConvertFrom(ITypeDescriptorContext? c, CultureInfo? culture,
            object? value)
        {
            // 接受中文或英文都能回读
            if (value is string s)
            {
                // Surrounding spaces are ignored before matching.
                var t = s.Trim();
                // Any text other than the four accepted true-spellings converts to false, so
                // unrecognized input becomes false rather than an error.
                return t == StringTable.StringAt394() || t == StringTable.StringAt439()
                    || t == StringTable.StringAt440() || t == StringTable.StringAt441();
            }
            // Non-string input is left to BooleanConverter.
            return base.ConvertFrom(c, culture, value);
        }

        /// <summary>下拉选项显示中文；TypeConverter 的 Standard 值集合刚好提供。</summary>
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext? c)
            => new(new object[] { true, false });
    }

    /// <summary>
    /// 把枚举值在「特性」面板显示为中文；可按枚举类型单独覆盖映射。
    /// </summary>
    public class ChineseEnumConverter : EnumConverter
    {
        // 默认映射
        private static readonly Dictionary<string, string> ValueMap = new(StringComparer.Ordinal)
        {
            [StringTable.StringAt442()] = StringTable.StringAt269(),
            [StringTable.StringAt443()] = StringTable.StringAt271(),
            [StringTable.StringAt444()] = StringTable.StringAt445(),
            [StringTable.StringAt446()] = StringTable.StringAt273(),
            [StringTable.StringAt447()] = StringTable.StringAt275(),
            [StringTable.StringAt448()] = StringTable.StringAt449(),
            [StringTable.StringAt450()] = StringTable.StringAt451(),
            [StringTable.StringAt452()] = StringTable.StringAt453(),
            [StringTable.StringAt454()] = StringTable.StringAt455(),
            [StringTable.StringAt456()] = StringTable.StringAt457(),
            [StringTable.StringAt458()] = StringTable.StringAt61(),
            [StringTable.StringAt459()] = StringTable.StringAt59(),
            [StringTable.StringAt460()] = StringTable.StringAt60(),
            [StringTable.StringAt461()] = StringTable.StringAt64(),
            [StringTable.StringAt462()] = StringTable.StringAt62(),
            [StringTable.StringAt463()] = StringTable.StringAt63(),
            [StringTable.StringAt464()] = StringTable.StringAt465()
        };

        // 按枚举类型可单独覆盖
        private static readonly Dictionary<Type, Dictionary<string, string>> TypeMaps = new()
        {
            [typeof(DrawerMount)] = new(StringComparer.Ordinal)
            {
                [StringTable.StringAt442()] = StringTable.StringAt466(),
                [StringTable.StringAt443()] = StringTable.StringAt467()
            },
            [typeof(HandlePosition)] = new(StringComparer.Ordinal)
            {
                [StringTable.StringAt442()] = StringTable.StringAt468(),
                [StringTable.StringAt443()] = StringTable.StringAt469()
            }
        };

        /// <summary>
        /// This is the enum type given at construction; it selects which override map Translate
        /// consults.
        /// </summary>
        private readonly Type _enumType;

        public ChineseEnumConverter(Type type) : base(type)
        {
            _enumType = type;
        }

        /// <summary>
        /// The per-type map wins over the default. For DrawerMount, the name equal to StringAt442
        /// shows as StringAt466 rather than the default StringAt269. A name in neither map is shown
        /// unchanged, and all keys are compared ordinally.
        /// </summary>
        private string Translate(string name) =>
            TypeMaps.TryGetValue(_enumType, out var m) && m.TryGetValue(name, out var displayCn)
                ? displayCn
                : ValueMap.TryGetValue(name, out var cnDefault)
                    ? cnDefault
                    : name;

        public override object? ConvertTo(ITypeDescriptorContext? c, CultureInfo? culture,
            object? value, Type? destinationType)
        {
            // For an enum, ToString yields the member name. A combined flags value yields
            // comma-joined names, which match no key and display as is.
            if (destinationType == typeof(string) && value is not null && value.GetType().IsEnum)
                return Translate(value.ToString()!);
            return base.ConvertTo(c, culture, value, destinationType);
        }

        public override object? ConvertFrom(ITypeDescriptorContext? c, CultureInfo? culture, object? value)
        {
            // 用户编辑时会把中文文本传回 → 反查英文枚举
            if (value is string s)
            {
                foreach (var name in Enum.GetNames(_enumType))
                {
                    // Either the displayed text or the raw member name is accepted, compared
                    // exactly without trimming. If two members translate to the same text, the one
                    // earlier in Enum.GetNames order is returned.
                    if (Translate(name) == s || name == s) return Enum.Parse(_enumType, name);
                }
            }
            // Text matching no member, and non-string input, fall through to EnumConverter's own
            // parsing.
            return base.ConvertFrom(c, culture, value);
        }
    }
}
