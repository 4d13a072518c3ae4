/*
 * Type converters that let property sheets show and edit booleans and enums as Chinese display
 * text. OnOffConverter maps true and false to two fixed words and offers just those two values as
 * choices. ChineseEnumConverter turns an enum member's name into display text, first from a
 * per-enum-type table and then from a shared table, and keeps the raw name when neither matches.
 * Converting back scans the enum's members and accepts either the display text or the raw name.
 */
using System;
using System.ComponentModel;
using Zennevio.Core;

namespace Zennevio.Cad
{
    public sealed class OnOffConverter : BooleanConverter
    {
        public override object ConvertTo(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value, Type destinationType)
        {
            // Only bool-to-string conversion is customised; every other pair is handled by
            // BooleanConverter.
            if (destinationType == typeof(string) && value is bool b)
                return b ? "开" : "关";
            return base.ConvertTo(context, culture, value, destinationType)!;
        }

        public override object ConvertFrom(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object value)
        {
            if (value is string s)
            {
                // Whitespace is trimmed, and the comparison is exact after that. Any string that
                // is not one of the four listed words, including "true" or "off", yields false
                // instead of an error.
                string t = s.Trim();
                return t == "开" || t == "on" || t == "On" || t == "是";
            }
            return base.ConvertFrom(context, culture, value)!;
        }

        /// <summary>
        /// Restricts the dropdown to the two boolean values.
        /// </summary>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context)
            => new(new object[] { true, false });
    }

    /// <summary>
    /// Shows enum members in property sheets under Chinese display names and converts them back.
    /// </summary>
    public class ChineseEnumConverter : EnumConverter
    {
        /// <summary>
        /// Keyed by member name rather than by enum type, so the entry applies to any enum that has
        /// a member with that name.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> ZhNames = new()
        {
            ["Mid"] = "统一门架",
            ["High"] = "拼接门架",
            ["Twin"] = "对角门架",
            ["Bay"] = "左右侧板",
            ["Shin"] = "胫瓦",
            ["Split"] = "分体矮板",
            ["SideTop"] = "侧上",
            ["Top"] = "上",
            ["Pocket"] = "暗格",
            ["Straight"] = "平槽",
            ["S6.8"] = "S 形 6.8",
            ["S8.5"] = "S 形 8.5",
            ["S10.8"] = "S 形 10.8",
            ["Round"] = "孔带坡度",
        };

        // Per-enum names that take precedence over the shared table.
        private static readonly System.Collections.Generic.Dictionary<Type, System.Collections.Generic.Dictionary<string, string>> PerEnumType = new()
        {
            [typeof(DrawerMount)] = new() { ["Mid"] = "中(POT)", ["High"] = "高"! },
            [typeof(HandlePosition)] = new() { ["Mid"] = "侧上", ["High"] = "上" },
        };

        /// <summary>
        /// Stored so that ToDisplay and ConvertFrom know which per-enum table and which member list
        /// to use.
        /// </summary>
        private readonly Type _enumType;

        public ChineseEnumConverter(Type type)
            : base(type)
            => _enumType = type;

        private string ToDisplay(string underlying)
        {
            // For example, DrawerMount.Mid gives its per-enum name, another enum's Mid falls
            // through to the shared table, and an unlisted name comes back unchanged.
            return PerEnumType.TryGetValue(_enumType, out var map) && map.TryGetValue(underlying, out var p)
                ? p
                : ZhNames.TryGetValue(underlying, out var z) ? z : underlying;
        }

        public override object ConvertTo(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value, Type destinationType)
        {
            if (destinationType != typeof(string) || value is null || !value.GetType().IsEnum)
                return base.ConvertTo(context, culture, value, destinationType)!;
            // Flag combinations format as comma-joined names from ToString, which will not match
            // either table and so display as they are.
            return ToDisplay(value.ToString()!);
        }

        public override object ConvertFrom(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object value)
        {
            if (value is string s)
            {
                // Members are checked in declaration order, so if two members map to the same
                // display text, the first one wins. No trimming is done here.
                foreach (string name in Enum.GetNames(_enumType))
                {
                    if (ToDisplay(name) == s || name == s) return Enum.Parse(_enumType, name);
                }
            }
            // Non-string input, or a string that matches no member, goes to EnumConverter's own
            // parsing.
            return base.ConvertFrom(context, culture, value)!;
        }
    }
}
