/*
 * Holds a table of text entries stored as one scrambled byte array and hands each one out by
 * number, turning its bytes back into a string only on first request. The static constructor
 * restores the whole array in place before any accessor can run, by XOR-ing each byte with its own
 * position and with 170. Each GetTextN accessor names a fixed slice of the restored array (start
 * offset and byte length). It returns the string cached for that slot, or calls Decode to turn the
 * slice into UTF-8 text, store it and return it. The cache array and the byte array are shared
 * static state that every accessor reads.
 */
namespace Text.Resources
{
    /// <summary>
    /// Static-only holder for the table; every member is static, and the static constructor fills
    /// both arrays before any other member is used.
    /// </summary>
    internal class TextResources
    {
        /// <summary>
        /// Starts out in its stored form and is restored in place once by the static constructor;
        /// after that, Decode reads slices from it and never changes it.
        /// </summary>
        internal static byte[] EncodedData;
        /// <summary>
        /// One slot per accessor, 113 in all (indexes 0 to 112); a slot stays null until its
        /// accessor is first called, then holds the decoded string for the rest of the process.
        /// </summary>
        internal static string[] CachedStrings;

        /// <summary>
        /// Turns one slice of the restored bytes into a string and writes it into the given cache
        /// slot, so later calls for that index skip decoding. The index, offset and length come
        /// from the calling accessor; Decode checks none of them.
        /// </summary>
        private static string Decode(int index, int offset, int length)
        {
            // Length counts bytes, not characters, so a slice holding multi-byte UTF-8 sequences
            // yields a string shorter than its length. If offset plus length runs past the array,
            // GetString throws before the cache is written, and the slot stays null.
            string text = System.Text.Encoding.UTF8.GetString(EncodedData, offset, length);
            // Caching happens here, not in the accessors; the ?? in each accessor only skips this
            // call once the slot is non-null.
            CachedStrings[index] = text;
            return text;
        }

        /// <summary>
        /// Pattern for every accessor: read the cached slot and decode only on a null. Offsets are
        /// back to back, each equal to the previous offset plus its length. This one covers bytes 0
        /// to 4.
        /// </summary>
        public static string GetText0() { return CachedStrings[0] ?? Decode(0, 0, 5); }
        /// <summary>
        /// Offset 5 follows straight on from GetText0 (0 + 5); this slice is bytes 5 to 10.
        /// </summary>
        public static string GetText1() { return CachedStrings[1] ?? Decode(1, 5, 6); }
        public static string GetText2() { return CachedStrings[2] ?? Decode(2, 11, 5); }
        public static string GetText3() { return CachedStrings[3] ?? Decode(3, 16, 1); }
        /// <summary>
        /// A zero-length slice yields a zero-length string. That string is non-null, so it is
        /// cached like any other, and Decode runs for this slot only once.
        /// </summary>
        public static string GetText4() { return CachedStrings[4] ?? Decode(4, 17, 0); }
        /// <summary>
        /// Starts at 17, the same offset as GetText4, because the slice before it took no bytes (17
        /// + 0).
        /// </summary>
        public static string GetText5() { return CachedStrings[5] ?? Decode(5, 17, 8); }
        public static string GetText6() { return CachedStrings[6] ?? Decode(6, 25, 3); }
        public static string GetText7() { return CachedStrings[7] ?? Decode(7, 28, 6); }
        public static string GetText8() { return CachedStrings[8] ?? Decode(8, 34, 13); }
        public static string GetText9() { return CachedStrings[9] ?? Decode(9, 47, 15); }
        public static string GetText10() { return CachedStrings[10] ?? Decode(10, 62, 9); }
        public static string GetText11() { return CachedStrings[11] ?? Decode(11, 71, 11); }
        public static string GetText12() { return CachedStrings[12] ?? Decode(12, 82, 12); }
        public static string GetText13() { return CachedStrings[13] ?? Decode(13, 94, 12); }
        public static string GetText14() { return CachedStrings[14] ?? Decode(14, 106, 10); }
        public static string GetText15() { return CachedStrings[15] ?? Decode(15, 116, 10); }
        public static string GetText16() { return CachedStrings[16] ?? Decode(16, 126, 15); }
        public static string GetText17() { return CachedStrings[17] ?? Decode(17, 141, 14); }
        /// <summary>
        /// Several entries, such as this one at byte 155, are a single byte long; if that byte is
        /// an ASCII character they decode to a one-character string.
        /// </summary>
        public static string GetText18() { return CachedStrings[18] ?? Decode(18, 155, 1); }
        public static string GetText19() { return CachedStrings[19] ?? Decode(19, 156, 1); }
        public static string GetText20() { return CachedStrings[20] ?? Decode(20, 157, 1); }
        /// <summary>
        /// Slice lengths vary widely, from 0 up to the 42 bytes here (557 to 598); nothing in the
        /// table marks where one entry ends, so the offset and length pairs are the only record of
        /// the boundaries.
        /// </summary>
        public static string GetText21() { return CachedStrings[21] ?? Decode(21, 158, 11); }
        public static string GetText22() { return CachedStrings[22] ?? Decode(22, 169, 1); }
        public static string GetText23() { return CachedStrings[23] ?? Decode(23, 170, 1); }
        public static string GetText24() { return CachedStrings[24] ?? Decode(24, 171, 11); }
        public static string GetText25() { return CachedStrings[25] ?? Decode(25, 182, 5); }
        public static string GetText26() { return CachedStrings[26] ?? Decode(26, 187, 7); }
        public static string GetText27() { return CachedStrings[27] ?? Decode(27, 194, 7); }
        public static string GetText28() { return CachedStrings[28] ?? Decode(28, 201, 7); }
        public static string GetText29() { return CachedStrings[29] ?? Decode(29, 208, 15); }
        public static string GetText30() { return CachedStrings[30] ?? Decode(30, 223, 20); }
        public static string GetText31() { return CachedStrings[31] ?? Decode(31, 243, 26); }
        public static string GetText32() { return CachedStrings[32] ?? Decode(32, 269, 23); }
        public static string GetText33() { return CachedStrings[33] ?? Decode(33, 292, 1); }
        public static string GetText34() { return CachedStrings[34] ?? Decode(34, 293, 1); }
        public static string GetText35() { return CachedStrings[35] ?? Decode(35, 294, 26); }
        public static string GetText36() { return CachedStrings[36] ?? Decode(36, 320, 25); }
        public static string GetText37() { return CachedStrings[37] ?? Decode(37, 345, 26); }
        public static string GetText38() { return CachedStrings[38] ?? Decode(38, 371, 1); }
        public static string GetText39() { return CachedStrings[39] ?? Decode(39, 372, 21); }
        public static string GetText40() { return CachedStrings[40] ?? Decode(40, 393, 18); }
        public static string GetText41() { return CachedStrings[41] ?? Decode(41, 411, 33); }
        public static string GetText42() { return CachedStrings[42] ?? Decode(42, 444, 4); }
        public static string GetText43() { return CachedStrings[43] ?? Decode(43, 448, 1); }
        public static string GetText44() { return CachedStrings[44] ?? Decode(44, 449, 7); }
        public static string GetText45() { return CachedStrings[45] ?? Decode(45, 456, 27); }
        public static string GetText46() { return CachedStrings[46] ?? Decode(46, 483, 1); }
        public static string GetText47() { return CachedStrings[47] ?? Decode(47, 484, 1); }
        public static string GetText48() { return CachedStrings[48] ?? Decode(48, 485, 9); }
        public static string GetText49() { return CachedStrings[49] ?? Decode(49, 494, 9); }
        public static string GetText50() { return CachedStrings[50] ?? Decode(50, 503, 9); }
        public static string GetText51() { return CachedStrings[51] ?? Decode(51, 512, 15); }
        public static string GetText52() { return CachedStrings[52] ?? Decode(52, 527, 15); }
        public static string GetText53() { return CachedStrings[53] ?? Decode(53, 542, 15); }
        /// <summary>
        /// Another 42-byte slice (599 to 640), starting exactly where GetText54 ends at 557 + 42.
        /// </summary>
        public static string GetText54() { return CachedStrings[54] ?? Decode(54, 557, 42); }
        public static string GetText55() { return CachedStrings[55] ?? Decode(55, 599, 42); }
        public static string GetText56() { return CachedStrings[56] ?? Decode(56, 641, 39); }
        public static string GetText57() { return CachedStrings[57] ?? Decode(57, 680, 9); }
        public static string GetText58() { return CachedStrings[58] ?? Decode(58, 689, 8); }
        public static string GetText59() { return CachedStrings[59] ?? Decode(59, 697, 12); }
        public static string GetText60() { return CachedStrings[60] ?? Decode(60, 709, 9); }
        public static string GetText61() { return CachedStrings[61] ?? Decode(61, 718, 11); }
        public static string GetText62() { return CachedStrings[62] ?? Decode(62, 729, 8); }
        public static string GetText63() { return CachedStrings[63] ?? Decode(63, 737, 12); }
        public static string GetText64() { return CachedStrings[64] ?? Decode(64, 749, 19); }
        public static string GetText65() { return CachedStrings[65] ?? Decode(65, 768, 8); }
        public static string GetText66() { return CachedStrings[66] ?? Decode(66, 776, 11); }
        public static string GetText67() { return CachedStrings[67] ?? Decode(67, 787, 11); }
        public static string GetText68() { return CachedStrings[68] ?? Decode(68, 798, 13); }
        public static string GetText69() { return CachedStrings[69] ?? Decode(69, 811, 8); }
        public static string GetText70() { return CachedStrings[70] ?? Decode(70, 819, 7); }
        public static string GetText71() { return CachedStrings[71] ?? Decode(71, 826, 8); }
        public static string GetText72() { return CachedStrings[72] ?? Decode(72, 834, 4); }
        public static string GetText73() { return CachedStrings[73] ?? Decode(73, 838, 8); }
        public static string GetText74() { return CachedStrings[74] ?? Decode(74, 846, 1); }
        public static string GetText75() { return CachedStrings[75] ?? Decode(75, 847, 1); }
        public static string GetText76() { return CachedStrings[76] ?? Decode(76, 848, 1); }
        public static string GetText77() { return CachedStrings[77] ?? Decode(77, 849, 4); }
        public static string GetText78() { return CachedStrings[78] ?? Decode(78, 853, 4); }
        public static string GetText79() { return CachedStrings[79] ?? Decode(79, 857, 5); }
        public static string GetText80() { return CachedStrings[80] ?? Decode(80, 862, 5); }
        public static string GetText81() { return CachedStrings[81] ?? Decode(81, 867, 7); }
        public static string GetText82() { return CachedStrings[82] ?? Decode(82, 874, 4); }
        public static string GetText83() { return CachedStrings[83] ?? Decode(83, 878, 5); }
        public static string GetText84() { return CachedStrings[84] ?? Decode(84, 883, 2); }
        public static string GetText85() { return CachedStrings[85] ?? Decode(85, 885, 4); }
        public static string GetText86() { return CachedStrings[86] ?? Decode(86, 889, 6); }
        public static string GetText87() { return CachedStrings[87] ?? Decode(87, 895, 7); }
        public static string GetText88() { return CachedStrings[88] ?? Decode(88, 902, 10); }
        public static string GetText89() { return CachedStrings[89] ?? Decode(89, 912, 9); }
        public static string GetText90() { return CachedStrings[90] ?? Decode(90, 921, 9); }
        public static string GetText91() { return CachedStrings[91] ?? Decode(91, 930, 6); }
        public static string GetText92() { return CachedStrings[92] ?? Decode(92, 936, 6); }
        public static string GetText93() { return CachedStrings[93] ?? Decode(93, 942, 8); }
        public static string GetText94() { return CachedStrings[94] ?? Decode(94, 950, 12); }
        public static string GetText95() { return CachedStrings[95] ?? Decode(95, 962, 3); }
        public static string GetText96() { return CachedStrings[96] ?? Decode(96, 965, 4); }
        public static string GetText97() { return CachedStrings[97] ?? Decode(97, 969, 10); }
        public static string GetText98() { return CachedStrings[98] ?? Decode(98, 979, 12); }
        public static string GetText99() { return CachedStrings[99] ?? Decode(99, 991, 8); }
        public static string GetText100() { return CachedStrings[100] ?? Decode(100, 999, 18); }
        public static string GetText101() { return CachedStrings[101] ?? Decode(101, 1017, 4); }
        public static string GetText102() { return CachedStrings[102] ?? Decode(102, 1021, 4); }
        public static string GetText103() { return CachedStrings[103] ?? Decode(103, 1025, 10); }
        public static string GetText104() { return CachedStrings[104] ?? Decode(104, 1035, 7); }
        public static string GetText105() { return CachedStrings[105] ?? Decode(105, 1042, 7); }
        public static string GetText106() { return CachedStrings[106] ?? Decode(106, 1049, 7); }
        public static string GetText107() { return CachedStrings[107] ?? Decode(107, 1056, 7); }
        public static string GetText108() { return CachedStrings[108] ?? Decode(108, 1063, 9); }
        public static string GetText109() { return CachedStrings[109] ?? Decode(109, 1072, 8); }
        public static string GetText110() { return CachedStrings[110] ?? Decode(110, 1080, 8); }
        public static string GetText111() { return CachedStrings[111] ?? Decode(111, 1088, 8); }
        /// <summary>
        /// Last slot, index 112, ends at byte 1096 + 8 = 1104. Index 112 is the highest that fits
        /// CachedStrings, which has 113 entries.
        /// </summary>
        public static string GetText112() { return CachedStrings[112] ?? Decode(112, 1096, 8); }

        /// <summary>
        /// Runs once, before the first access to any static member, so no accessor can reach Decode
        /// while EncodedData still holds its stored bytes.
        /// </summary>
        static TextResources()
        {
            // Sized to match the 113 accessors; adding an accessor with index 113 or higher needs
            // this size raised too, or its first call throws IndexOutOfRangeException.
            CachedStrings = new string[113];
            // Stored form of every entry, laid end to end in accessor order; the loop below turns
            // it into plain UTF-8 bytes in place.
            EncodedData = new byte[] { 220, 202, 196, 220, 203, 195, 201, 195, 197, 215, 200, 192, 212, 213, 197, 220, 151, 255, 209, 212, 253, 215, 221, 212, 220, 147, 203, 145, 253, 210, 205, 149, 183, 171, 164, 169, 205, 238, 248, 232, 229, 236, 242, 248, 166, 186, 164, 169, 186, 211, 247, 235, 247, 229, 243, 243, 230, 242, 252, 177, 171, 183, 184, 181, 185, 130, 140, 140, 206, 210, 204, 193, 194, 161, 146, 132, 135, 140, 151, 197, 199, 219, 212, 217, 187, 135, 136, 187, 128, 156, 157, 209, 203, 215, 216, 213, 134, 162, 166, 172, 158, 160, 191, 237, 255, 227, 236, 225, 149, 170, 165, 169, 182, 251, 229, 249, 242, 255, 144, 188, 171, 182, 162, 241, 235, 247, 248, 245, 126, 78, 80, 93, 97, 73, 74, 94, 71, 87, 0, 28, 6, 11, 4, 113, 95, 67, 76, 106, 86, 86, 90, 73, 18, 14, 16, 11, 26, 7, 79, 5, 119, 119, 115, 56, 115, 115, 119, 63, 127, 117, 104, 69, 111, 102, 99, 119, 123, 118, 84, 112, 112, 122, 68, 44, 50, 46, 48, 61, 54, 78, 37, 53, 87, 75, 68, 73, 54, 93, 76, 80, 66, 79, 64, 56, 84, 71, 89, 69, 86, 91, 59, 22, 18, 16, 14, 52, 28, 23, 21, 9, 86, 74, 84, 156, 210, 248, 160, 238, 220, 126, 163, 241, 216, 119, 117, 131, 246, 160, 223, 241, 188, 208, 228, 176, 198, 236, 180, 250, 192, 97, 191, 237, 204, 176, 207, 225, 76, 32, 20, 130, 72, 26, 27, 75, 1, 3, 69, 46, 5, 78, 60, 22, 82, 28, 42, 138, 81, 3, 38, 91, 61, 33, 86, 22, 11, 81, 1, 2, 108, 40, 40, 169, 223, 216, 105, 8, 15, 101, 11, 8, 96, 14, 15, 180, 117, 39, 2, 124, 17, 47, 117, 0, 48, 184, 116, 41, 29, 113, 2, 9, 15, 110, 101, 15, 101, 102, 10, 100, 105, 209, 15, 93, 124, 3, 92, 111, 30, 67, 115, 28, 113, 115, 26, 107, 110, 22, 117, 124, 16, 124, 125, 19, 67, 64, 251, 38, 114, 85, 40, 117, 72, 38, 121, 114, 237, 35, 124, 78, 60, 77, 68, 249, 56, 86, 98, 57, 106, 94, 53, 89, 102, 63, 107, 76, 206, 147, 130, 193, 137, 169, 201, 182, 156, 199, 154, 134, 195, 180, 165, 195, 136, 154, 222, 165, 183, 217, 161, 130, 214, 136, 134, 212, 191, 161, 209, 189, 141, 239, 181, 132, 233, 178, 162, 233, 186, 142, 229, 157, 174, 227, 190, 162, 255, 136, 153, 241, 146, 156, 249, 134, 166, 246, 150, 148, 101, 114, 119, 59, 36, 142, 225, 255, 135, 242, 206, 77, 135, 234, 246, 132, 238, 224, 141, 248, 216, 158, 232, 247, 151, 226, 222, 155, 192, 210, 150, 237, 255, 145, 233, 202, 174, 240, 254, 16, 22, 167, 251, 208, 167, 244, 230, 169, 248, 254, 172, 242, 199, 190, 209, 212, 182, 225, 229, 181, 229, 206, 181, 205, 230, 190, 201, 247, 78, 16, 38, 76, 39, 34, 73, 19, 34, 70, 48, 47, 65, 59, 47, 65, 1, 53, 93, 14, 24, 90, 2, 61, 87, 60, 3, 86, 42, 60, 80, 14, 4, 111, 48, 3, 107, 49, 12, 105, 58, 8, 103, 29, 13, 98, 51, 35, 127, 20, 43, 124, 12, 19, 123, 54, 25, 122, 13, 51, 115, 56, 45, 124, 87, 123, 7, 85, 98, 11, 84, 103, 6, 91, 107, 6, 65, 92, 1, 111, 82, 29, 105, 127, 24, 107, 66, 20, 89, 107, 21, 75, 80, 18, 102, 121, 45, 96, 67, 32, 83, 109, 41, 98, 123, 42, 125, 81, 41, 123, 72, 32, 109, 125, 61, 86, 109, 56, 123, 102, 55, 89, 120, 55, 71, 81, 50, 65, 148, 80, 24, 84, 193, 147, 182, 86, 19, 94, 0, 90, 20, 29, 20, 11, 25, 70, 24, 220, 154, 187, 217, 180, 164, 214, 184, 182, 217, 139, 184, 78, 57, 118, 231, 181, 149, 116, 56, 112, 231, 180, 178, 230, 146, 152, 226, 141, 138, 74, 109, 112, 125, 116, 93, 121, 118, 67, 98, 126, 114, 98, 119, 97, 35, 15, 72, 84, 78, 67, 76, 38, 11, 13, 4, 65, 91, 71, 72, 69, 57, 30, 22, 13, 27, 13, 92, 64, 82, 95, 80, 35, 19, 17, 84, 72, 106, 103, 104, 31, 39, 42, 59, 6, 39, 58, 96, 124, 102, 107, 100, 23, 63, 40, 44, 54, 44, 58, 30, 50, 51, 33, 52, 24, 50, 119, 105, 117, 252, 194, 205, 222, 227, 206, 222, 198, 142, 131, 240, 206, 207, 201, 208, 214, 154, 134, 152, 149, 158, 237, 221, 217, 219, 198, 195, 145, 139, 151, 152, 149, 194, 228, 228, 236, 197, 230, 226, 233, 162, 190, 160, 236, 237, 169, 235, 245, 255, 245, 182, 244, 245, 177, 255, 252, 228, 189, 253, 250, 184, 255, 251, 249, 143, 197, 159, 136, 130, 131, 129, 134, 204, 148, 129, 141, 138, 201, 145, 137, 136, 153, 153, 154, 149, 140, 149, 153, 151, 149, 156, 158, 153, 133, 146, 135, 165, 165, 188, 170, 171, 166, 160, 164, 172, 164, 172, 164, 160, 179, 182, 172, 189, 179, 172, 137, 236, 135, 252, 224, 242, 255, 240, 136, 246, 234, 244, 144, 78, 76, 77, 122, 75, 72, 110, 66, 67, 81, 68, 104, 66, 7, 25, 5, 22, 27, 126, 88, 93, 90, 28, 0, 18, 31, 16, 97, 87, 69, 64, 21, 55, 43, 36, 41, 79, 47, 49, 45, 46, 35, 66, 33, 59, 39, 40, 37, 89, 110, 108, 57, 35, 63, 48, 61, 84, 118, 113, 101, 99, 101, 113, 53, 87, 75, 88, 71, 77, 63, 13, 4, 16, 47, 15, 22, 3, 21, 45, 1, 90, 70, 88, 85, 94, 42, 12, 13, 23, 1, 57, 21, 86, 74, 84, 89, 106, 12, 41, 57, 110, 114, 108, 97, 98, 16, 35, 46, 52, 34, 0, 44, 41, 47, 57, 55, 61, 58, 124, 96, 114, 1, 53, 50, 34, 21, 116, 104, 138, 135, 136, 230, 220, 203, 201, 223, 130, 158, 128, 141, 134, 242, 148, 133, 135, 155, 148, 153, 235, 142, 156, 128, 146, 159, 144, 231, 134, 151, 137, 149, 166, 171, 222, 184, 174, 178, 172, 161, 162, 205, 229, 224, 244, 167, 185, 165, 182, 187, 222, 204, 174, 191, 161, 189, 190, 179, 214, 196, 167, 183, 169, 181, 198, 203, 174, 191, 222, 207, 209, 205, 206, 195, 166, 183, 215, 199, 217, 197 };
            // The loop walks the whole array once; running it a second time would XOR with the
            // same values again and bring back the stored bytes, so the restore must happen
            // exactly once.
            for (int position = 0; position < EncodedData.Length; position++)
            {
                // The mask changes with position: the byte at position 3 becomes stored ^ 3 ^ 170,
                // and the one at position 200 becomes stored ^ 200 ^ 170. Position is an int, and
                // the cast to byte keeps only its low 8 bits, so the mask repeats every 256 bytes.
                // Because XOR undoes itself, applying the same two values restores each byte
                // exactly.
                EncodedData[position] = (byte)(EncodedData[position] ^ position ^ 170);
            }
        }
    }
}
