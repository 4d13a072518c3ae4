// The rest of the table for the 002 files that join App.csproj: the named members they call. The texts
// are not in the repository (EncodedBytes stays absent), so every slot of CachedStrings holds its
// getter's name and every named member returns its own name.
namespace App.Strings
{
    internal partial class StringTable
    {
        /// <summary>
        /// Fills CachedStrings before any member of the class is used. Slot i holds "StringAt"
        /// followed by i, so slot 7 reads "StringAt7".
        /// </summary>
        static StringTable()
        {
            // There are 371 slots, indices 0 to 370, and an index of 371 or above throws
            // IndexOutOfRangeException.
            CachedStrings = new string[371];
            for (int i = 0; i < CachedStrings.Length; i++)
                CachedStrings[i] = "StringAt" + i;
        }

        /// <summary>
        /// Each named getter returns its own name through nameof, so renaming one changes the text
        /// its callers get.
        /// </summary>
        public static string DwgExtension() => nameof(DwgExtension);
        public static string ElevationFailedText() => nameof(ElevationFailedText);
        public static string FallbackPrefix() => nameof(FallbackPrefix);
        public static string FallbackSuffix() => nameof(FallbackSuffix);
        public static string GroupDeletedText() => nameof(GroupDeletedText);
        public static string GroupEmptiedText() => nameof(GroupEmptiedText);
        public static string GroupKeptText() => nameof(GroupKeptText);
        public static string ImportFailedPrefix() => nameof(ImportFailedPrefix);
        public static string ImportFailedReason() => nameof(ImportFailedReason);
        /// <summary>
        /// KeySeparator and MapKeySeparator return different texts, so a key joined with one will
        /// not split on the other.
        /// </summary>
        public static string KeySeparator() => nameof(KeySeparator);
        /// <summary>
        /// The seven LengthName getters return seven distinct texts, LengthName1 to LengthName7.
        /// </summary>
        public static string LengthName1() => nameof(LengthName1);
        public static string LengthName2() => nameof(LengthName2);
        public static string LengthName3() => nameof(LengthName3);
        public static string LengthName4() => nameof(LengthName4);
        public static string LengthName5() => nameof(LengthName5);
        public static string LengthName6() => nameof(LengthName6);
        public static string LengthName7() => nameof(LengthName7);
        public static string LightBlock() => nameof(LightBlock);
        public static string LocalBlockPrefix() => nameof(LocalBlockPrefix);
        /// <summary>
        /// SjKeys.KeySep returns this value, so map entry keys join a view key and a mark key with
        /// the text "MapKeySeparator".
        /// </summary>
        public static string MapKeySeparator() => nameof(MapKeySeparator);
        public static string MessageEnd() => nameof(MessageEnd);
        public static string MissingFilePrefix() => nameof(MissingFilePrefix);
        public static string NoDynamicBlock() => nameof(NoDynamicBlock);
        public static string NotDynamicPrefix() => nameof(NotDynamicPrefix);
        public static string NotDynamicSuffix() => nameof(NotDynamicSuffix);
        /// <summary>
        /// The returned text has no {0}, so string.Format with it returns the text unchanged and
        /// drops any arguments.
        /// </summary>
        public static string PlacementFormat() => nameof(PlacementFormat);
        public static string RodBlock() => nameof(RodBlock);
        public static string SectionKey() => nameof(SectionKey);
        public static string SectionKeyPrefix() => nameof(SectionKeyPrefix);
        /// <summary>
        /// SolidLayerName and ViewLayerName differ, so the two layer names never collide.
        /// </summary>
        public static string SolidLayerName() => nameof(SolidLayerName);
        public static string SolidMetaKey() => nameof(SolidMetaKey);
        public static string VersionFormat() => nameof(VersionFormat);
        public static string VersionKey() => nameof(VersionKey);
        public static string ViewLayerName() => nameof(ViewLayerName);
        public static string WidthChangeFailedText() => nameof(WidthChangeFailedText);
    }
}
