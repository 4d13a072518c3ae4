/*
 * Serves 371 text constants that are stored together as one UTF-8 byte block and turned into
 * strings only when first requested. Each numbered accessor passes Decode its own slot index plus
 * a byte offset and a byte length. The entries sit end to end: each offset equals the previous
 * offset plus the previous length, running from byte 0 up to byte 5810. Decode writes its result
 * into the shared CachedStrings array, and the accessor's null-coalescing check returns that
 * cached instance on every later call. Both static arrays must be assigned before the first
 * accessor runs, with at least 5810 bytes and 371 slots.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace App.Strings
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class StringTable
    {

        /// <summary>
        /// Holds the UTF-8 bytes of all entries joined together, with no separators or length
        /// prefixes. The boundaries exist only as the offset/length pairs written into the
        /// accessors. The last entry ends at byte 5810, so the array needs at least that many
        /// bytes. If it is shorter, Encoding.GetString throws ArgumentOutOfRangeException for any
        /// entry whose range runs past the end. Replacing this array after some strings are decoded
        /// does not refresh them, because the accessors never clear cached slots.
        /// </summary>
        internal static byte[] EncodedBytes;
        /// <summary>
        /// Has one slot per accessor, indexed by the accessor's number, so it needs at least 371
        /// elements (indices 0 to 370). A null slot means the entry has not been decoded yet. Any
        /// non-null value, including an empty string, is returned as it is. If the array itself is
        /// null, the first accessor call throws NullReferenceException before any bytes are read.
        /// If it is too short, the call throws IndexOutOfRangeException.
        /// </summary>
        internal static string[] CachedStrings;
        /// <summary>
        /// Decodes length bytes starting at offset and stores the result in slot index before
        /// returning it, so the caller's null check finds it on the next call. The index is used
        /// only for the store; the byte range alone decides the text. Each accessor passes its own
        /// number as index, and that match is what makes caching work. Length counts bytes, not
        /// characters: a multi-byte UTF-8 sequence makes the string shorter than length, and a
        /// range that splits a sequence yields U+FFFD from Encoding.UTF8's replacement fallback.
        /// </summary>
        private static string Decode(int index, int offset, int length)
        {
            // The assignment expression yields the stored string, so the cached value and the
            // returned value are the same instance. Without the store, every call would allocate a
            // fresh string. If two threads first request the same entry at once, both may decode
            // it. Each gets an equal string, and the slot keeps whichever reference was written
            // last, since reference writes are atomic.
            var text = (CachedStrings[index] = Encoding.UTF8.GetString(EncodedBytes, offset, length));
            return text;
        }

        #region Constants

        public static string StringAt0()
        {
            // Starts the chain at offset 0 and takes 27 bytes, covering bytes 0 through 26, so the
            // next entry begins at 27. On the first call slot 0 is null and Decode fills it. Later
            // calls return the cached string without reading EncodedBytes again.
            return CachedStrings[0] ?? Decode(0, 0, 27);
        }

        public static string StringAt1()
        {
            // Offset 27 is 0 + 27, the end of entry 0. Its 5 bytes cover 27 to 31, so entry 2
            // starts at 32. The same rule, offset equals previous offset plus previous length,
            // holds for each accessor down to the last.
            return CachedStrings[1] ?? Decode(1, 27, 5);
        }

        public static string StringAt2()
        {
            // Offset 32 = 27 + 5; 6 bytes cover 32 to 37. Entry 3 at 38 with 5 bytes then ends at
            // 43.
            return CachedStrings[2] ?? Decode(2, 32, 6);
        }

        public static string StringAt3()
        {
            return CachedStrings[3] ?? Decode(3, 38, 5);
        }

        public static string StringAt4()
        {
            // A 1-byte range decodes to exactly one character. That is the ASCII character when
            // the byte is below 0x80, otherwise U+FFFD, because a lone lead or continuation byte
            // is not valid UTF-8. The entry spans only byte 43, so the next offset is 44.
            return CachedStrings[4] ?? Decode(4, 43, 1);
        }

        public static string StringAt5()
        {
            // Length 0 makes GetString return an empty string without reading any byte. The entry
            // therefore occupies no space, and entry 6 also starts at 44. The cached empty string
            // is non-null, so the ?? check still short-circuits on later calls instead of decoding
            // again.
            return CachedStrings[5] ?? Decode(5, 44, 0);
        }

        public static string StringAt6()
        {
            // Shares offset 44 with entry 5 because entry 5 is zero length. Its 9 bytes cover 44
            // to 52, so entry 7 begins at 53.
            return CachedStrings[6] ?? Decode(6, 44, 9);
        }

        public static string StringAt7()
        {
            // 30 bytes from 53 end at 82, and entry 8 starts at 83 = 53 + 30.
            return CachedStrings[7] ?? Decode(7, 53, 30);
        }

        public static string StringAt8()
        {
            return CachedStrings[8] ?? Decode(8, 83, 9);
        }

        public static string StringAt9()
        {
            return CachedStrings[9] ?? Decode(9, 92, 21);
        }

        public static string StringAt10()
        {
            // Entries 9 and 10 both take 21 bytes, at 92 to 112 and 113 to 133. Equal byte counts
            // say nothing about equal text; each range is decoded and cached separately.
            return CachedStrings[10] ?? Decode(10, 113, 21);
        }

        public static string StringAt11()
        {
            return CachedStrings[11] ?? Decode(11, 134, 15);
        }

        public static string StringAt12()
        {
            return CachedStrings[12] ?? Decode(12, 149, 30);
        }

        public static string StringAt13()
        {
            return CachedStrings[13] ?? Decode(13, 179, 3);
        }

        public static string StringAt14()
        {
            return CachedStrings[14] ?? Decode(14, 182, 7);
        }

        public static string StringAt15()
        {
            return CachedStrings[15] ?? Decode(15, 189, 15);
        }

        public static string StringAt16()
        {
            return CachedStrings[16] ?? Decode(16, 204, 18);
        }

        public static string StringAt17()
        {
            return CachedStrings[17] ?? Decode(17, 222, 12);
        }

        public static string StringAt18()
        {
            return CachedStrings[18] ?? Decode(18, 234, 15);
        }

        public static string StringAt19()
        {
            return CachedStrings[19] ?? Decode(19, 249, 13);
        }

        public static string StringAt20()
        {
            return CachedStrings[20] ?? Decode(20, 262, 15);
        }

        public static string StringAt21()
        {
            return CachedStrings[21] ?? Decode(21, 277, 1);
        }

        public static string StringAt22()
        {
            return CachedStrings[22] ?? Decode(22, 278, 14);
        }

        public static string StringAt23()
        {
            return CachedStrings[23] ?? Decode(23, 292, 10);
        }

        public static string StringAt24()
        {
            return CachedStrings[24] ?? Decode(24, 302, 12);
        }

        public static string StringAt25()
        {
            return CachedStrings[25] ?? Decode(25, 314, 13);
        }

        public static string StringAt26()
        {
            // 28 bytes from 327 reach 354, so entry 27 starts at 355.
            return CachedStrings[26] ?? Decode(26, 327, 28);
        }

        public static string StringAt27()
        {
            return CachedStrings[27] ?? Decode(27, 355, 12);
        }

        public static string StringAt28()
        {
            // A 3-byte range may decode to one to three characters, depending on how many UTF-8
            // sequences the bytes form. It spans 367 to 369, and entry 29 starts at 370.
            return CachedStrings[28] ?? Decode(28, 367, 3);
        }

        public static string StringAt29()
        {
            return CachedStrings[29] ?? Decode(29, 370, 13);
        }

        public static string StringAt30()
        {
            return CachedStrings[30] ?? Decode(30, 383, 3);
        }

        public static string StringAt31()
        {
            return CachedStrings[31] ?? Decode(31, 386, 3);
        }

        public static string StringAt32()
        {
            return CachedStrings[32] ?? Decode(32, 389, 6);
        }

        public static string StringAt33()
        {
            return CachedStrings[33] ?? Decode(33, 395, 6);
        }

        public static string StringAt34()
        {
            return CachedStrings[34] ?? Decode(34, 401, 8);
        }

        public static string StringAt35()
        {
            // Entries 35 to 38 are four consecutive 6-byte ranges at 409, 415, 421 and 427.
            // Together they end at 433, where entry 39 begins.
            return CachedStrings[35] ?? Decode(35, 409, 6);
        }

        public static string StringAt36()
        {
            return CachedStrings[36] ?? Decode(36, 415, 6);
        }

        public static string StringAt37()
        {
            return CachedStrings[37] ?? Decode(37, 421, 6);
        }

        public static string StringAt38()
        {
            return CachedStrings[38] ?? Decode(38, 427, 6);
        }

        public static string StringAt39()
        {
            return CachedStrings[39] ?? Decode(39, 433, 7);
        }

        public static string StringAt40()
        {
            return CachedStrings[40] ?? Decode(40, 440, 6);
        }

        public static string StringAt41()
        {
            return CachedStrings[41] ?? Decode(41, 446, 12);
        }

        public static string StringAt42()
        {
            return CachedStrings[42] ?? Decode(42, 458, 6);
        }

        public static string StringAt43()
        {
            return CachedStrings[43] ?? Decode(43, 464, 18);
        }

        public static string StringAt44()
        {
            return CachedStrings[44] ?? Decode(44, 482, 6);
        }

        public static string StringAt45()
        {
            return CachedStrings[45] ?? Decode(45, 488, 21);
        }

        public static string StringAt46()
        {
            return CachedStrings[46] ?? Decode(46, 509, 19);
        }

        public static string StringAt47()
        {
            return CachedStrings[47] ?? Decode(47, 528, 6);
        }

        public static string StringAt48()
        {
            return CachedStrings[48] ?? Decode(48, 534, 6);
        }

        public static string StringAt49()
        {
            // 36 bytes from 540 end at 575, and entry 50 follows at 576 = 540 + 36.
            return CachedStrings[49] ?? Decode(49, 540, 36);
        }

        public static string StringAt50()
        {
            return CachedStrings[50] ?? Decode(50, 576, 31);
        }

        public static string StringAt51()
        {
            return CachedStrings[51] ?? Decode(51, 607, 17);
        }

        public static string StringAt52()
        {
            return CachedStrings[52] ?? Decode(52, 624, 24);
        }

        public static string StringAt53()
        {
            return CachedStrings[53] ?? Decode(53, 648, 33);
        }

        public static string StringAt54()
        {
            return CachedStrings[54] ?? Decode(54, 681, 3);
        }

        public static string StringAt55()
        {
            // One of the longer entries: 76 bytes from 684, so entry 56 starts at 760 = 684 + 76.
            // Its character count equals 76 only if every byte is single-byte UTF-8.
            return CachedStrings[55] ?? Decode(55, 684, 76);
        }

        public static string StringAt56()
        {
            return CachedStrings[56] ?? Decode(56, 760, 27);
        }

        public static string StringAt57()
        {
            return CachedStrings[57] ?? Decode(57, 787, 33);
        }

        public static string StringAt58()
        {
            return CachedStrings[58] ?? Decode(58, 820, 30);
        }

        public static string StringAt59()
        {
            return CachedStrings[59] ?? Decode(59, 850, 6);
        }

        public static string StringAt60()
        {
            // Entries 59, 60 and 61 each take 6 bytes, at 850, 856 and 862. Entry 62 therefore
            // starts at 868 = 850 + 3 × 6.
            return CachedStrings[60] ?? Decode(60, 856, 6);
        }

        public static string StringAt61()
        {
            return CachedStrings[61] ?? Decode(61, 862, 6);
        }

        public static string StringAt62()
        {
            return CachedStrings[62] ?? Decode(62, 868, 15);
        }

        public static string StringAt63()
        {
            return CachedStrings[63] ?? Decode(63, 883, 6);
        }

        public static string StringAt64()
        {
            return CachedStrings[64] ?? Decode(64, 889, 12);
        }

        public static string StringAt65()
        {
            return CachedStrings[65] ?? Decode(65, 901, 9);
        }

        public static string StringAt66()
        {
            return CachedStrings[66] ?? Decode(66, 910, 18);
        }

        public static string StringAt67()
        {
            return CachedStrings[67] ?? Decode(67, 928, 30);
        }

        public static string StringAt68()
        {
            // 63 bytes from 958 end at 1020. Entry 69 starts at 1021 and takes 71 bytes, up to
            // 1091.
            return CachedStrings[68] ?? Decode(68, 958, 63);
        }

        public static string StringAt69()
        {
            return CachedStrings[69] ?? Decode(69, 1021, 71);
        }

        public static string StringAt70()
        {
            return CachedStrings[70] ?? Decode(70, 1092, 51);
        }

        public static string StringAt71()
        {
            return CachedStrings[71] ?? Decode(71, 1143, 29);
        }

        public static string StringAt72()
        {
            return CachedStrings[72] ?? Decode(72, 1172, 12);
        }

        public static string StringAt73()
        {
            return CachedStrings[73] ?? Decode(73, 1184, 4);
        }

        public static string StringAt74()
        {
            return CachedStrings[74] ?? Decode(74, 1188, 6);
        }

        public static string StringAt75()
        {
            return CachedStrings[75] ?? Decode(75, 1194, 21);
        }

        public static string StringAt76()
        {
            return CachedStrings[76] ?? Decode(76, 1215, 3);
        }

        public static string StringAt77()
        {
            return CachedStrings[77] ?? Decode(77, 1218, 6);
        }

        public static string StringAt78()
        {
            return CachedStrings[78] ?? Decode(78, 1224, 31);
        }

        public static string StringAt79()
        {
            return CachedStrings[79] ?? Decode(79, 1255, 12);
        }

        public static string StringAt80()
        {
            return CachedStrings[80] ?? Decode(80, 1267, 48);
        }

        public static string StringAt81()
        {
            return CachedStrings[81] ?? Decode(81, 1315, 18);
        }

        public static string StringAt82()
        {
            // 88 bytes from 1333 run to 1420, and entry 83 starts at 1421.
            return CachedStrings[82] ?? Decode(82, 1333, 88);
        }

        public static string StringAt83()
        {
            return CachedStrings[83] ?? Decode(83, 1421, 61);
        }

        public static string StringAt84()
        {
            return CachedStrings[84] ?? Decode(84, 1482, 60);
        }

        public static string StringAt85()
        {
            return CachedStrings[85] ?? Decode(85, 1542, 63);
        }

        public static string StringAt86()
        {
            return CachedStrings[86] ?? Decode(86, 1605, 16);
        }

        public static string StringAt87()
        {
            return CachedStrings[87] ?? Decode(87, 1621, 15);
        }

        public static string StringAt88()
        {
            return CachedStrings[88] ?? Decode(88, 1636, 3);
        }

        public static string StringAt89()
        {
            return CachedStrings[89] ?? Decode(89, 1639, 27);
        }

        public static string StringAt90()
        {
            return CachedStrings[90] ?? Decode(90, 1666, 21);
        }

        public static string StringAt91()
        {
            return CachedStrings[91] ?? Decode(91, 1687, 21);
        }

        public static string StringAt92()
        {
            return CachedStrings[92] ?? Decode(92, 1708, 19);
        }

        public static string StringAt93()
        {
            return CachedStrings[93] ?? Decode(93, 1727, 18);
        }

        public static string StringAt94()
        {
            // A single byte at 1745, so entry 95 starts right after it at 1746.
            return CachedStrings[94] ?? Decode(94, 1745, 1);
        }

        public static string StringAt95()
        {
            return CachedStrings[95] ?? Decode(95, 1746, 3);
        }

        public static string StringAt96()
        {
            return CachedStrings[96] ?? Decode(96, 1749, 15);
        }

        public static string StringAt97()
        {
            return CachedStrings[97] ?? Decode(97, 1764, 77);
        }

        public static string StringAt98()
        {
            return CachedStrings[98] ?? Decode(98, 1841, 37);
        }

        public static string StringAt99()
        {
            return CachedStrings[99] ?? Decode(99, 1878, 27);
        }

        public static string StringAt100()
        {
            return CachedStrings[100] ?? Decode(100, 1905, 18);
        }

        public static string StringAt101()
        {
            return CachedStrings[101] ?? Decode(101, 1923, 27);
        }

        public static string StringAt102()
        {
            return CachedStrings[102] ?? Decode(102, 1950, 24);
        }

        public static string StringAt103()
        {
            return CachedStrings[103] ?? Decode(103, 1974, 43);
        }

        public static string StringAt104()
        {
            return CachedStrings[104] ?? Decode(104, 2017, 54);
        }

        public static string StringAt105()
        {
            // 86 bytes from 2071 end at 2156, so entry 106 begins at 2157.
            return CachedStrings[105] ?? Decode(105, 2071, 86);
        }

        public static string StringAt106()
        {
            return CachedStrings[106] ?? Decode(106, 2157, 62);
        }

        public static string StringAt107()
        {
            return CachedStrings[107] ?? Decode(107, 2219, 40);
        }

        public static string StringAt108()
        {
            return CachedStrings[108] ?? Decode(108, 2259, 24);
        }

        public static string StringAt109()
        {
            return CachedStrings[109] ?? Decode(109, 2283, 27);
        }

        public static string StringAt110()
        {
            return CachedStrings[110] ?? Decode(110, 2310, 43);
        }

        public static string StringAt111()
        {
            return CachedStrings[111] ?? Decode(111, 2353, 15);
        }

        public static string StringAt112()
        {
            return CachedStrings[112] ?? Decode(112, 2368, 27);
        }

        public static string StringAt113()
        {
            return CachedStrings[113] ?? Decode(113, 2395, 21);
        }

        public static string StringAt114()
        {
            return CachedStrings[114] ?? Decode(114, 2416, 24);
        }

        public static string StringAt115()
        {
            return CachedStrings[115] ?? Decode(115, 2440, 9);
        }

        public static string StringAt116()
        {
            return CachedStrings[116] ?? Decode(116, 2449, 6);
        }

        public static string StringAt117()
        {
            return CachedStrings[117] ?? Decode(117, 2455, 9);
        }

        public static string StringAt118()
        {
            return CachedStrings[118] ?? Decode(118, 2464, 10);
        }

        public static string StringAt119()
        {
            return CachedStrings[119] ?? Decode(119, 2474, 40);
        }

        public static string StringAt120()
        {
            return CachedStrings[120] ?? Decode(120, 2514, 42);
        }

        public static string StringAt121()
        {
            return CachedStrings[121] ?? Decode(121, 2556, 27);
        }

        public static string StringAt122()
        {
            return CachedStrings[122] ?? Decode(122, 2583, 24);
        }

        public static string StringAt123()
        {
            return CachedStrings[123] ?? Decode(123, 2607, 81);
        }

        public static string StringAt124()
        {
            return CachedStrings[124] ?? Decode(124, 2688, 38);
        }

        public static string StringAt125()
        {
            return CachedStrings[125] ?? Decode(125, 2726, 11);
        }

        public static string StringAt126()
        {
            // The second-longest entry: 131 bytes from 2737 to 2867. Nothing limits length beyond
            // the array bounds, because GetString reads exactly the given count.
            return CachedStrings[126] ?? Decode(126, 2737, 131);
        }

        public static string StringAt127()
        {
            // The longest entry at 133 bytes. Starting at 2868 = 2737 + 131, it ends at 3000, and
            // entry 128 starts at 3001.
            return CachedStrings[127] ?? Decode(127, 2868, 133);
        }

        public static string StringAt128()
        {
            return CachedStrings[128] ?? Decode(128, 3001, 26);
        }

        public static string StringAt129()
        {
            return CachedStrings[129] ?? Decode(129, 3027, 3);
        }

        public static string StringAt130()
        {
            return CachedStrings[130] ?? Decode(130, 3030, 6);
        }

        public static string StringAt131()
        {
            return CachedStrings[131] ?? Decode(131, 3036, 11);
        }

        public static string StringAt132()
        {
            return CachedStrings[132] ?? Decode(132, 3047, 3);
        }

        public static string StringAt133()
        {
            return CachedStrings[133] ?? Decode(133, 3050, 5);
        }

        public static string StringAt134()
        {
            // Entries 134, 135 and 136 are three adjacent single bytes at 3055, 3056 and 3057.
            // Each is decoded and cached on its own slot. The next multi-byte entry starts at
            // 3058.
            return CachedStrings[134] ?? Decode(134, 3055, 1);
        }

        public static string StringAt135()
        {
            return CachedStrings[135] ?? Decode(135, 3056, 1);
        }

        public static string StringAt136()
        {
            return CachedStrings[136] ?? Decode(136, 3057, 1);
        }

        public static string StringAt137()
        {
            return CachedStrings[137] ?? Decode(137, 3058, 4);
        }

        public static string StringAt138()
        {
            return CachedStrings[138] ?? Decode(138, 3062, 15);
        }

        public static string StringAt139()
        {
            return CachedStrings[139] ?? Decode(139, 3077, 6);
        }

        public static string StringAt140()
        {
            // Two bytes at 3083 and 3084 decode to two characters if both are ASCII, or to one
            // character if they form a 2-byte UTF-8 sequence. Entry 141 starts at 3085.
            return CachedStrings[140] ?? Decode(140, 3083, 2);
        }

        public static string StringAt141()
        {
            return CachedStrings[141] ?? Decode(141, 3085, 6);
        }

        public static string StringAt142()
        {
            return CachedStrings[142] ?? Decode(142, 3091, 30);
        }

        public static string StringAt143()
        {
            return CachedStrings[143] ?? Decode(143, 3121, 6);
        }

        public static string StringAt144()
        {
            return CachedStrings[144] ?? Decode(144, 3127, 7);
        }

        public static string StringAt145()
        {
            return CachedStrings[145] ?? Decode(145, 3134, 9);
        }

        public static string StringAt146()
        {
            return CachedStrings[146] ?? Decode(146, 3143, 24);
        }

        public static string StringAt147()
        {
            return CachedStrings[147] ?? Decode(147, 3167, 10);
        }

        public static string StringAt148()
        {
            return CachedStrings[148] ?? Decode(148, 3177, 12);
        }

        public static string StringAt149()
        {
            return CachedStrings[149] ?? Decode(149, 3189, 5);
        }

        public static string StringAt150()
        {
            return CachedStrings[150] ?? Decode(150, 3194, 3);
        }

        public static string StringAt151()
        {
            return CachedStrings[151] ?? Decode(151, 3197, 9);
        }

        public static string StringAt152()
        {
            return CachedStrings[152] ?? Decode(152, 3206, 18);
        }

        public static string StringAt153()
        {
            return CachedStrings[153] ?? Decode(153, 3224, 18);
        }

        public static string StringAt154()
        {
            return CachedStrings[154] ?? Decode(154, 3242, 12);
        }

        public static string StringAt155()
        {
            return CachedStrings[155] ?? Decode(155, 3254, 10);
        }

        public static string StringAt156()
        {
            return CachedStrings[156] ?? Decode(156, 3264, 9);
        }

        public static string StringAt157()
        {
            return CachedStrings[157] ?? Decode(157, 3273, 5);
        }

        public static string StringAt158()
        {
            return CachedStrings[158] ?? Decode(158, 3278, 3);
        }

        public static string StringAt159()
        {
            return CachedStrings[159] ?? Decode(159, 3281, 9);
        }

        public static string StringAt160()
        {
            // Entries 160 to 164 form a run of five 6-byte ranges starting at 3290. The run ends
            // at 3290 + 5 × 6 = 3320, where entry 165 begins.
            return CachedStrings[160] ?? Decode(160, 3290, 6);
        }

        public static string StringAt161()
        {
            return CachedStrings[161] ?? Decode(161, 3296, 6);
        }

        public static string StringAt162()
        {
            return CachedStrings[162] ?? Decode(162, 3302, 6);
        }

        public static string StringAt163()
        {
            return CachedStrings[163] ?? Decode(163, 3308, 6);
        }

        public static string StringAt164()
        {
            return CachedStrings[164] ?? Decode(164, 3314, 6);
        }

        public static string StringAt165()
        {
            return CachedStrings[165] ?? Decode(165, 3320, 4);
        }

        public static string StringAt166()
        {
            return CachedStrings[166] ?? Decode(166, 3324, 33);
        }

        public static string StringAt167()
        {
            return CachedStrings[167] ?? Decode(167, 3357, 9);
        }

        public static string StringAt168()
        {
            return CachedStrings[168] ?? Decode(168, 3366, 48);
        }

        public static string StringAt169()
        {
            // A single byte at 3414, between a 48-byte entry ending at 3413 and a 15-byte entry
            // starting at 3415.
            return CachedStrings[169] ?? Decode(169, 3414, 1);
        }

        public static string StringAt170()
        {
            return CachedStrings[170] ?? Decode(170, 3415, 15);
        }

        public static string StringAt171()
        {
            return CachedStrings[171] ?? Decode(171, 3430, 6);
        }

        public static string StringAt172()
        {
            return CachedStrings[172] ?? Decode(172, 3436, 15);
        }

        public static string StringAt173()
        {
            return CachedStrings[173] ?? Decode(173, 3451, 6);
        }

        public static string StringAt174()
        {
            return CachedStrings[174] ?? Decode(174, 3457, 15);
        }

        public static string StringAt175()
        {
            return CachedStrings[175] ?? Decode(175, 3472, 4);
        }

        public static string StringAt176()
        {
            return CachedStrings[176] ?? Decode(176, 3476, 8);
        }

        public static string StringAt177()
        {
            return CachedStrings[177] ?? Decode(177, 3484, 12);
        }

        public static string StringAt178()
        {
            return CachedStrings[178] ?? Decode(178, 3496, 8);
        }

        public static string StringAt179()
        {
            return CachedStrings[179] ?? Decode(179, 3504, 12);
        }

        public static string StringAt180()
        {
            return CachedStrings[180] ?? Decode(180, 3516, 5);
        }

        public static string StringAt181()
        {
            return CachedStrings[181] ?? Decode(181, 3521, 9);
        }

        public static string StringAt182()
        {
            return CachedStrings[182] ?? Decode(182, 3530, 8);
        }

        public static string StringAt183()
        {
            return CachedStrings[183] ?? Decode(183, 3538, 9);
        }

        public static string StringAt184()
        {
            // Entries 184 to 187 each take 9 bytes, at 3547, 3556, 3565 and 3574. Entry 188
            // therefore starts at 3583.
            return CachedStrings[184] ?? Decode(184, 3547, 9);
        }

        public static string StringAt185()
        {
            return CachedStrings[185] ?? Decode(185, 3556, 9);
        }

        public static string StringAt186()
        {
            return CachedStrings[186] ?? Decode(186, 3565, 9);
        }

        public static string StringAt187()
        {
            return CachedStrings[187] ?? Decode(187, 3574, 9);
        }

        public static string StringAt188()
        {
            return CachedStrings[188] ?? Decode(188, 3583, 6);
        }

        public static string StringAt189()
        {
            return CachedStrings[189] ?? Decode(189, 3589, 9);
        }

        public static string StringAt190()
        {
            return CachedStrings[190] ?? Decode(190, 3598, 6);
        }

        public static string StringAt191()
        {
            return CachedStrings[191] ?? Decode(191, 3604, 12);
        }

        public static string StringAt192()
        {
            return CachedStrings[192] ?? Decode(192, 3616, 9);
        }

        public static string StringAt193()
        {
            return CachedStrings[193] ?? Decode(193, 3625, 12);
        }

        public static string StringAt194()
        {
            return CachedStrings[194] ?? Decode(194, 3637, 14);
        }

        public static string StringAt195()
        {
            return CachedStrings[195] ?? Decode(195, 3651, 9);
        }

        public static string StringAt196()
        {
            return CachedStrings[196] ?? Decode(196, 3660, 3);
        }

        public static string StringAt197()
        {
            return CachedStrings[197] ?? Decode(197, 3663, 17);
        }

        public static string StringAt198()
        {
            return CachedStrings[198] ?? Decode(198, 3680, 9);
        }

        public static string StringAt199()
        {
            return CachedStrings[199] ?? Decode(199, 3689, 6);
        }

        public static string StringAt200()
        {
            return CachedStrings[200] ?? Decode(200, 3695, 9);
        }

        public static string StringAt201()
        {
            return CachedStrings[201] ?? Decode(201, 3704, 9);
        }

        public static string StringAt202()
        {
            return CachedStrings[202] ?? Decode(202, 3713, 12);
        }

        public static string StringAt203()
        {
            return CachedStrings[203] ?? Decode(203, 3725, 10);
        }

        public static string StringAt204()
        {
            return CachedStrings[204] ?? Decode(204, 3735, 12);
        }

        public static string StringAt205()
        {
            return CachedStrings[205] ?? Decode(205, 3747, 8);
        }

        public static string StringAt206()
        {
            return CachedStrings[206] ?? Decode(206, 3755, 15);
        }

        public static string StringAt207()
        {
            // A single byte at 3770; entry 208 starts at 3771.
            return CachedStrings[207] ?? Decode(207, 3770, 1);
        }

        public static string StringAt208()
        {
            return CachedStrings[208] ?? Decode(208, 3771, 9);
        }

        public static string StringAt209()
        {
            return CachedStrings[209] ?? Decode(209, 3780, 11);
        }

        public static string StringAt210()
        {
            return CachedStrings[210] ?? Decode(210, 3791, 12);
        }

        public static string StringAt211()
        {
            return CachedStrings[211] ?? Decode(211, 3803, 8);
        }

        public static string StringAt212()
        {
            return CachedStrings[212] ?? Decode(212, 3811, 9);
        }

        public static string StringAt213()
        {
            return CachedStrings[213] ?? Decode(213, 3820, 13);
        }

        public static string StringAt214()
        {
            return CachedStrings[214] ?? Decode(214, 3833, 15);
        }

        public static string StringAt215()
        {
            return CachedStrings[215] ?? Decode(215, 3848, 14);
        }

        public static string StringAt216()
        {
            return CachedStrings[216] ?? Decode(216, 3862, 12);
        }

        public static string StringAt217()
        {
            return CachedStrings[217] ?? Decode(217, 3874, 20);
        }

        public static string StringAt218()
        {
            return CachedStrings[218] ?? Decode(218, 3894, 12);
        }

        public static string StringAt219()
        {
            return CachedStrings[219] ?? Decode(219, 3906, 16);
        }

        public static string StringAt220()
        {
            return CachedStrings[220] ?? Decode(220, 3922, 7);
        }

        public static string StringAt221()
        {
            return CachedStrings[221] ?? Decode(221, 3929, 9);
        }

        public static string StringAt222()
        {
            return CachedStrings[222] ?? Decode(222, 3938, 7);
        }

        public static string StringAt223()
        {
            return CachedStrings[223] ?? Decode(223, 3945, 6);
        }

        public static string StringAt224()
        {
            return CachedStrings[224] ?? Decode(224, 3951, 11);
        }

        public static string StringAt225()
        {
            return CachedStrings[225] ?? Decode(225, 3962, 12);
        }

        public static string StringAt226()
        {
            return CachedStrings[226] ?? Decode(226, 3974, 11);
        }

        public static string StringAt227()
        {
            return CachedStrings[227] ?? Decode(227, 3985, 12);
        }

        public static string StringAt228()
        {
            return CachedStrings[228] ?? Decode(228, 3997, 6);
        }

        public static string StringAt229()
        {
            return CachedStrings[229] ?? Decode(229, 4003, 6);
        }

        public static string StringAt230()
        {
            return CachedStrings[230] ?? Decode(230, 4009, 8);
        }

        public static string StringAt231()
        {
            return CachedStrings[231] ?? Decode(231, 4017, 12);
        }

        public static string StringAt232()
        {
            return CachedStrings[232] ?? Decode(232, 4029, 7);
        }

        public static string StringAt233()
        {
            return CachedStrings[233] ?? Decode(233, 4036, 15);
        }

        public static string StringAt234()
        {
            // 75 bytes from 4051 end at 4125, so entry 235 starts at 4126.
            return CachedStrings[234] ?? Decode(234, 4051, 75);
        }

        public static string StringAt235()
        {
            return CachedStrings[235] ?? Decode(235, 4126, 12);
        }

        public static string StringAt236()
        {
            return CachedStrings[236] ?? Decode(236, 4138, 12);
        }

        public static string StringAt237()
        {
            return CachedStrings[237] ?? Decode(237, 4150, 12);
        }

        public static string StringAt238()
        {
            return CachedStrings[238] ?? Decode(238, 4162, 19);
        }

        public static string StringAt239()
        {
            // Entries 239 and 240 take 46 bytes each, at 4181 and 4227. Together they end at 4272,
            // and entry 241 starts at 4273.
            return CachedStrings[239] ?? Decode(239, 4181, 46);
        }

        public static string StringAt240()
        {
            return CachedStrings[240] ?? Decode(240, 4227, 46);
        }

        public static string StringAt241()
        {
            // Single-byte entries at 4273, 4280 and 4293 (entries 241, 243 and 246) are
            // interleaved with 6-byte entries. Each offset still follows from the one before: 4273
            // + 1 = 4274 for entry 242.
            return CachedStrings[241] ?? Decode(241, 4273, 1);
        }

        public static string StringAt242()
        {
            return CachedStrings[242] ?? Decode(242, 4274, 6);
        }

        public static string StringAt243()
        {
            return CachedStrings[243] ?? Decode(243, 4280, 1);
        }

        public static string StringAt244()
        {
            return CachedStrings[244] ?? Decode(244, 4281, 6);
        }

        public static string StringAt245()
        {
            return CachedStrings[245] ?? Decode(245, 4287, 6);
        }

        public static string StringAt246()
        {
            return CachedStrings[246] ?? Decode(246, 4293, 1);
        }

        public static string StringAt247()
        {
            return CachedStrings[247] ?? Decode(247, 4294, 6);
        }

        public static string StringAt248()
        {
            return CachedStrings[248] ?? Decode(248, 4300, 6);
        }

        public static string StringAt249()
        {
            return CachedStrings[249] ?? Decode(249, 4306, 10);
        }

        public static string StringAt250()
        {
            return CachedStrings[250] ?? Decode(250, 4316, 9);
        }

        public static string StringAt251()
        {
            return CachedStrings[251] ?? Decode(251, 4325, 11);
        }

        public static string StringAt252()
        {
            return CachedStrings[252] ?? Decode(252, 4336, 9);
        }

        public static string StringAt253()
        {
            return CachedStrings[253] ?? Decode(253, 4345, 7);
        }

        public static string StringAt254()
        {
            return CachedStrings[254] ?? Decode(254, 4352, 12);
        }

        public static string StringAt255()
        {
            return CachedStrings[255] ?? Decode(255, 4364, 6);
        }

        public static string StringAt256()
        {
            // Entries 256 to 267 are twelve consecutive 9-byte ranges from 4370. The run ends at
            // 4370 + 12 × 9 = 4478, where entry 268 begins.
            return CachedStrings[256] ?? Decode(256, 4370, 9);
        }

        public static string StringAt257()
        {
            return CachedStrings[257] ?? Decode(257, 4379, 9);
        }

        public static string StringAt258()
        {
            return CachedStrings[258] ?? Decode(258, 4388, 9);
        }

        public static string StringAt259()
        {
            return CachedStrings[259] ?? Decode(259, 4397, 9);
        }

        public static string StringAt260()
        {
            return CachedStrings[260] ?? Decode(260, 4406, 9);
        }

        public static string StringAt261()
        {
            return CachedStrings[261] ?? Decode(261, 4415, 9);
        }

        public static string StringAt262()
        {
            // Inside the 9-byte run, entry 262 sits at 4370 + 6 × 9 = 4424. Each entry in the run
            // is cached in its own slot even if two ranges hold identical bytes.
            return CachedStrings[262] ?? Decode(262, 4424, 9);
        }

        public static string StringAt263()
        {
            return CachedStrings[263] ?? Decode(263, 4433, 9);
        }

        public static string StringAt264()
        {
            return CachedStrings[264] ?? Decode(264, 4442, 9);
        }

        public static string StringAt265()
        {
            return CachedStrings[265] ?? Decode(265, 4451, 9);
        }

        public static string StringAt266()
        {
            return CachedStrings[266] ?? Decode(266, 4460, 9);
        }

        public static string StringAt267()
        {
            return CachedStrings[267] ?? Decode(267, 4469, 9);
        }

        public static string StringAt268()
        {
            // 21 bytes from 4478 end at 4498. The alternating 3- and 6-byte entries that follow
            // begin at 4499.
            return CachedStrings[268] ?? Decode(268, 4478, 21);
        }

        public static string StringAt269()
        {
            // Entries 269 to 273 alternate 3 and 6 bytes: 4499, 4502, 4508, 4511, 4517. Entry 274
            // starts at 4520.
            return CachedStrings[269] ?? Decode(269, 4499, 3);
        }

        public static string StringAt270()
        {
            return CachedStrings[270] ?? Decode(270, 4502, 6);
        }

        public static string StringAt271()
        {
            return CachedStrings[271] ?? Decode(271, 4508, 3);
        }

        public static string StringAt272()
        {
            return CachedStrings[272] ?? Decode(272, 4511, 6);
        }

        public static string StringAt273()
        {
            return CachedStrings[273] ?? Decode(273, 4517, 3);
        }

        public static string StringAt274()
        {
            return CachedStrings[274] ?? Decode(274, 4520, 9);
        }

        public static string StringAt275()
        {
            return CachedStrings[275] ?? Decode(275, 4529, 3);
        }

        public static string StringAt276()
        {
            return CachedStrings[276] ?? Decode(276, 4532, 9);
        }

        public static string StringAt277()
        {
            return CachedStrings[277] ?? Decode(277, 4541, 9);
        }

        public static string StringAt278()
        {
            return CachedStrings[278] ?? Decode(278, 4550, 15);
        }

        public static string StringAt279()
        {
            return CachedStrings[279] ?? Decode(279, 4565, 5);
        }

        public static string StringAt280()
        {
            return CachedStrings[280] ?? Decode(280, 4570, 45);
        }

        public static string StringAt281()
        {
            return CachedStrings[281] ?? Decode(281, 4615, 8);
        }

        public static string StringAt282()
        {
            return CachedStrings[282] ?? Decode(282, 4623, 12);
        }

        public static string StringAt283()
        {
            return CachedStrings[283] ?? Decode(283, 4635, 11);
        }

        public static string StringAt284()
        {
            return CachedStrings[284] ?? Decode(284, 4646, 9);
        }

        public static string StringAt285()
        {
            return CachedStrings[285] ?? Decode(285, 4655, 21);
        }

        public static string StringAt286()
        {
            return CachedStrings[286] ?? Decode(286, 4676, 14);
        }

        public static string StringAt287()
        {
            return CachedStrings[287] ?? Decode(287, 4690, 12);
        }

        public static string StringAt288()
        {
            return CachedStrings[288] ?? Decode(288, 4702, 33);
        }

        public static string StringAt289()
        {
            return CachedStrings[289] ?? Decode(289, 4735, 5);
        }

        public static string StringAt290()
        {
            return CachedStrings[290] ?? Decode(290, 4740, 39);
        }

        public static string StringAt291()
        {
            return CachedStrings[291] ?? Decode(291, 4779, 8);
        }

        public static string StringAt292()
        {
            return CachedStrings[292] ?? Decode(292, 4787, 18);
        }

        public static string StringAt293()
        {
            return CachedStrings[293] ?? Decode(293, 4805, 11);
        }

        public static string StringAt294()
        {
            return CachedStrings[294] ?? Decode(294, 4816, 21);
        }

        public static string StringAt295()
        {
            return CachedStrings[295] ?? Decode(295, 4837, 9);
        }

        public static string StringAt296()
        {
            return CachedStrings[296] ?? Decode(296, 4846, 13);
        }

        public static string StringAt297()
        {
            // Entries 297 to 300 are four 2-byte ranges at 4859, 4861, 4863 and 4865, followed by
            // entry 301 at 4867.
            return CachedStrings[297] ?? Decode(297, 4859, 2);
        }

        public static string StringAt298()
        {
            return CachedStrings[298] ?? Decode(298, 4861, 2);
        }

        public static string StringAt299()
        {
            return CachedStrings[299] ?? Decode(299, 4863, 2);
        }

        public static string StringAt300()
        {
            return CachedStrings[300] ?? Decode(300, 4865, 2);
        }

        public static string StringAt301()
        {
            // Entries 301 to 305 alternate 8 and 2 bytes: 4867, 4875, 4877, 4885, 4887. The run
            // ends at 4895.
            return CachedStrings[301] ?? Decode(301, 4867, 8);
        }

        public static string StringAt302()
        {
            return CachedStrings[302] ?? Decode(302, 4875, 2);
        }

        public static string StringAt303()
        {
            return CachedStrings[303] ?? Decode(303, 4877, 8);
        }

        public static string StringAt304()
        {
            return CachedStrings[304] ?? Decode(304, 4885, 2);
        }

        public static string StringAt305()
        {
            return CachedStrings[305] ?? Decode(305, 4887, 8);
        }

        public static string StringAt306()
        {
            return CachedStrings[306] ?? Decode(306, 4895, 16);
        }

        public static string StringAt307()
        {
            return CachedStrings[307] ?? Decode(307, 4911, 4);
        }

        public static string StringAt308()
        {
            return CachedStrings[308] ?? Decode(308, 4915, 12);
        }

        public static string StringAt309()
        {
            return CachedStrings[309] ?? Decode(309, 4927, 12);
        }

        public static string StringAt310()
        {
            return CachedStrings[310] ?? Decode(310, 4939, 6);
        }

        public static string StringAt311()
        {
            return CachedStrings[311] ?? Decode(311, 4945, 11);
        }

        public static string StringAt312()
        {
            return CachedStrings[312] ?? Decode(312, 4956, 15);
        }

        public static string StringAt313()
        {
            // 84 bytes from 4971 end at 5054, so entry 314 starts at 5055.
            return CachedStrings[313] ?? Decode(313, 4971, 84);
        }

        public static string StringAt314()
        {
            return CachedStrings[314] ?? Decode(314, 5055, 7);
        }

        public static string StringAt315()
        {
            return CachedStrings[315] ?? Decode(315, 5062, 16);
        }

        public static string StringAt316()
        {
            return CachedStrings[316] ?? Decode(316, 5078, 16);
        }

        public static string StringAt317()
        {
            return CachedStrings[317] ?? Decode(317, 5094, 17);
        }

        public static string StringAt318()
        {
            return CachedStrings[318] ?? Decode(318, 5111, 23);
        }

        public static string StringAt319()
        {
            return CachedStrings[319] ?? Decode(319, 5134, 13);
        }

        public static string StringAt320()
        {
            return CachedStrings[320] ?? Decode(320, 5147, 8);
        }

        public static string StringAt321()
        {
            return CachedStrings[321] ?? Decode(321, 5155, 11);
        }

        public static string StringAt322()
        {
            return CachedStrings[322] ?? Decode(322, 5166, 5);
        }

        public static string StringAt323()
        {
            return CachedStrings[323] ?? Decode(323, 5171, 8);
        }

        public static string StringAt324()
        {
            // From entry 324 the lengths run 4, 5, 8, 4, 8, 4, 8, 4, starting at 5179. The last of
            // these, entry 331, ends at 5223, and entry 332 starts at 5224.
            return CachedStrings[324] ?? Decode(324, 5179, 4);
        }

        public static string StringAt325()
        {
            return CachedStrings[325] ?? Decode(325, 5183, 5);
        }

        public static string StringAt326()
        {
            return CachedStrings[326] ?? Decode(326, 5188, 8);
        }

        public static string StringAt327()
        {
            return CachedStrings[327] ?? Decode(327, 5196, 4);
        }

        public static string StringAt328()
        {
            return CachedStrings[328] ?? Decode(328, 5200, 8);
        }

        public static string StringAt329()
        {
            return CachedStrings[329] ?? Decode(329, 5208, 4);
        }

        public static string StringAt330()
        {
            return CachedStrings[330] ?? Decode(330, 5212, 8);
        }

        public static string StringAt331()
        {
            return CachedStrings[331] ?? Decode(331, 5220, 4);
        }

        public static string StringAt332()
        {
            // 35 bytes from 5224 end at 5258, so entry 333 starts at 5259.
            return CachedStrings[332] ?? Decode(332, 5224, 35);
        }

        public static string StringAt333()
        {
            return CachedStrings[333] ?? Decode(333, 5259, 12);
        }

        public static string StringAt334()
        {
            return CachedStrings[334] ?? Decode(334, 5271, 11);
        }

        public static string StringAt335()
        {
            return CachedStrings[335] ?? Decode(335, 5282, 9);
        }

        public static string StringAt336()
        {
            return CachedStrings[336] ?? Decode(336, 5291, 12);
        }

        public static string StringAt337()
        {
            return CachedStrings[337] ?? Decode(337, 5303, 9);
        }

        public static string StringAt338()
        {
            return CachedStrings[338] ?? Decode(338, 5312, 23);
        }

        public static string StringAt339()
        {
            return CachedStrings[339] ?? Decode(339, 5335, 24);
        }

        public static string StringAt340()
        {
            return CachedStrings[340] ?? Decode(340, 5359, 29);
        }

        public static string StringAt341()
        {
            // Two bytes at 5388 and 5389; entry 342 follows at 5390.
            return CachedStrings[341] ?? Decode(341, 5388, 2);
        }

        public static string StringAt342()
        {
            return CachedStrings[342] ?? Decode(342, 5390, 21);
        }

        public static string StringAt343()
        {
            // Entries 343 to 348 are six adjacent single bytes from 5411 to 5416. Entry 349 begins
            // at 5417.
            return CachedStrings[343] ?? Decode(343, 5411, 1);
        }

        public static string StringAt344()
        {
            return CachedStrings[344] ?? Decode(344, 5412, 1);
        }

        public static string StringAt345()
        {
            return CachedStrings[345] ?? Decode(345, 5413, 1);
        }

        public static string StringAt346()
        {
            return CachedStrings[346] ?? Decode(346, 5414, 1);
        }

        public static string StringAt347()
        {
            return CachedStrings[347] ?? Decode(347, 5415, 1);
        }

        public static string StringAt348()
        {
            return CachedStrings[348] ?? Decode(348, 5416, 1);
        }

        public static string StringAt349()
        {
            // Entries 349, 350 and 351 take 20 bytes each, at 5417, 5437 and 5457. Entry 352
            // starts at 5477.
            return CachedStrings[349] ?? Decode(349, 5417, 20);
        }

        public static string StringAt350()
        {
            return CachedStrings[350] ?? Decode(350, 5437, 20);
        }

        public static string StringAt351()
        {
            return CachedStrings[351] ?? Decode(351, 5457, 20);
        }

        public static string StringAt352()
        {
            return CachedStrings[352] ?? Decode(352, 5477, 3);
        }

        public static string StringAt353()
        {
            // 5 bytes from 5480, following a 3-byte entry at 5477. Entry 354 starts at 5485.
            return CachedStrings[353] ?? Decode(353, 5480, 5);
        }

        public static string StringAt354()
        {
            return CachedStrings[354] ?? Decode(354, 5485, 20);
        }

        public static string StringAt355()
        {
            // Entries 355 to 359 are five 21-byte ranges at 5505, 5526, 5547, 5568 and 5589. They
            // end at 5609, and entry 360 starts at 5610.
            return CachedStrings[355] ?? Decode(355, 5505, 21);
        }

        public static string StringAt356()
        {
            return CachedStrings[356] ?? Decode(356, 5526, 21);
        }

        public static string StringAt357()
        {
            return CachedStrings[357] ?? Decode(357, 5547, 21);
        }

        public static string StringAt358()
        {
            return CachedStrings[358] ?? Decode(358, 5568, 21);
        }

        public static string StringAt359()
        {
            return CachedStrings[359] ?? Decode(359, 5589, 21);
        }

        public static string StringAt360()
        {
            return CachedStrings[360] ?? Decode(360, 5610, 16);
        }

        public static string StringAt361()
        {
            return CachedStrings[361] ?? Decode(361, 5626, 20);
        }

        public static string StringAt362()
        {
            // 23 bytes from 5646 end at 5668, so entry 363 begins at 5669.
            return CachedStrings[362] ?? Decode(362, 5646, 23);
        }

        public static string StringAt363()
        {
            return CachedStrings[363] ?? Decode(363, 5669, 18);
        }

        public static string StringAt364()
        {
            return CachedStrings[364] ?? Decode(364, 5687, 18);
        }

        public static string StringAt365()
        {
            return CachedStrings[365] ?? Decode(365, 5705, 21);
        }

        public static string StringAt366()
        {
            return CachedStrings[366] ?? Decode(366, 5726, 18);
        }

        public static string StringAt367()
        {
            return CachedStrings[367] ?? Decode(367, 5744, 12);
        }

        public static string StringAt368()
        {
            return CachedStrings[368] ?? Decode(368, 5756, 18);
        }

        public static string StringAt369()
        {
            // Entries 368, 369 and 370 each take 18 bytes, at 5756, 5774 and 5792.
            return CachedStrings[369] ?? Decode(369, 5774, 18);
        }

        /// <summary>
        /// Closes the table. Index 370 means CachedStrings needs 371 slots. The range 5792 + 18 =
        /// 5810 is the number of bytes EncodedBytes must hold. An entry added after this one would
        /// use index 371 and offset 5810, and both arrays would need to grow. Inserting an entry in
        /// the middle instead shifts the offset of every entry after it.
        /// </summary>
        public static string StringAt370()
        {
            return CachedStrings[370] ?? Decode(370, 5792, 18);
        }

        #endregion
    }
}
