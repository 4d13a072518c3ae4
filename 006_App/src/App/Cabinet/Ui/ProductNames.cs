using System;
using Localization;

namespace App.Cabinet.Ui;

/// <summary>A product name is its group name and, after the separator, its own suffix.</summary>
internal static class ProductNames
{
    /// <summary>Splits at the last separator; a name without one is all group name and has no suffix.</summary>
    public static (string, string) Split(string name)
    {
        name ??= "";
        string separator = StringTable.ProductNameSeparator();
        int index = name.LastIndexOf(separator, StringComparison.Ordinal);
        return index < 0 ? (name, "") : (name[..index], name[(index + separator.Length)..]);
    }
}
