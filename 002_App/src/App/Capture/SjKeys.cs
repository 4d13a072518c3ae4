namespace App.Cabinet.Ui;

/// <summary>
/// Keys of the per-product handle maps that EntitySync and FittingBlocks keep through
/// ProductStore.ReadSuffixedMap/WriteSuffixedMap, and the separator of their entry keys.
/// </summary>
static class SjKeys
{
    /// <summary>Joins a view key and a mark key into one map entry key.</summary>
    public static string KeySep => App.Strings.StringTable.MapKeySeparator();

    public const string XProductOpenLineKeys = nameof(XProductOpenLineKeys);
    public const string XProductWallLineKeys = nameof(XProductWallLineKeys);
    public const string XProductFittingSlots = nameof(XProductFittingSlots);
}
