/*
 * Lazily turns fixed byte spans of one shared UTF-8 buffer into strings and keeps each result for
 * reuse. Each numbered getter first reads its own slot of CachedStrings. When that slot is null,
 * the getter passes its slot index, a start offset and a byte count to DecodeString. DecodeString
 * decodes that span of EncodedData, stores the string in the same slot and returns it, so later
 * calls skip decoding. The 351 spans run back to back from byte 0 through byte 5051 with no gap or
 * overlap. Both arrays must therefore be assigned before any getter runs: EncodedData with at
 * least 5052 bytes and CachedStrings with at least 351 slots.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Localization
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class StringTable
    {
        /// <summary>
        /// Holds every string's UTF-8 bytes back to back. The getters address it only by offset and
        /// length, so inserting or removing bytes shifts every later span and would make each
        /// following getter return the wrong text. The highest span ends at byte 5051, which sets
        /// the minimum length of 5052 bytes.
        /// </summary>
        internal static byte[] EncodedData;
        /// <summary>
        /// Per-slot cache in which null means not yet decoded. Slot numbers match the getter
        /// suffixes 0 through 350, so the array needs at least 351 entries; a shorter array makes
        /// the higher getters throw IndexOutOfRangeException. Clearing a slot back to null only
        /// forces that one string to be decoded again on its next read.
        /// </summary>
        internal static string[] CachedStrings;

        /// <summary>
        /// Shared slow path for every getter: it decodes, caches and returns. The offset and length
        /// are byte counts, not character counts, so a span holding multi-byte UTF-8 sequences
        /// yields a string shorter than its length argument. A span that runs past the end of
        /// EncodedData makes GetString throw ArgumentOutOfRangeException before anything is cached.
        /// </summary>
        private static string DecodeString(int index, int offset, int length)
        {
            // Encoding.UTF8 replaces malformed byte sequences with U+FFFD instead of throwing, so
            // a span that cuts a multi-byte character in half still returns a string. With a
            // length of zero the result is an empty string rather than null.
            String t = System.Text.Encoding.UTF8.GetString(StringTable.EncodedData, offset, length);
            // Writing into the slot before returning is what makes the getter's null check work.
            // Without this store, every call would decode again. With it, a later call returns the
            // same string instance.
            StringTable.CachedStrings[index] = t;
            // The caller returns this value directly on the first call and reads it from
            // CachedStrings on later calls, so both paths hand back the same string.
            return t;
        }

        /// <summary>
        /// Slot 0 covers bytes 0 to 26, 27 bytes, and opens the chain: each later span starts
        /// exactly where the previous one ends.
        /// </summary>
        public static string GetCachedString0()
        {
            // A non-null value here means DecodeString already ran for slot 0, so no decoding is
            // repeated.
            String t = StringTable.CachedStrings[0];
            // The first call decodes and fills the slot. If two threads call at once, both may
            // decode and both store equal text, and neither call fails.
            if (t == null) return StringTable.DecodeString(0, 0, 27);
            return t;
        }

        /// <summary>
        /// Slot 1 covers bytes 27 to 35, nine bytes, beginning right after slot 0's 27 bytes end.
        /// </summary>
        public static string GetCachedString1()
        {
            String t = StringTable.CachedStrings[1];
            if (t == null) return StringTable.DecodeString(1, 27, 9);
            return t;
        }

        /// <summary>
        /// Slot 2 has length zero at offset 36, so it decodes to an empty string and consumes no
        /// bytes.
        /// </summary>
        public static string GetCachedString2()
        {
            String t = StringTable.CachedStrings[2];
            // An empty string is not null, so the cache still holds after the first call. Slot 3
            // then also starts at byte 36.
            if (t == null) return StringTable.DecodeString(2, 36, 0);
            return t;
        }

        /// <summary>
        /// Slot 3 covers bytes 36 to 65, 30 bytes, sharing its start offset with the empty slot 2.
        /// </summary>
        public static string GetCachedString3()
        {
            String t = StringTable.CachedStrings[3];
            if (t == null) return StringTable.DecodeString(3, 36, 30);
            return t;
        }

        /// <summary>
        /// Slot 4 covers bytes 66 to 74, nine bytes.
        /// </summary>
        public static string GetCachedString4()
        {
            String t = StringTable.CachedStrings[4];
            if (t == null) return StringTable.DecodeString(4, 66, 9);
            return t;
        }

        /// <summary>
        /// Slot 5 covers bytes 75 to 95, 21 bytes.
        /// </summary>
        public static string GetCachedString5()
        {
            String t = StringTable.CachedStrings[5];
            if (t == null) return StringTable.DecodeString(5, 75, 21);
            return t;
        }

        /// <summary>
        /// Slot 6 covers bytes 96 to 116, 21 bytes.
        /// </summary>
        public static string GetCachedString6()
        {
            String t = StringTable.CachedStrings[6];
            if (t == null) return StringTable.DecodeString(6, 96, 21);
            return t;
        }

        /// <summary>
        /// Slot 7 covers bytes 117 to 131, 15 bytes.
        /// </summary>
        public static string GetCachedString7()
        {
            String t = StringTable.CachedStrings[7];
            if (t == null) return StringTable.DecodeString(7, 117, 15);
            return t;
        }

        /// <summary>
        /// Slot 8 covers bytes 132 to 161, 30 bytes.
        /// </summary>
        public static string GetCachedString8()
        {
            String t = StringTable.CachedStrings[8];
            if (t == null) return StringTable.DecodeString(8, 132, 30);
            return t;
        }

        /// <summary>
        /// Slot 9 covers bytes 162 to 164, three bytes.
        /// </summary>
        public static string GetCachedString9()
        {
            String t = StringTable.CachedStrings[9];
            if (t == null) return StringTable.DecodeString(9, 162, 3);
            return t;
        }

        /// <summary>
        /// Slot 10 covers bytes 165 to 171, seven bytes.
        /// </summary>
        public static string GetCachedString10()
        {
            String t = StringTable.CachedStrings[10];
            if (t == null) return StringTable.DecodeString(10, 165, 7);
            return t;
        }

        /// <summary>
        /// Slot 11 covers bytes 172 to 186, 15 bytes.
        /// </summary>
        public static string GetCachedString11()
        {
            String t = StringTable.CachedStrings[11];
            if (t == null) return StringTable.DecodeString(11, 172, 15);
            return t;
        }

        /// <summary>
        /// Slot 12 covers bytes 187 to 204, 18 bytes.
        /// </summary>
        public static string GetCachedString12()
        {
            String t = StringTable.CachedStrings[12];
            if (t == null) return StringTable.DecodeString(12, 187, 18);
            return t;
        }

        /// <summary>
        /// Slot 13 covers bytes 205 to 216, 12 bytes.
        /// </summary>
        public static string GetCachedString13()
        {
            String t = StringTable.CachedStrings[13];
            if (t == null) return StringTable.DecodeString(13, 205, 12);
            return t;
        }

        /// <summary>
        /// Slot 14 covers bytes 217 to 231, 15 bytes.
        /// </summary>
        public static string GetCachedString14()
        {
            String t = StringTable.CachedStrings[14];
            if (t == null) return StringTable.DecodeString(14, 217, 15);
            return t;
        }

        /// <summary>
        /// Slot 15 covers bytes 232 to 244, 13 bytes.
        /// </summary>
        public static string GetCachedString15()
        {
            String t = StringTable.CachedStrings[15];
            if (t == null) return StringTable.DecodeString(15, 232, 13);
            return t;
        }

        /// <summary>
        /// Slot 16 covers bytes 245 to 259, 15 bytes.
        /// </summary>
        public static string GetCachedString16()
        {
            String t = StringTable.CachedStrings[16];
            if (t == null) return StringTable.DecodeString(16, 245, 15);
            return t;
        }

        /// <summary>
        /// Slot 17 is the single byte at 260. One byte below 0x80 decodes to one char; any other
        /// lone byte decodes to U+FFFD.
        /// </summary>
        public static string GetCachedString17()
        {
            String t = StringTable.CachedStrings[17];
            if (t == null) return StringTable.DecodeString(17, 260, 1);
            return t;
        }

        /// <summary>
        /// Slot 18 covers bytes 261 to 265, five bytes.
        /// </summary>
        public static string GetCachedString18()
        {
            String t = StringTable.CachedStrings[18];
            if (t == null) return StringTable.DecodeString(18, 261, 5);
            return t;
        }

        /// <summary>
        /// Slot 19 covers bytes 266 to 275, ten bytes.
        /// </summary>
        public static string GetCachedString19()
        {
            String t = StringTable.CachedStrings[19];
            if (t == null) return StringTable.DecodeString(19, 266, 10);
            return t;
        }

        /// <summary>
        /// Slot 20 covers bytes 276 to 287, 12 bytes.
        /// </summary>
        public static string GetCachedString20()
        {
            String t = StringTable.CachedStrings[20];
            if (t == null) return StringTable.DecodeString(20, 276, 12);
            return t;
        }

        /// <summary>
        /// Slot 21 covers bytes 288 to 300, 13 bytes.
        /// </summary>
        public static string GetCachedString21()
        {
            String t = StringTable.CachedStrings[21];
            if (t == null) return StringTable.DecodeString(21, 288, 13);
            return t;
        }

        /// <summary>
        /// Slot 22 covers bytes 301 to 304, four bytes.
        /// </summary>
        public static string GetCachedString22()
        {
            String t = StringTable.CachedStrings[22];
            if (t == null) return StringTable.DecodeString(22, 301, 4);
            return t;
        }

        /// <summary>
        /// Slot 23 covers bytes 305 and 306, two bytes.
        /// </summary>
        public static string GetCachedString23()
        {
            String t = StringTable.CachedStrings[23];
            if (t == null) return StringTable.DecodeString(23, 305, 2);
            return t;
        }

        /// <summary>
        /// Slot 24 covers bytes 307 to 318, 12 bytes.
        /// </summary>
        public static string GetCachedString24()
        {
            String t = StringTable.CachedStrings[24];
            if (t == null) return StringTable.DecodeString(24, 307, 12);
            return t;
        }

        /// <summary>
        /// Slot 25 covers bytes 319 to 321, three bytes.
        /// </summary>
        public static string GetCachedString25()
        {
            String t = StringTable.CachedStrings[25];
            if (t == null) return StringTable.DecodeString(25, 319, 3);
            return t;
        }

        /// <summary>
        /// Slot 26 is the single byte at 322.
        /// </summary>
        public static string GetCachedString26()
        {
            String t = StringTable.CachedStrings[26];
            if (t == null) return StringTable.DecodeString(26, 322, 1);
            return t;
        }

        /// <summary>
        /// Slot 27 covers bytes 323 to 325, three bytes.
        /// </summary>
        public static string GetCachedString27()
        {
            String t = StringTable.CachedStrings[27];
            if (t == null) return StringTable.DecodeString(27, 323, 3);
            return t;
        }

        /// <summary>
        /// Slot 28 covers bytes 326 to 328, three bytes.
        /// </summary>
        public static string GetCachedString28()
        {
            String t = StringTable.CachedStrings[28];
            if (t == null) return StringTable.DecodeString(28, 326, 3);
            return t;
        }

        /// <summary>
        /// Slot 29 covers bytes 329 to 331, three bytes.
        /// </summary>
        public static string GetCachedString29()
        {
            String t = StringTable.CachedStrings[29];
            if (t == null) return StringTable.DecodeString(29, 329, 3);
            return t;
        }

        /// <summary>
        /// Slot 30 covers bytes 332 to 337. It starts a run of four six-byte spans ending at 355.
        /// </summary>
        public static string GetCachedString30()
        {
            String t = StringTable.CachedStrings[30];
            if (t == null) return StringTable.DecodeString(30, 332, 6);
            return t;
        }

        /// <summary>
        /// Slot 31 covers bytes 338 to 343, six bytes.
        /// </summary>
        public static string GetCachedString31()
        {
            String t = StringTable.CachedStrings[31];
            if (t == null) return StringTable.DecodeString(31, 338, 6);
            return t;
        }

        /// <summary>
        /// Slot 32 covers bytes 344 to 349, six bytes.
        /// </summary>
        public static string GetCachedString32()
        {
            String t = StringTable.CachedStrings[32];
            if (t == null) return StringTable.DecodeString(32, 344, 6);
            return t;
        }

        /// <summary>
        /// Slot 33 covers bytes 350 to 355, six bytes.
        /// </summary>
        public static string GetCachedString33()
        {
            String t = StringTable.CachedStrings[33];
            if (t == null) return StringTable.DecodeString(33, 350, 6);
            return t;
        }

        /// <summary>
        /// Slot 34 covers bytes 356 to 361, six bytes.
        /// </summary>
        public static string GetCachedString34()
        {
            String t = StringTable.CachedStrings[34];
            if (t == null) return StringTable.DecodeString(34, 356, 6);
            return t;
        }

        /// <summary>
        /// Slot 35 covers bytes 362 to 367, six bytes.
        /// </summary>
        public static string GetCachedString35()
        {
            String t = StringTable.CachedStrings[35];
            if (t == null) return StringTable.DecodeString(35, 362, 6);
            return t;
        }

        /// <summary>
        /// Slot 36 covers bytes 368 to 374, seven bytes.
        /// </summary>
        public static string GetCachedString36()
        {
            String t = StringTable.CachedStrings[36];
            if (t == null) return StringTable.DecodeString(36, 368, 7);
            return t;
        }

        /// <summary>
        /// Slot 37 covers bytes 375 to 380, six bytes.
        /// </summary>
        public static string GetCachedString37()
        {
            String t = StringTable.CachedStrings[37];
            if (t == null) return StringTable.DecodeString(37, 375, 6);
            return t;
        }

        /// <summary>
        /// Slot 38 covers bytes 381 to 392, 12 bytes.
        /// </summary>
        public static string GetCachedString38()
        {
            String t = StringTable.CachedStrings[38];
            if (t == null) return StringTable.DecodeString(38, 381, 12);
            return t;
        }

        /// <summary>
        /// Slot 39 covers bytes 393 to 398, six bytes.
        /// </summary>
        public static string GetCachedString39()
        {
            String t = StringTable.CachedStrings[39];
            if (t == null) return StringTable.DecodeString(39, 393, 6);
            return t;
        }

        /// <summary>
        /// Slot 40 covers bytes 399 to 416, 18 bytes.
        /// </summary>
        public static string GetCachedString40()
        {
            String t = StringTable.CachedStrings[40];
            if (t == null) return StringTable.DecodeString(40, 399, 18);
            return t;
        }

        /// <summary>
        /// Slot 41 covers bytes 417 to 422, six bytes.
        /// </summary>
        public static string GetCachedString41()
        {
            String t = StringTable.CachedStrings[41];
            if (t == null) return StringTable.DecodeString(41, 417, 6);
            return t;
        }

        /// <summary>
        /// Slot 42 covers bytes 423 to 443, 21 bytes.
        /// </summary>
        public static string GetCachedString42()
        {
            String t = StringTable.CachedStrings[42];
            if (t == null) return StringTable.DecodeString(42, 423, 21);
            return t;
        }

        /// <summary>
        /// Slot 43 covers bytes 444 to 446, three bytes.
        /// </summary>
        public static string GetCachedString43()
        {
            String t = StringTable.CachedStrings[43];
            if (t == null) return StringTable.DecodeString(43, 444, 3);
            return t;
        }

        /// <summary>
        /// Slot 44 covers bytes 447 to 452, six bytes.
        /// </summary>
        public static string GetCachedString44()
        {
            String t = StringTable.CachedStrings[44];
            if (t == null) return StringTable.DecodeString(44, 447, 6);
            return t;
        }

        /// <summary>
        /// Slot 45 covers bytes 453 to 458, six bytes.
        /// </summary>
        public static string GetCachedString45()
        {
            String t = StringTable.CachedStrings[45];
            if (t == null) return StringTable.DecodeString(45, 453, 6);
            return t;
        }

        /// <summary>
        /// Slot 46 covers bytes 459 to 475, 17 bytes.
        /// </summary>
        public static string GetCachedString46()
        {
            String t = StringTable.CachedStrings[46];
            if (t == null) return StringTable.DecodeString(46, 459, 17);
            return t;
        }

        /// <summary>
        /// Slot 47 covers bytes 476 to 488, 13 bytes.
        /// </summary>
        public static string GetCachedString47()
        {
            String t = StringTable.CachedStrings[47];
            if (t == null) return StringTable.DecodeString(47, 476, 13);
            return t;
        }

        /// <summary>
        /// Slot 48 covers bytes 489 to 516, 28 bytes.
        /// </summary>
        public static string GetCachedString48()
        {
            String t = StringTable.CachedStrings[48];
            if (t == null) return StringTable.DecodeString(48, 489, 28);
            return t;
        }

        /// <summary>
        /// Slot 49 covers bytes 517 to 526, ten bytes.
        /// </summary>
        public static string GetCachedString49()
        {
            String t = StringTable.CachedStrings[49];
            if (t == null) return StringTable.DecodeString(49, 517, 10);
            return t;
        }

        /// <summary>
        /// Slot 50 covers bytes 527 to 530, four bytes.
        /// </summary>
        public static string GetCachedString50()
        {
            String t = StringTable.CachedStrings[50];
            if (t == null) return StringTable.DecodeString(50, 527, 4);
            return t;
        }

        /// <summary>
        /// Slot 51 covers bytes 531 to 554, 24 bytes.
        /// </summary>
        public static string GetCachedString51()
        {
            String t = StringTable.CachedStrings[51];
            if (t == null) return StringTable.DecodeString(51, 531, 24);
            return t;
        }

        /// <summary>
        /// Slot 52 covers bytes 555 to 587, 33 bytes.
        /// </summary>
        public static string GetCachedString52()
        {
            String t = StringTable.CachedStrings[52];
            if (t == null) return StringTable.DecodeString(52, 555, 33);
            return t;
        }

        /// <summary>
        /// Slot 53 covers bytes 588 to 590, three bytes.
        /// </summary>
        public static string GetCachedString53()
        {
            String t = StringTable.CachedStrings[53];
            if (t == null) return StringTable.DecodeString(53, 588, 3);
            return t;
        }

        /// <summary>
        /// Slot 54 covers bytes 591 to 666, 76 bytes, one of the longer spans.
        /// </summary>
        public static string GetCachedString54()
        {
            String t = StringTable.CachedStrings[54];
            if (t == null) return StringTable.DecodeString(54, 591, 76);
            return t;
        }

        /// <summary>
        /// Slot 55 covers bytes 667 to 693, 27 bytes.
        /// </summary>
        public static string GetCachedString55()
        {
            String t = StringTable.CachedStrings[55];
            if (t == null) return StringTable.DecodeString(55, 667, 27);
            return t;
        }

        /// <summary>
        /// Slot 56 covers bytes 694 to 726, 33 bytes.
        /// </summary>
        public static string GetCachedString56()
        {
            String t = StringTable.CachedStrings[56];
            if (t == null) return StringTable.DecodeString(56, 694, 33);
            return t;
        }

        /// <summary>
        /// Slot 57 covers bytes 727 to 756, 30 bytes.
        /// </summary>
        public static string GetCachedString57()
        {
            String t = StringTable.CachedStrings[57];
            if (t == null) return StringTable.DecodeString(57, 727, 30);
            return t;
        }

        /// <summary>
        /// Slot 58 covers bytes 757 to 762, six bytes.
        /// </summary>
        public static string GetCachedString58()
        {
            String t = StringTable.CachedStrings[58];
            if (t == null) return StringTable.DecodeString(58, 757, 6);
            return t;
        }

        /// <summary>
        /// Slot 59 covers bytes 763 to 768, six bytes.
        /// </summary>
        public static string GetCachedString59()
        {
            String t = StringTable.CachedStrings[59];
            if (t == null) return StringTable.DecodeString(59, 763, 6);
            return t;
        }

        /// <summary>
        /// Slot 60 covers bytes 769 to 774, six bytes.
        /// </summary>
        public static string GetCachedString60()
        {
            String t = StringTable.CachedStrings[60];
            if (t == null) return StringTable.DecodeString(60, 769, 6);
            return t;
        }

        /// <summary>
        /// Slot 61 covers bytes 775 to 789, 15 bytes.
        /// </summary>
        public static string GetCachedString61()
        {
            String t = StringTable.CachedStrings[61];
            if (t == null) return StringTable.DecodeString(61, 775, 15);
            return t;
        }

        /// <summary>
        /// Slot 62 covers bytes 790 to 795, six bytes.
        /// </summary>
        public static string GetCachedString62()
        {
            String t = StringTable.CachedStrings[62];
            if (t == null) return StringTable.DecodeString(62, 790, 6);
            return t;
        }

        /// <summary>
        /// Slot 63 covers bytes 796 to 807, 12 bytes.
        /// </summary>
        public static string GetCachedString63()
        {
            String t = StringTable.CachedStrings[63];
            if (t == null) return StringTable.DecodeString(63, 796, 12);
            return t;
        }

        /// <summary>
        /// Slot 64 covers bytes 808 to 816, nine bytes.
        /// </summary>
        public static string GetCachedString64()
        {
            String t = StringTable.CachedStrings[64];
            if (t == null) return StringTable.DecodeString(64, 808, 9);
            return t;
        }

        /// <summary>
        /// Slot 65 covers bytes 817 to 826, ten bytes.
        /// </summary>
        public static string GetCachedString65()
        {
            String t = StringTable.CachedStrings[65];
            if (t == null) return StringTable.DecodeString(65, 817, 10);
            return t;
        }

        /// <summary>
        /// Slot 66 covers bytes 827 and 828, two bytes.
        /// </summary>
        public static string GetCachedString66()
        {
            String t = StringTable.CachedStrings[66];
            if (t == null) return StringTable.DecodeString(66, 827, 2);
            return t;
        }

        /// <summary>
        /// Slot 67 covers bytes 829 to 858, 30 bytes.
        /// </summary>
        public static string GetCachedString67()
        {
            String t = StringTable.CachedStrings[67];
            if (t == null) return StringTable.DecodeString(67, 829, 30);
            return t;
        }

        /// <summary>
        /// Slot 68 covers bytes 859 to 921, 63 bytes.
        /// </summary>
        public static string GetCachedString68()
        {
            String t = StringTable.CachedStrings[68];
            if (t == null) return StringTable.DecodeString(68, 859, 63);
            return t;
        }

        /// <summary>
        /// Slot 69 covers bytes 922 to 945, 24 bytes.
        /// </summary>
        public static string GetCachedString69()
        {
            String t = StringTable.CachedStrings[69];
            if (t == null) return StringTable.DecodeString(69, 922, 24);
            return t;
        }

        /// <summary>
        /// Slot 70 covers bytes 946 to 950, five bytes.
        /// </summary>
        public static string GetCachedString70()
        {
            String t = StringTable.CachedStrings[70];
            if (t == null) return StringTable.DecodeString(70, 946, 5);
            return t;
        }

        /// <summary>
        /// Slot 71 covers bytes 951 to 986, 36 bytes.
        /// </summary>
        public static string GetCachedString71()
        {
            String t = StringTable.CachedStrings[71];
            if (t == null) return StringTable.DecodeString(71, 951, 36);
            return t;
        }

        /// <summary>
        /// Slot 72 covers bytes 987 to 1002, 16 bytes.
        /// </summary>
        public static string GetCachedString72()
        {
            String t = StringTable.CachedStrings[72];
            if (t == null) return StringTable.DecodeString(72, 987, 16);
            return t;
        }

        /// <summary>
        /// Slot 73 covers bytes 1003 to 1020, 18 bytes.
        /// </summary>
        public static string GetCachedString73()
        {
            String t = StringTable.CachedStrings[73];
            if (t == null) return StringTable.DecodeString(73, 1003, 18);
            return t;
        }

        /// <summary>
        /// Slot 74 covers bytes 1021 to 1032, 12 bytes.
        /// </summary>
        public static string GetCachedString74()
        {
            String t = StringTable.CachedStrings[74];
            if (t == null) return StringTable.DecodeString(74, 1021, 12);
            return t;
        }

        /// <summary>
        /// Slot 75 covers bytes 1033 to 1036, four bytes.
        /// </summary>
        public static string GetCachedString75()
        {
            String t = StringTable.CachedStrings[75];
            if (t == null) return StringTable.DecodeString(75, 1033, 4);
            return t;
        }

        /// <summary>
        /// Slot 76 covers bytes 1037 to 1042, six bytes.
        /// </summary>
        public static string GetCachedString76()
        {
            String t = StringTable.CachedStrings[76];
            if (t == null) return StringTable.DecodeString(76, 1037, 6);
            return t;
        }

        /// <summary>
        /// Slot 77 covers bytes 1043 to 1063, 21 bytes.
        /// </summary>
        public static string GetCachedString77()
        {
            String t = StringTable.CachedStrings[77];
            if (t == null) return StringTable.DecodeString(77, 1043, 21);
            return t;
        }

        /// <summary>
        /// Slot 78 covers bytes 1064 to 1066, three bytes.
        /// </summary>
        public static string GetCachedString78()
        {
            String t = StringTable.CachedStrings[78];
            if (t == null) return StringTable.DecodeString(78, 1064, 3);
            return t;
        }

        /// <summary>
        /// Slot 79 covers bytes 1067 to 1072, six bytes.
        /// </summary>
        public static string GetCachedString79()
        {
            String t = StringTable.CachedStrings[79];
            if (t == null) return StringTable.DecodeString(79, 1067, 6);
            return t;
        }

        /// <summary>
        /// Slot 80 covers bytes 1073 to 1103, 31 bytes.
        /// </summary>
        public static string GetCachedString80()
        {
            String t = StringTable.CachedStrings[80];
            if (t == null) return StringTable.DecodeString(80, 1073, 31);
            return t;
        }

        /// <summary>
        /// Slot 81 covers bytes 1104 to 1115, 12 bytes.
        /// </summary>
        public static string GetCachedString81()
        {
            String t = StringTable.CachedStrings[81];
            if (t == null) return StringTable.DecodeString(81, 1104, 12);
            return t;
        }

        /// <summary>
        /// Slot 82 covers bytes 1116 to 1163, 48 bytes.
        /// </summary>
        public static string GetCachedString82()
        {
            String t = StringTable.CachedStrings[82];
            if (t == null) return StringTable.DecodeString(82, 1116, 48);
            return t;
        }

        /// <summary>
        /// Slot 83 covers bytes 1164 to 1181, 18 bytes.
        /// </summary>
        public static string GetCachedString83()
        {
            String t = StringTable.CachedStrings[83];
            if (t == null) return StringTable.DecodeString(83, 1164, 18);
            return t;
        }

        /// <summary>
        /// Slot 84 covers bytes 1182 to 1269, 88 bytes.
        /// </summary>
        public static string GetCachedString84()
        {
            String t = StringTable.CachedStrings[84];
            if (t == null) return StringTable.DecodeString(84, 1182, 88);
            return t;
        }

        /// <summary>
        /// Slot 85 covers bytes 1270 to 1330, 61 bytes.
        /// </summary>
        public static string GetCachedString85()
        {
            String t = StringTable.CachedStrings[85];
            if (t == null) return StringTable.DecodeString(85, 1270, 61);
            return t;
        }

        /// <summary>
        /// Slot 86 covers bytes 1331 to 1390, 60 bytes.
        /// </summary>
        public static string GetCachedString86()
        {
            String t = StringTable.CachedStrings[86];
            if (t == null) return StringTable.DecodeString(86, 1331, 60);
            return t;
        }

        /// <summary>
        /// Slot 87 covers bytes 1391 to 1407, 17 bytes.
        /// </summary>
        public static string GetCachedString87()
        {
            String t = StringTable.CachedStrings[87];
            if (t == null) return StringTable.DecodeString(87, 1391, 17);
            return t;
        }

        /// <summary>
        /// Slot 88 covers bytes 1408 to 1450, 43 bytes.
        /// </summary>
        public static string GetCachedString88()
        {
            String t = StringTable.CachedStrings[88];
            if (t == null) return StringTable.DecodeString(88, 1408, 43);
            return t;
        }

        /// <summary>
        /// Slot 89 covers bytes 1451 to 1466, 16 bytes.
        /// </summary>
        public static string GetCachedString89()
        {
            String t = StringTable.CachedStrings[89];
            if (t == null) return StringTable.DecodeString(89, 1451, 16);
            return t;
        }

        /// <summary>
        /// Slot 90 covers bytes 1467 to 1471, five bytes.
        /// </summary>
        public static string GetCachedString90()
        {
            String t = StringTable.CachedStrings[90];
            if (t == null) return StringTable.DecodeString(90, 1467, 5);
            return t;
        }

        /// <summary>
        /// Slot 91 covers bytes 1472 to 1475, four bytes.
        /// </summary>
        public static string GetCachedString91()
        {
            String t = StringTable.CachedStrings[91];
            if (t == null) return StringTable.DecodeString(91, 1472, 4);
            return t;
        }

        /// <summary>
        /// Slot 92 covers bytes 1476 to 1478, three bytes.
        /// </summary>
        public static string GetCachedString92()
        {
            String t = StringTable.CachedStrings[92];
            if (t == null) return StringTable.DecodeString(92, 1476, 3);
            return t;
        }

        /// <summary>
        /// Slot 93 covers bytes 1479 to 1505, 27 bytes.
        /// </summary>
        public static string GetCachedString93()
        {
            String t = StringTable.CachedStrings[93];
            if (t == null) return StringTable.DecodeString(93, 1479, 27);
            return t;
        }

        /// <summary>
        /// Slot 94 covers bytes 1506 to 1526, 21 bytes.
        /// </summary>
        public static string GetCachedString94()
        {
            String t = StringTable.CachedStrings[94];
            if (t == null) return StringTable.DecodeString(94, 1506, 21);
            return t;
        }

        /// <summary>
        /// Slot 95 covers bytes 1527 to 1547, 21 bytes.
        /// </summary>
        public static string GetCachedString95()
        {
            String t = StringTable.CachedStrings[95];
            if (t == null) return StringTable.DecodeString(95, 1527, 21);
            return t;
        }

        /// <summary>
        /// Slot 96 covers bytes 1548 to 1566, 19 bytes.
        /// </summary>
        public static string GetCachedString96()
        {
            String t = StringTable.CachedStrings[96];
            if (t == null) return StringTable.DecodeString(96, 1548, 19);
            return t;
        }

        /// <summary>
        /// Slot 97 covers bytes 1567 to 1584, 18 bytes.
        /// </summary>
        public static string GetCachedString97()
        {
            String t = StringTable.CachedStrings[97];
            if (t == null) return StringTable.DecodeString(97, 1567, 18);
            return t;
        }

        /// <summary>
        /// Slot 98 is the single byte at 1585.
        /// </summary>
        public static string GetCachedString98()
        {
            String t = StringTable.CachedStrings[98];
            if (t == null) return StringTable.DecodeString(98, 1585, 1);
            return t;
        }

        /// <summary>
        /// Slot 99 covers bytes 1586 to 1588, three bytes.
        /// </summary>
        public static string GetCachedString99()
        {
            String t = StringTable.CachedStrings[99];
            if (t == null) return StringTable.DecodeString(99, 1586, 3);
            return t;
        }

        /// <summary>
        /// Slot 100 covers bytes 1589 to 1603, 15 bytes.
        /// </summary>
        public static string GetCachedString100()
        {
            String t = StringTable.CachedStrings[100];
            if (t == null) return StringTable.DecodeString(100, 1589, 15);
            return t;
        }

        /// <summary>
        /// Slot 101 covers bytes 1604 to 1631, 28 bytes.
        /// </summary>
        public static string GetCachedString101()
        {
            String t = StringTable.CachedStrings[101];
            if (t == null) return StringTable.DecodeString(101, 1604, 28);
            return t;
        }

        /// <summary>
        /// Slot 102 covers bytes 1632 to 1637, six bytes.
        /// </summary>
        public static string GetCachedString102()
        {
            String t = StringTable.CachedStrings[102];
            if (t == null) return StringTable.DecodeString(102, 1632, 6);
            return t;
        }

        /// <summary>
        /// Slot 103 covers bytes 1638 to 1674, 37 bytes.
        /// </summary>
        public static string GetCachedString103()
        {
            String t = StringTable.CachedStrings[103];
            if (t == null) return StringTable.DecodeString(103, 1638, 37);
            return t;
        }

        /// <summary>
        /// Slot 104 covers bytes 1675 to 1686, 12 bytes.
        /// </summary>
        public static string GetCachedString104()
        {
            String t = StringTable.CachedStrings[104];
            if (t == null) return StringTable.DecodeString(104, 1675, 12);
            return t;
        }

        /// <summary>
        /// Slot 105 covers bytes 1687 to 1692, six bytes.
        /// </summary>
        public static string GetCachedString105()
        {
            String t = StringTable.CachedStrings[105];
            if (t == null) return StringTable.DecodeString(105, 1687, 6);
            return t;
        }

        /// <summary>
        /// Slot 106 covers bytes 1693 to 1705, 13 bytes.
        /// </summary>
        public static string GetCachedString106()
        {
            String t = StringTable.CachedStrings[106];
            if (t == null) return StringTable.DecodeString(106, 1693, 13);
            return t;
        }

        /// <summary>
        /// Slot 107 covers bytes 1706 to 1732, 27 bytes.
        /// </summary>
        public static string GetCachedString107()
        {
            String t = StringTable.CachedStrings[107];
            if (t == null) return StringTable.DecodeString(107, 1706, 27);
            return t;
        }

        /// <summary>
        /// Slot 108 covers bytes 1733 to 1750, 18 bytes.
        /// </summary>
        public static string GetCachedString108()
        {
            String t = StringTable.CachedStrings[108];
            if (t == null) return StringTable.DecodeString(108, 1733, 18);
            return t;
        }

        /// <summary>
        /// Slot 109 covers bytes 1751 to 1777, 27 bytes.
        /// </summary>
        public static string GetCachedString109()
        {
            String t = StringTable.CachedStrings[109];
            if (t == null) return StringTable.DecodeString(109, 1751, 27);
            return t;
        }

        /// <summary>
        /// Slot 110 covers bytes 1778 to 1801, 24 bytes.
        /// </summary>
        public static string GetCachedString110()
        {
            String t = StringTable.CachedStrings[110];
            if (t == null) return StringTable.DecodeString(110, 1778, 24);
            return t;
        }

        /// <summary>
        /// Slot 111 covers bytes 1802 to 1844, 43 bytes.
        /// </summary>
        public static string GetCachedString111()
        {
            String t = StringTable.CachedStrings[111];
            if (t == null) return StringTable.DecodeString(111, 1802, 43);
            return t;
        }

        /// <summary>
        /// Slot 112 covers bytes 1845 to 1898, 54 bytes.
        /// </summary>
        public static string GetCachedString112()
        {
            String t = StringTable.CachedStrings[112];
            if (t == null) return StringTable.DecodeString(112, 1845, 54);
            return t;
        }

        /// <summary>
        /// Slot 113 covers bytes 1899 to 1984, 86 bytes.
        /// </summary>
        public static string GetCachedString113()
        {
            String t = StringTable.CachedStrings[113];
            if (t == null) return StringTable.DecodeString(113, 1899, 86);
            return t;
        }

        /// <summary>
        /// Slot 114 covers bytes 1985 to 2015, 31 bytes.
        /// </summary>
        public static string GetCachedString114()
        {
            String t = StringTable.CachedStrings[114];
            if (t == null) return StringTable.DecodeString(114, 1985, 31);
            return t;
        }

        /// <summary>
        /// Slot 115 covers bytes 2016 to 2043, 28 bytes.
        /// </summary>
        public static string GetCachedString115()
        {
            String t = StringTable.CachedStrings[115];
            if (t == null) return StringTable.DecodeString(115, 2016, 28);
            return t;
        }

        /// <summary>
        /// Slot 116 covers bytes 2044 to 2083, 40 bytes.
        /// </summary>
        public static string GetCachedString116()
        {
            String t = StringTable.CachedStrings[116];
            if (t == null) return StringTable.DecodeString(116, 2044, 40);
            return t;
        }

        /// <summary>
        /// Slot 117 covers bytes 2084 to 2107, 24 bytes.
        /// </summary>
        public static string GetCachedString117()
        {
            String t = StringTable.CachedStrings[117];
            if (t == null) return StringTable.DecodeString(117, 2084, 24);
            return t;
        }

        /// <summary>
        /// Slot 118 covers bytes 2108 to 2134, 27 bytes.
        /// </summary>
        public static string GetCachedString118()
        {
            String t = StringTable.CachedStrings[118];
            if (t == null) return StringTable.DecodeString(118, 2108, 27);
            return t;
        }

        /// <summary>
        /// Slot 119 covers bytes 2135 to 2177, 43 bytes.
        /// </summary>
        public static string GetCachedString119()
        {
            String t = StringTable.CachedStrings[119];
            if (t == null) return StringTable.DecodeString(119, 2135, 43);
            return t;
        }

        /// <summary>
        /// Slot 120 covers bytes 2178 to 2192, 15 bytes.
        /// </summary>
        public static string GetCachedString120()
        {
            String t = StringTable.CachedStrings[120];
            if (t == null) return StringTable.DecodeString(120, 2178, 15);
            return t;
        }

        /// <summary>
        /// Slot 121 covers bytes 2193 to 2219, 27 bytes.
        /// </summary>
        public static string GetCachedString121()
        {
            String t = StringTable.CachedStrings[121];
            if (t == null) return StringTable.DecodeString(121, 2193, 27);
            return t;
        }

        /// <summary>
        /// Slot 122 covers bytes 2220 to 2240, 21 bytes.
        /// </summary>
        public static string GetCachedString122()
        {
            String t = StringTable.CachedStrings[122];
            if (t == null) return StringTable.DecodeString(122, 2220, 21);
            return t;
        }

        /// <summary>
        /// Slot 123 covers bytes 2241 to 2264, 24 bytes.
        /// </summary>
        public static string GetCachedString123()
        {
            String t = StringTable.CachedStrings[123];
            if (t == null) return StringTable.DecodeString(123, 2241, 24);
            return t;
        }

        /// <summary>
        /// Slot 124 covers bytes 2265 to 2273, nine bytes.
        /// </summary>
        public static string GetCachedString124()
        {
            String t = StringTable.CachedStrings[124];
            if (t == null) return StringTable.DecodeString(124, 2265, 9);
            return t;
        }

        /// <summary>
        /// Slot 125 covers bytes 2274 to 2279, six bytes.
        /// </summary>
        public static string GetCachedString125()
        {
            String t = StringTable.CachedStrings[125];
            if (t == null) return StringTable.DecodeString(125, 2274, 6);
            return t;
        }

        /// <summary>
        /// Slot 126 covers bytes 2280 to 2288, nine bytes.
        /// </summary>
        public static string GetCachedString126()
        {
            String t = StringTable.CachedStrings[126];
            if (t == null) return StringTable.DecodeString(126, 2280, 9);
            return t;
        }

        /// <summary>
        /// Slot 127 covers bytes 2289 to 2298, ten bytes.
        /// </summary>
        public static string GetCachedString127()
        {
            String t = StringTable.CachedStrings[127];
            if (t == null) return StringTable.DecodeString(127, 2289, 10);
            return t;
        }

        /// <summary>
        /// Slot 128 covers bytes 2299 to 2338, 40 bytes.
        /// </summary>
        public static string GetCachedString128()
        {
            String t = StringTable.CachedStrings[128];
            if (t == null) return StringTable.DecodeString(128, 2299, 40);
            return t;
        }

        /// <summary>
        /// Slot 129 covers bytes 2339 to 2380, 42 bytes.
        /// </summary>
        public static string GetCachedString129()
        {
            String t = StringTable.CachedStrings[129];
            if (t == null) return StringTable.DecodeString(129, 2339, 42);
            return t;
        }

        /// <summary>
        /// Slot 130 covers bytes 2381 to 2407, 27 bytes.
        /// </summary>
        public static string GetCachedString130()
        {
            String t = StringTable.CachedStrings[130];
            if (t == null) return StringTable.DecodeString(130, 2381, 27);
            return t;
        }

        /// <summary>
        /// Slot 131 covers bytes 2408 to 2431, 24 bytes.
        /// </summary>
        public static string GetCachedString131()
        {
            String t = StringTable.CachedStrings[131];
            if (t == null) return StringTable.DecodeString(131, 2408, 24);
            return t;
        }

        /// <summary>
        /// Slot 132 covers bytes 2432 to 2456, 25 bytes.
        /// </summary>
        public static string GetCachedString132()
        {
            String t = StringTable.CachedStrings[132];
            if (t == null) return StringTable.DecodeString(132, 2432, 25);
            return t;
        }

        /// <summary>
        /// Slot 133 covers bytes 2457 to 2469, 13 bytes.
        /// </summary>
        public static string GetCachedString133()
        {
            String t = StringTable.CachedStrings[133];
            if (t == null) return StringTable.DecodeString(133, 2457, 13);
            return t;
        }

        /// <summary>
        /// Slot 134 covers bytes 2470 to 2506, 37 bytes.
        /// </summary>
        public static string GetCachedString134()
        {
            String t = StringTable.CachedStrings[134];
            if (t == null) return StringTable.DecodeString(134, 2470, 37);
            return t;
        }

        /// <summary>
        /// Slot 135 covers bytes 2507 to 2516, ten bytes.
        /// </summary>
        public static string GetCachedString135()
        {
            String t = StringTable.CachedStrings[135];
            if (t == null) return StringTable.DecodeString(135, 2507, 10);
            return t;
        }

        /// <summary>
        /// Slot 136 covers bytes 2517 to 2541, 25 bytes.
        /// </summary>
        public static string GetCachedString136()
        {
            String t = StringTable.CachedStrings[136];
            if (t == null) return StringTable.DecodeString(136, 2517, 25);
            return t;
        }

        /// <summary>
        /// Slot 137 covers bytes 2542 to 2552, 11 bytes.
        /// </summary>
        public static string GetCachedString137()
        {
            String t = StringTable.CachedStrings[137];
            if (t == null) return StringTable.DecodeString(137, 2542, 11);
            return t;
        }

        /// <summary>
        /// Slot 138 covers bytes 2553 to 2683, 131 bytes, the second-longest span after slot 139.
        /// </summary>
        public static string GetCachedString138()
        {
            String t = StringTable.CachedStrings[138];
            if (t == null) return StringTable.DecodeString(138, 2553, 131);
            return t;
        }

        /// <summary>
        /// Slot 139 covers bytes 2684 to 2816, 133 bytes, the longest span in the table.
        /// </summary>
        public static string GetCachedString139()
        {
            String t = StringTable.CachedStrings[139];
            if (t == null) return StringTable.DecodeString(139, 2684, 133);
            return t;
        }

        /// <summary>
        /// Slot 140 covers bytes 2817 to 2842, 26 bytes.
        /// </summary>
        public static string GetCachedString140()
        {
            String t = StringTable.CachedStrings[140];
            if (t == null) return StringTable.DecodeString(140, 2817, 26);
            return t;
        }

        /// <summary>
        /// Slot 141 covers bytes 2843 to 2845, three bytes.
        /// </summary>
        public static string GetCachedString141()
        {
            String t = StringTable.CachedStrings[141];
            if (t == null) return StringTable.DecodeString(141, 2843, 3);
            return t;
        }

        /// <summary>
        /// Slot 142 covers bytes 2846 to 2851, six bytes.
        /// </summary>
        public static string GetCachedString142()
        {
            String t = StringTable.CachedStrings[142];
            if (t == null) return StringTable.DecodeString(142, 2846, 6);
            return t;
        }

        /// <summary>
        /// Slot 143 covers bytes 2852 to 2862, 11 bytes.
        /// </summary>
        public static string GetCachedString143()
        {
            String t = StringTable.CachedStrings[143];
            if (t == null) return StringTable.DecodeString(143, 2852, 11);
            return t;
        }

        /// <summary>
        /// Slot 144 covers bytes 2863 to 2865, three bytes.
        /// </summary>
        public static string GetCachedString144()
        {
            String t = StringTable.CachedStrings[144];
            if (t == null) return StringTable.DecodeString(144, 2863, 3);
            return t;
        }

        /// <summary>
        /// Slot 145 covers bytes 2866 to 2870, five bytes.
        /// </summary>
        public static string GetCachedString145()
        {
            String t = StringTable.CachedStrings[145];
            if (t == null) return StringTable.DecodeString(145, 2866, 5);
            return t;
        }

        /// <summary>
        /// Slot 146 is the single byte at 2871, the first of three one-byte spans in a row.
        /// </summary>
        public static string GetCachedString146()
        {
            String t = StringTable.CachedStrings[146];
            if (t == null) return StringTable.DecodeString(146, 2871, 1);
            return t;
        }

        /// <summary>
        /// Slot 147 is the single byte at 2872.
        /// </summary>
        public static string GetCachedString147()
        {
            String t = StringTable.CachedStrings[147];
            if (t == null) return StringTable.DecodeString(147, 2872, 1);
            return t;
        }

        /// <summary>
        /// Slot 148 is the single byte at 2873.
        /// </summary>
        public static string GetCachedString148()
        {
            String t = StringTable.CachedStrings[148];
            if (t == null) return StringTable.DecodeString(148, 2873, 1);
            return t;
        }

        /// <summary>
        /// Slot 149 covers bytes 2874 to 2877, four bytes.
        /// </summary>
        public static string GetCachedString149()
        {
            String t = StringTable.CachedStrings[149];
            if (t == null) return StringTable.DecodeString(149, 2874, 4);
            return t;
        }

        /// <summary>
        /// Slot 150 covers bytes 2878 to 2892, 15 bytes.
        /// </summary>
        public static string GetCachedString150()
        {
            String t = StringTable.CachedStrings[150];
            if (t == null) return StringTable.DecodeString(150, 2878, 15);
            return t;
        }

        /// <summary>
        /// Slot 151 covers bytes 2893 to 2898, six bytes.
        /// </summary>
        public static string GetCachedString151()
        {
            String t = StringTable.CachedStrings[151];
            if (t == null) return StringTable.DecodeString(151, 2893, 6);
            return t;
        }

        /// <summary>
        /// Slot 152 covers bytes 2899 and 2900, two bytes.
        /// </summary>
        public static string GetCachedString152()
        {
            String t = StringTable.CachedStrings[152];
            if (t == null) return StringTable.DecodeString(152, 2899, 2);
            return t;
        }

        /// <summary>
        /// Slot 153 covers bytes 2901 to 2906, six bytes.
        /// </summary>
        public static string GetCachedString153()
        {
            String t = StringTable.CachedStrings[153];
            if (t == null) return StringTable.DecodeString(153, 2901, 6);
            return t;
        }

        /// <summary>
        /// Slot 154 covers bytes 2907 to 2936, 30 bytes.
        /// </summary>
        public static string GetCachedString154()
        {
            String t = StringTable.CachedStrings[154];
            if (t == null) return StringTable.DecodeString(154, 2907, 30);
            return t;
        }

        /// <summary>
        /// Slot 155 covers bytes 2937 to 2942, six bytes.
        /// </summary>
        public static string GetCachedString155()
        {
            String t = StringTable.CachedStrings[155];
            if (t == null) return StringTable.DecodeString(155, 2937, 6);
            return t;
        }

        /// <summary>
        /// Slot 156 covers bytes 2943 to 2949, seven bytes.
        /// </summary>
        public static string GetCachedString156()
        {
            String t = StringTable.CachedStrings[156];
            if (t == null) return StringTable.DecodeString(156, 2943, 7);
            return t;
        }

        /// <summary>
        /// Slot 157 covers bytes 2950 to 2958, nine bytes.
        /// </summary>
        public static string GetCachedString157()
        {
            String t = StringTable.CachedStrings[157];
            if (t == null) return StringTable.DecodeString(157, 2950, 9);
            return t;
        }

        /// <summary>
        /// Slot 158 covers bytes 2959 to 2982, 24 bytes.
        /// </summary>
        public static string GetCachedString158()
        {
            String t = StringTable.CachedStrings[158];
            if (t == null) return StringTable.DecodeString(158, 2959, 24);
            return t;
        }

        /// <summary>
        /// Slot 159 covers bytes 2983 to 2992, ten bytes.
        /// </summary>
        public static string GetCachedString159()
        {
            String t = StringTable.CachedStrings[159];
            if (t == null) return StringTable.DecodeString(159, 2983, 10);
            return t;
        }

        /// <summary>
        /// Slot 160 covers bytes 2993 to 3004, 12 bytes.
        /// </summary>
        public static string GetCachedString160()
        {
            String t = StringTable.CachedStrings[160];
            if (t == null) return StringTable.DecodeString(160, 2993, 12);
            return t;
        }

        /// <summary>
        /// Slot 161 covers bytes 3005 to 3009, five bytes.
        /// </summary>
        public static string GetCachedString161()
        {
            String t = StringTable.CachedStrings[161];
            if (t == null) return StringTable.DecodeString(161, 3005, 5);
            return t;
        }

        /// <summary>
        /// Slot 162 covers bytes 3010 to 3012, three bytes.
        /// </summary>
        public static string GetCachedString162()
        {
            String t = StringTable.CachedStrings[162];
            if (t == null) return StringTable.DecodeString(162, 3010, 3);
            return t;
        }

        /// <summary>
        /// Slot 163 covers bytes 3013 to 3021, nine bytes.
        /// </summary>
        public static string GetCachedString163()
        {
            String t = StringTable.CachedStrings[163];
            if (t == null) return StringTable.DecodeString(163, 3013, 9);
            return t;
        }

        /// <summary>
        /// Slot 164 covers bytes 3022 to 3039, 18 bytes.
        /// </summary>
        public static string GetCachedString164()
        {
            String t = StringTable.CachedStrings[164];
            if (t == null) return StringTable.DecodeString(164, 3022, 18);
            return t;
        }

        /// <summary>
        /// Slot 165 covers bytes 3040 to 3057, 18 bytes.
        /// </summary>
        public static string GetCachedString165()
        {
            String t = StringTable.CachedStrings[165];
            if (t == null) return StringTable.DecodeString(165, 3040, 18);
            return t;
        }

        /// <summary>
        /// Slot 166 covers bytes 3058 to 3069, 12 bytes.
        /// </summary>
        public static string GetCachedString166()
        {
            String t = StringTable.CachedStrings[166];
            if (t == null) return StringTable.DecodeString(166, 3058, 12);
            return t;
        }

        /// <summary>
        /// Slot 167 covers bytes 3070 to 3079, ten bytes.
        /// </summary>
        public static string GetCachedString167()
        {
            String t = StringTable.CachedStrings[167];
            if (t == null) return StringTable.DecodeString(167, 3070, 10);
            return t;
        }

        /// <summary>
        /// Slot 168 covers bytes 3080 to 3088, nine bytes.
        /// </summary>
        public static string GetCachedString168()
        {
            String t = StringTable.CachedStrings[168];
            if (t == null) return StringTable.DecodeString(168, 3080, 9);
            return t;
        }

        /// <summary>
        /// Slot 169 covers bytes 3089 to 3093, five bytes.
        /// </summary>
        public static string GetCachedString169()
        {
            String t = StringTable.CachedStrings[169];
            if (t == null) return StringTable.DecodeString(169, 3089, 5);
            return t;
        }

        /// <summary>
        /// Slot 170 covers bytes 3094 to 3096, three bytes.
        /// </summary>
        public static string GetCachedString170()
        {
            String t = StringTable.CachedStrings[170];
            if (t == null) return StringTable.DecodeString(170, 3094, 3);
            return t;
        }

        /// <summary>
        /// Slot 171 covers bytes 3097 to 3105, nine bytes.
        /// </summary>
        public static string GetCachedString171()
        {
            String t = StringTable.CachedStrings[171];
            if (t == null) return StringTable.DecodeString(171, 3097, 9);
            return t;
        }

        /// <summary>
        /// Slot 172 covers bytes 3106 to 3111. It starts five six-byte spans that end at 3135.
        /// </summary>
        public static string GetCachedString172()
        {
            String t = StringTable.CachedStrings[172];
            if (t == null) return StringTable.DecodeString(172, 3106, 6);
            return t;
        }

        /// <summary>
        /// Slot 173 covers bytes 3112 to 3117, six bytes.
        /// </summary>
        public static string GetCachedString173()
        {
            String t = StringTable.CachedStrings[173];
            if (t == null) return StringTable.DecodeString(173, 3112, 6);
            return t;
        }

        /// <summary>
        /// Slot 174 covers bytes 3118 to 3123, six bytes.
        /// </summary>
        public static string GetCachedString174()
        {
            String t = StringTable.CachedStrings[174];
            if (t == null) return StringTable.DecodeString(174, 3118, 6);
            return t;
        }

        /// <summary>
        /// Slot 175 covers bytes 3124 to 3129, six bytes.
        /// </summary>
        public static string GetCachedString175()
        {
            String t = StringTable.CachedStrings[175];
            if (t == null) return StringTable.DecodeString(175, 3124, 6);
            return t;
        }

        /// <summary>
        /// Slot 176 covers bytes 3130 to 3135, six bytes.
        /// </summary>
        public static string GetCachedString176()
        {
            String t = StringTable.CachedStrings[176];
            if (t == null) return StringTable.DecodeString(176, 3130, 6);
            return t;
        }

        /// <summary>
        /// Slot 177 covers bytes 3136 to 3139, four bytes.
        /// </summary>
        public static string GetCachedString177()
        {
            String t = StringTable.CachedStrings[177];
            if (t == null) return StringTable.DecodeString(177, 3136, 4);
            return t;
        }

        /// <summary>
        /// Slot 178 covers bytes 3140 to 3146, seven bytes.
        /// </summary>
        public static string GetCachedString178()
        {
            String t = StringTable.CachedStrings[178];
            if (t == null) return StringTable.DecodeString(178, 3140, 7);
            return t;
        }

        /// <summary>
        /// Slot 179 covers bytes 3147 to 3154, eight bytes.
        /// </summary>
        public static string GetCachedString179()
        {
            String t = StringTable.CachedStrings[179];
            if (t == null) return StringTable.DecodeString(179, 3147, 8);
            return t;
        }

        /// <summary>
        /// Slot 180 covers bytes 3155 to 3164, ten bytes.
        /// </summary>
        public static string GetCachedString180()
        {
            String t = StringTable.CachedStrings[180];
            if (t == null) return StringTable.DecodeString(180, 3155, 10);
            return t;
        }

        /// <summary>
        /// Slot 181 covers bytes 3165 to 3173, nine bytes.
        /// </summary>
        public static string GetCachedString181()
        {
            String t = StringTable.CachedStrings[181];
            if (t == null) return StringTable.DecodeString(181, 3165, 9);
            return t;
        }

        /// <summary>
        /// Slot 182 covers bytes 3174 to 3221, 48 bytes.
        /// </summary>
        public static string GetCachedString182()
        {
            String t = StringTable.CachedStrings[182];
            if (t == null) return StringTable.DecodeString(182, 3174, 48);
            return t;
        }

        /// <summary>
        /// Slot 183 is the single byte at 3222.
        /// </summary>
        public static string GetCachedString183()
        {
            String t = StringTable.CachedStrings[183];
            if (t == null) return StringTable.DecodeString(183, 3222, 1);
            return t;
        }

        /// <summary>
        /// Slot 184 covers bytes 3223 to 3237, 15 bytes.
        /// </summary>
        public static string GetCachedString184()
        {
            String t = StringTable.CachedStrings[184];
            if (t == null) return StringTable.DecodeString(184, 3223, 15);
            return t;
        }

        /// <summary>
        /// Slot 185 covers bytes 3238 to 3243, six bytes.
        /// </summary>
        public static string GetCachedString185()
        {
            String t = StringTable.CachedStrings[185];
            if (t == null) return StringTable.DecodeString(185, 3238, 6);
            return t;
        }

        /// <summary>
        /// Slot 186 covers bytes 3244 to 3258, 15 bytes.
        /// </summary>
        public static string GetCachedString186()
        {
            String t = StringTable.CachedStrings[186];
            if (t == null) return StringTable.DecodeString(186, 3244, 15);
            return t;
        }

        /// <summary>
        /// Slot 187 covers bytes 3259 to 3264, six bytes.
        /// </summary>
        public static string GetCachedString187()
        {
            String t = StringTable.CachedStrings[187];
            if (t == null) return StringTable.DecodeString(187, 3259, 6);
            return t;
        }

        /// <summary>
        /// Slot 188 covers bytes 3265 to 3279, 15 bytes.
        /// </summary>
        public static string GetCachedString188()
        {
            String t = StringTable.CachedStrings[188];
            if (t == null) return StringTable.DecodeString(188, 3265, 15);
            return t;
        }

        /// <summary>
        /// Slot 189 covers bytes 3280 to 3283, four bytes.
        /// </summary>
        public static string GetCachedString189()
        {
            String t = StringTable.CachedStrings[189];
            if (t == null) return StringTable.DecodeString(189, 3280, 4);
            return t;
        }

        /// <summary>
        /// Slot 190 covers bytes 3284 to 3291, eight bytes.
        /// </summary>
        public static string GetCachedString190()
        {
            String t = StringTable.CachedStrings[190];
            if (t == null) return StringTable.DecodeString(190, 3284, 8);
            return t;
        }

        /// <summary>
        /// Slot 191 covers bytes 3292 to 3303, 12 bytes.
        /// </summary>
        public static string GetCachedString191()
        {
            String t = StringTable.CachedStrings[191];
            if (t == null) return StringTable.DecodeString(191, 3292, 12);
            return t;
        }

        /// <summary>
        /// Slot 192 covers bytes 3304 to 3311, eight bytes.
        /// </summary>
        public static string GetCachedString192()
        {
            String t = StringTable.CachedStrings[192];
            if (t == null) return StringTable.DecodeString(192, 3304, 8);
            return t;
        }

        /// <summary>
        /// Slot 193 covers bytes 3312 to 3323, 12 bytes.
        /// </summary>
        public static string GetCachedString193()
        {
            String t = StringTable.CachedStrings[193];
            if (t == null) return StringTable.DecodeString(193, 3312, 12);
            return t;
        }

        /// <summary>
        /// Slot 194 covers bytes 3324 to 3328, five bytes.
        /// </summary>
        public static string GetCachedString194()
        {
            String t = StringTable.CachedStrings[194];
            if (t == null) return StringTable.DecodeString(194, 3324, 5);
            return t;
        }

        /// <summary>
        /// Slot 195 covers bytes 3329 to 3337, nine bytes.
        /// </summary>
        public static string GetCachedString195()
        {
            String t = StringTable.CachedStrings[195];
            if (t == null) return StringTable.DecodeString(195, 3329, 9);
            return t;
        }

        /// <summary>
        /// Slot 196 covers bytes 3338 to 3345, eight bytes.
        /// </summary>
        public static string GetCachedString196()
        {
            String t = StringTable.CachedStrings[196];
            if (t == null) return StringTable.DecodeString(196, 3338, 8);
            return t;
        }

        /// <summary>
        /// Slot 197 covers bytes 3346 to 3354. It begins five nine-byte spans that end at 3390.
        /// </summary>
        public static string GetCachedString197()
        {
            String t = StringTable.CachedStrings[197];
            if (t == null) return StringTable.DecodeString(197, 3346, 9);
            return t;
        }

        /// <summary>
        /// Slot 198 covers bytes 3355 to 3363, nine bytes.
        /// </summary>
        public static string GetCachedString198()
        {
            String t = StringTable.CachedStrings[198];
            if (t == null) return StringTable.DecodeString(198, 3355, 9);
            return t;
        }

        /// <summary>
        /// Slot 199 covers bytes 3364 to 3372, nine bytes.
        /// </summary>
        public static string GetCachedString199()
        {
            String t = StringTable.CachedStrings[199];
            if (t == null) return StringTable.DecodeString(199, 3364, 9);
            return t;
        }

        /// <summary>
        /// Slot 200 covers bytes 3373 to 3381, nine bytes.
        /// </summary>
        public static string GetCachedString200()
        {
            String t = StringTable.CachedStrings[200];
            if (t == null) return StringTable.DecodeString(200, 3373, 9);
            return t;
        }

        /// <summary>
        /// Slot 201 covers bytes 3382 to 3390, nine bytes.
        /// </summary>
        public static string GetCachedString201()
        {
            String t = StringTable.CachedStrings[201];
            if (t == null) return StringTable.DecodeString(201, 3382, 9);
            return t;
        }

        /// <summary>
        /// Slot 202 covers bytes 3391 to 3396, six bytes.
        /// </summary>
        public static string GetCachedString202()
        {
            String t = StringTable.CachedStrings[202];
            if (t == null) return StringTable.DecodeString(202, 3391, 6);
            return t;
        }

        /// <summary>
        /// Slot 203 covers bytes 3397 to 3405, nine bytes.
        /// </summary>
        public static string GetCachedString203()
        {
            String t = StringTable.CachedStrings[203];
            if (t == null) return StringTable.DecodeString(203, 3397, 9);
            return t;
        }

        /// <summary>
        /// Slot 204 covers bytes 3406 to 3411, six bytes.
        /// </summary>
        public static string GetCachedString204()
        {
            String t = StringTable.CachedStrings[204];
            if (t == null) return StringTable.DecodeString(204, 3406, 6);
            return t;
        }

        /// <summary>
        /// Slot 205 covers bytes 3412 to 3423, 12 bytes.
        /// </summary>
        public static string GetCachedString205()
        {
            String t = StringTable.CachedStrings[205];
            if (t == null) return StringTable.DecodeString(205, 3412, 12);
            return t;
        }

        /// <summary>
        /// Slot 206 covers bytes 3424 to 3432, nine bytes.
        /// </summary>
        public static string GetCachedString206()
        {
            String t = StringTable.CachedStrings[206];
            if (t == null) return StringTable.DecodeString(206, 3424, 9);
            return t;
        }

        /// <summary>
        /// Slot 207 covers bytes 3433 to 3444, 12 bytes.
        /// </summary>
        public static string GetCachedString207()
        {
            String t = StringTable.CachedStrings[207];
            if (t == null) return StringTable.DecodeString(207, 3433, 12);
            return t;
        }

        /// <summary>
        /// Slot 208 covers bytes 3445 to 3458, 14 bytes.
        /// </summary>
        public static string GetCachedString208()
        {
            String t = StringTable.CachedStrings[208];
            if (t == null) return StringTable.DecodeString(208, 3445, 14);
            return t;
        }

        /// <summary>
        /// Slot 209 covers bytes 3459 to 3467, nine bytes.
        /// </summary>
        public static string GetCachedString209()
        {
            String t = StringTable.CachedStrings[209];
            if (t == null) return StringTable.DecodeString(209, 3459, 9);
            return t;
        }

        /// <summary>
        /// Slot 210 covers bytes 3468 to 3470, three bytes.
        /// </summary>
        public static string GetCachedString210()
        {
            String t = StringTable.CachedStrings[210];
            if (t == null) return StringTable.DecodeString(210, 3468, 3);
            return t;
        }

        /// <summary>
        /// Slot 211 covers bytes 3471 to 3487, 17 bytes.
        /// </summary>
        public static string GetCachedString211()
        {
            String t = StringTable.CachedStrings[211];
            if (t == null) return StringTable.DecodeString(211, 3471, 17);
            return t;
        }

        /// <summary>
        /// Slot 212 covers bytes 3488 to 3496, nine bytes.
        /// </summary>
        public static string GetCachedString212()
        {
            String t = StringTable.CachedStrings[212];
            if (t == null) return StringTable.DecodeString(212, 3488, 9);
            return t;
        }

        /// <summary>
        /// Slot 213 covers bytes 3497 to 3502, six bytes.
        /// </summary>
        public static string GetCachedString213()
        {
            String t = StringTable.CachedStrings[213];
            if (t == null) return StringTable.DecodeString(213, 3497, 6);
            return t;
        }

        /// <summary>
        /// Slot 214 covers bytes 3503 to 3511, nine bytes.
        /// </summary>
        public static string GetCachedString214()
        {
            String t = StringTable.CachedStrings[214];
            if (t == null) return StringTable.DecodeString(214, 3503, 9);
            return t;
        }

        /// <summary>
        /// Slot 215 covers bytes 3512 to 3520, nine bytes.
        /// </summary>
        public static string GetCachedString215()
        {
            String t = StringTable.CachedStrings[215];
            if (t == null) return StringTable.DecodeString(215, 3512, 9);
            return t;
        }

        /// <summary>
        /// Slot 216 covers bytes 3521 to 3532, 12 bytes.
        /// </summary>
        public static string GetCachedString216()
        {
            String t = StringTable.CachedStrings[216];
            if (t == null) return StringTable.DecodeString(216, 3521, 12);
            return t;
        }

        /// <summary>
        /// Slot 217 covers bytes 3533 to 3542, ten bytes.
        /// </summary>
        public static string GetCachedString217()
        {
            String t = StringTable.CachedStrings[217];
            if (t == null) return StringTable.DecodeString(217, 3533, 10);
            return t;
        }

        /// <summary>
        /// Slot 218 covers bytes 3543 to 3554, 12 bytes.
        /// </summary>
        public static string GetCachedString218()
        {
            String t = StringTable.CachedStrings[218];
            if (t == null) return StringTable.DecodeString(218, 3543, 12);
            return t;
        }

        /// <summary>
        /// Slot 219 covers bytes 3555 to 3562, eight bytes.
        /// </summary>
        public static string GetCachedString219()
        {
            String t = StringTable.CachedStrings[219];
            if (t == null) return StringTable.DecodeString(219, 3555, 8);
            return t;
        }

        /// <summary>
        /// Slot 220 covers bytes 3563 to 3577, 15 bytes.
        /// </summary>
        public static string GetCachedString220()
        {
            String t = StringTable.CachedStrings[220];
            if (t == null) return StringTable.DecodeString(220, 3563, 15);
            return t;
        }

        /// <summary>
        /// Slot 221 is the single byte at 3578.
        /// </summary>
        public static string GetCachedString221()
        {
            String t = StringTable.CachedStrings[221];
            if (t == null) return StringTable.DecodeString(221, 3578, 1);
            return t;
        }

        /// <summary>
        /// Slot 222 covers bytes 3579 to 3587, nine bytes.
        /// </summary>
        public static string GetCachedString222()
        {
            String t = StringTable.CachedStrings[222];
            if (t == null) return StringTable.DecodeString(222, 3579, 9);
            return t;
        }

        /// <summary>
        /// Slot 223 covers bytes 3588 to 3598, 11 bytes.
        /// </summary>
        public static string GetCachedString223()
        {
            String t = StringTable.CachedStrings[223];
            if (t == null) return StringTable.DecodeString(223, 3588, 11);
            return t;
        }

        /// <summary>
        /// Slot 224 covers bytes 3599 to 3610, 12 bytes.
        /// </summary>
        public static string GetCachedString224()
        {
            String t = StringTable.CachedStrings[224];
            if (t == null) return StringTable.DecodeString(224, 3599, 12);
            return t;
        }

        /// <summary>
        /// Slot 225 covers bytes 3611 to 3618, eight bytes.
        /// </summary>
        public static string GetCachedString225()
        {
            String t = StringTable.CachedStrings[225];
            if (t == null) return StringTable.DecodeString(225, 3611, 8);
            return t;
        }

        /// <summary>
        /// Slot 226 covers bytes 3619 to 3627, nine bytes.
        /// </summary>
        public static string GetCachedString226()
        {
            String t = StringTable.CachedStrings[226];
            if (t == null) return StringTable.DecodeString(226, 3619, 9);
            return t;
        }

        /// <summary>
        /// Slot 227 covers bytes 3628 to 3640, 13 bytes.
        /// </summary>
        public static string GetCachedString227()
        {
            String t = StringTable.CachedStrings[227];
            if (t == null) return StringTable.DecodeString(227, 3628, 13);
            return t;
        }

        /// <summary>
        /// Slot 228 covers bytes 3641 to 3655, 15 bytes.
        /// </summary>
        public static string GetCachedString228()
        {
            String t = StringTable.CachedStrings[228];
            if (t == null) return StringTable.DecodeString(228, 3641, 15);
            return t;
        }

        /// <summary>
        /// Slot 229 covers bytes 3656 to 3669, 14 bytes.
        /// </summary>
        public static string GetCachedString229()
        {
            String t = StringTable.CachedStrings[229];
            if (t == null) return StringTable.DecodeString(229, 3656, 14);
            return t;
        }

        /// <summary>
        /// Slot 230 covers bytes 3670 to 3681, 12 bytes.
        /// </summary>
        public static string GetCachedString230()
        {
            String t = StringTable.CachedStrings[230];
            if (t == null) return StringTable.DecodeString(230, 3670, 12);
            return t;
        }

        /// <summary>
        /// Slot 231 covers bytes 3682 to 3701, 20 bytes.
        /// </summary>
        public static string GetCachedString231()
        {
            String t = StringTable.CachedStrings[231];
            if (t == null) return StringTable.DecodeString(231, 3682, 20);
            return t;
        }

        /// <summary>
        /// Slot 232 covers bytes 3702 to 3713, 12 bytes.
        /// </summary>
        public static string GetCachedString232()
        {
            String t = StringTable.CachedStrings[232];
            if (t == null) return StringTable.DecodeString(232, 3702, 12);
            return t;
        }

        /// <summary>
        /// Slot 233 covers bytes 3714 to 3729, 16 bytes.
        /// </summary>
        public static string GetCachedString233()
        {
            String t = StringTable.CachedStrings[233];
            if (t == null) return StringTable.DecodeString(233, 3714, 16);
            return t;
        }

        /// <summary>
        /// Slot 234 covers bytes 3730 to 3736, seven bytes.
        /// </summary>
        public static string GetCachedString234()
        {
            String t = StringTable.CachedStrings[234];
            if (t == null) return StringTable.DecodeString(234, 3730, 7);
            return t;
        }

        /// <summary>
        /// Slot 235 covers bytes 3737 to 3745, nine bytes.
        /// </summary>
        public static string GetCachedString235()
        {
            String t = StringTable.CachedStrings[235];
            if (t == null) return StringTable.DecodeString(235, 3737, 9);
            return t;
        }

        /// <summary>
        /// Slot 236 covers bytes 3746 to 3752, seven bytes.
        /// </summary>
        public static string GetCachedString236()
        {
            String t = StringTable.CachedStrings[236];
            if (t == null) return StringTable.DecodeString(236, 3746, 7);
            return t;
        }

        /// <summary>
        /// Slot 237 covers bytes 3753 to 3758, six bytes.
        /// </summary>
        public static string GetCachedString237()
        {
            String t = StringTable.CachedStrings[237];
            if (t == null) return StringTable.DecodeString(237, 3753, 6);
            return t;
        }

        /// <summary>
        /// Slot 238 covers bytes 3759 to 3769, 11 bytes.
        /// </summary>
        public static string GetCachedString238()
        {
            String t = StringTable.CachedStrings[238];
            if (t == null) return StringTable.DecodeString(238, 3759, 11);
            return t;
        }

        /// <summary>
        /// Slot 239 covers bytes 3770 to 3781, 12 bytes.
        /// </summary>
        public static string GetCachedString239()
        {
            String t = StringTable.CachedStrings[239];
            if (t == null) return StringTable.DecodeString(239, 3770, 12);
            return t;
        }

        /// <summary>
        /// Slot 240 covers bytes 3782 to 3792, 11 bytes.
        /// </summary>
        public static string GetCachedString240()
        {
            String t = StringTable.CachedStrings[240];
            if (t == null) return StringTable.DecodeString(240, 3782, 11);
            return t;
        }

        /// <summary>
        /// Slot 241 covers bytes 3793 to 3804, 12 bytes.
        /// </summary>
        public static string GetCachedString241()
        {
            String t = StringTable.CachedStrings[241];
            if (t == null) return StringTable.DecodeString(241, 3793, 12);
            return t;
        }

        /// <summary>
        /// Slot 242 covers bytes 3805 to 3810, six bytes.
        /// </summary>
        public static string GetCachedString242()
        {
            String t = StringTable.CachedStrings[242];
            if (t == null) return StringTable.DecodeString(242, 3805, 6);
            return t;
        }

        /// <summary>
        /// Slot 243 covers bytes 3811 to 3816, six bytes.
        /// </summary>
        public static string GetCachedString243()
        {
            String t = StringTable.CachedStrings[243];
            if (t == null) return StringTable.DecodeString(243, 3811, 6);
            return t;
        }

        /// <summary>
        /// Slot 244 covers bytes 3817 to 3824, eight bytes.
        /// </summary>
        public static string GetCachedString244()
        {
            String t = StringTable.CachedStrings[244];
            if (t == null) return StringTable.DecodeString(244, 3817, 8);
            return t;
        }

        /// <summary>
        /// Slot 245 covers bytes 3825 to 3836, 12 bytes.
        /// </summary>
        public static string GetCachedString245()
        {
            String t = StringTable.CachedStrings[245];
            if (t == null) return StringTable.DecodeString(245, 3825, 12);
            return t;
        }

        /// <summary>
        /// Slot 246 covers bytes 3837 to 3843, seven bytes.
        /// </summary>
        public static string GetCachedString246()
        {
            String t = StringTable.CachedStrings[246];
            if (t == null) return StringTable.DecodeString(246, 3837, 7);
            return t;
        }

        /// <summary>
        /// Slot 247 covers bytes 3844 to 3858, 15 bytes.
        /// </summary>
        public static string GetCachedString247()
        {
            String t = StringTable.CachedStrings[247];
            if (t == null) return StringTable.DecodeString(247, 3844, 15);
            return t;
        }

        /// <summary>
        /// Slot 248 covers bytes 3859 to 3933, 75 bytes.
        /// </summary>
        public static string GetCachedString248()
        {
            String t = StringTable.CachedStrings[248];
            if (t == null) return StringTable.DecodeString(248, 3859, 75);
            return t;
        }

        /// <summary>
        /// Slot 249 covers bytes 3934 to 3945, 12 bytes.
        /// </summary>
        public static string GetCachedString249()
        {
            String t = StringTable.CachedStrings[249];
            if (t == null) return StringTable.DecodeString(249, 3934, 12);
            return t;
        }

        /// <summary>
        /// Slot 250 covers bytes 3946 to 3957, 12 bytes.
        /// </summary>
        public static string GetCachedString250()
        {
            String t = StringTable.CachedStrings[250];
            if (t == null) return StringTable.DecodeString(250, 3946, 12);
            return t;
        }

        /// <summary>
        /// Slot 251 covers bytes 3958 to 3969, 12 bytes.
        /// </summary>
        public static string GetCachedString251()
        {
            String t = StringTable.CachedStrings[251];
            if (t == null) return StringTable.DecodeString(251, 3958, 12);
            return t;
        }

        /// <summary>
        /// Slot 252 covers bytes 3970 to 3988, 19 bytes.
        /// </summary>
        public static string GetCachedString252()
        {
            String t = StringTable.CachedStrings[252];
            if (t == null) return StringTable.DecodeString(252, 3970, 19);
            return t;
        }

        /// <summary>
        /// Slot 253 covers bytes 3989 to 4034, 46 bytes.
        /// </summary>
        public static string GetCachedString253()
        {
            String t = StringTable.CachedStrings[253];
            if (t == null) return StringTable.DecodeString(253, 3989, 46);
            return t;
        }

        /// <summary>
        /// Slot 254 covers bytes 4035 to 4080, 46 bytes, the same length as slot 253.
        /// </summary>
        public static string GetCachedString254()
        {
            String t = StringTable.CachedStrings[254];
            if (t == null) return StringTable.DecodeString(254, 4035, 46);
            return t;
        }

        /// <summary>
        /// Slot 255 is the single byte at 4081.
        /// </summary>
        public static string GetCachedString255()
        {
            String t = StringTable.CachedStrings[255];
            if (t == null) return StringTable.DecodeString(255, 4081, 1);
            return t;
        }

        /// <summary>
        /// Slot 256 covers bytes 4082 to 4087, six bytes.
        /// </summary>
        public static string GetCachedString256()
        {
            String t = StringTable.CachedStrings[256];
            if (t == null) return StringTable.DecodeString(256, 4082, 6);
            return t;
        }

        /// <summary>
        /// Slot 257 is the single byte at 4088.
        /// </summary>
        public static string GetCachedString257()
        {
            String t = StringTable.CachedStrings[257];
            if (t == null) return StringTable.DecodeString(257, 4088, 1);
            return t;
        }

        /// <summary>
        /// Slot 258 covers bytes 4089 to 4094, six bytes.
        /// </summary>
        public static string GetCachedString258()
        {
            String t = StringTable.CachedStrings[258];
            if (t == null) return StringTable.DecodeString(258, 4089, 6);
            return t;
        }

        /// <summary>
        /// Slot 259 covers bytes 4095 to 4100, six bytes.
        /// </summary>
        public static string GetCachedString259()
        {
            String t = StringTable.CachedStrings[259];
            if (t == null) return StringTable.DecodeString(259, 4095, 6);
            return t;
        }

        /// <summary>
        /// Slot 260 is the single byte at 4101.
        /// </summary>
        public static string GetCachedString260()
        {
            String t = StringTable.CachedStrings[260];
            if (t == null) return StringTable.DecodeString(260, 4101, 1);
            return t;
        }

        /// <summary>
        /// Slot 261 covers bytes 4102 to 4107, six bytes.
        /// </summary>
        public static string GetCachedString261()
        {
            String t = StringTable.CachedStrings[261];
            if (t == null) return StringTable.DecodeString(261, 4102, 6);
            return t;
        }

        /// <summary>
        /// Slot 262 covers bytes 4108 to 4113, six bytes.
        /// </summary>
        public static string GetCachedString262()
        {
            String t = StringTable.CachedStrings[262];
            if (t == null) return StringTable.DecodeString(262, 4108, 6);
            return t;
        }

        /// <summary>
        /// Slot 263 covers bytes 4114 to 4120, seven bytes.
        /// </summary>
        public static string GetCachedString263()
        {
            String t = StringTable.CachedStrings[263];
            if (t == null) return StringTable.DecodeString(263, 4114, 7);
            return t;
        }

        /// <summary>
        /// Slot 264 covers bytes 4121 and 4122, two bytes.
        /// </summary>
        public static string GetCachedString264()
        {
            String t = StringTable.CachedStrings[264];
            if (t == null) return StringTable.DecodeString(264, 4121, 2);
            return t;
        }

        /// <summary>
        /// Slot 265 covers bytes 4123 to 4131, nine bytes.
        /// </summary>
        public static string GetCachedString265()
        {
            String t = StringTable.CachedStrings[265];
            if (t == null) return StringTable.DecodeString(265, 4123, 9);
            return t;
        }

        /// <summary>
        /// Slot 266 covers bytes 4132 to 4138, seven bytes.
        /// </summary>
        public static string GetCachedString266()
        {
            String t = StringTable.CachedStrings[266];
            if (t == null) return StringTable.DecodeString(266, 4132, 7);
            return t;
        }

        /// <summary>
        /// Slot 267 covers bytes 4139 to 4150, 12 bytes.
        /// </summary>
        public static string GetCachedString267()
        {
            String t = StringTable.CachedStrings[267];
            if (t == null) return StringTable.DecodeString(267, 4139, 12);
            return t;
        }

        /// <summary>
        /// Slot 268 covers bytes 4151 to 4156, six bytes.
        /// </summary>
        public static string GetCachedString268()
        {
            String t = StringTable.CachedStrings[268];
            if (t == null) return StringTable.DecodeString(268, 4151, 6);
            return t;
        }

        /// <summary>
        /// Slot 269 covers bytes 4157 to 4165. It opens twelve nine-byte spans in a row, through
        /// slot 280 ending at 4264.
        /// </summary>
        public static string GetCachedString269()
        {
            String t = StringTable.CachedStrings[269];
            if (t == null) return StringTable.DecodeString(269, 4157, 9);
            return t;
        }

        /// <summary>
        /// Slot 270 covers bytes 4166 to 4174, nine bytes.
        /// </summary>
        public static string GetCachedString270()
        {
            String t = StringTable.CachedStrings[270];
            if (t == null) return StringTable.DecodeString(270, 4166, 9);
            return t;
        }

        /// <summary>
        /// Slot 271 covers bytes 4175 to 4183, nine bytes.
        /// </summary>
        public static string GetCachedString271()
        {
            String t = StringTable.CachedStrings[271];
            if (t == null) return StringTable.DecodeString(271, 4175, 9);
            return t;
        }

        /// <summary>
        /// Slot 272 covers bytes 4184 to 4192, nine bytes.
        /// </summary>
        public static string GetCachedString272()
        {
            String t = StringTable.CachedStrings[272];
            if (t == null) return StringTable.DecodeString(272, 4184, 9);
            return t;
        }

        /// <summary>
        /// Slot 273 covers bytes 4193 to 4201, nine bytes.
        /// </summary>
        public static string GetCachedString273()
        {
            String t = StringTable.CachedStrings[273];
            if (t == null) return StringTable.DecodeString(273, 4193, 9);
            return t;
        }

        /// <summary>
        /// Slot 274 covers bytes 4202 to 4210, nine bytes.
        /// </summary>
        public static string GetCachedString274()
        {
            String t = StringTable.CachedStrings[274];
            if (t == null) return StringTable.DecodeString(274, 4202, 9);
            return t;
        }

        /// <summary>
        /// Slot 275 covers bytes 4211 to 4219, nine bytes.
        /// </summary>
        public static string GetCachedString275()
        {
            String t = StringTable.CachedStrings[275];
            if (t == null) return StringTable.DecodeString(275, 4211, 9);
            return t;
        }

        /// <summary>
        /// Slot 276 covers bytes 4220 to 4228, nine bytes.
        /// </summary>
        public static string GetCachedString276()
        {
            String t = StringTable.CachedStrings[276];
            if (t == null) return StringTable.DecodeString(276, 4220, 9);
            return t;
        }

        /// <summary>
        /// Slot 277 covers bytes 4229 to 4237, nine bytes.
        /// </summary>
        public static string GetCachedString277()
        {
            String t = StringTable.CachedStrings[277];
            if (t == null) return StringTable.DecodeString(277, 4229, 9);
            return t;
        }

        /// <summary>
        /// Slot 278 covers bytes 4238 to 4246, nine bytes.
        /// </summary>
        public static string GetCachedString278()
        {
            String t = StringTable.CachedStrings[278];
            if (t == null) return StringTable.DecodeString(278, 4238, 9);
            return t;
        }

        /// <summary>
        /// Slot 279 covers bytes 4247 to 4255, nine bytes.
        /// </summary>
        public static string GetCachedString279()
        {
            String t = StringTable.CachedStrings[279];
            if (t == null) return StringTable.DecodeString(279, 4247, 9);
            return t;
        }

        /// <summary>
        /// Slot 280 covers bytes 4256 to 4264, the last of the nine-byte run.
        /// </summary>
        public static string GetCachedString280()
        {
            String t = StringTable.CachedStrings[280];
            if (t == null) return StringTable.DecodeString(280, 4256, 9);
            return t;
        }

        /// <summary>
        /// Slot 281 covers bytes 4265 to 4271, seven bytes.
        /// </summary>
        public static string GetCachedString281()
        {
            String t = StringTable.CachedStrings[281];
            if (t == null) return StringTable.DecodeString(281, 4265, 7);
            return t;
        }

        /// <summary>
        /// Slot 282 covers bytes 4272 to 4275, four bytes.
        /// </summary>
        public static string GetCachedString282()
        {
            String t = StringTable.CachedStrings[282];
            if (t == null) return StringTable.DecodeString(282, 4272, 4);
            return t;
        }

        /// <summary>
        /// Slot 283 covers bytes 4276 to 4279, four bytes.
        /// </summary>
        public static string GetCachedString283()
        {
            String t = StringTable.CachedStrings[283];
            if (t == null) return StringTable.DecodeString(283, 4276, 4);
            return t;
        }

        /// <summary>
        /// Slot 284 covers bytes 4280 to 4282, three bytes.
        /// </summary>
        public static string GetCachedString284()
        {
            String t = StringTable.CachedStrings[284];
            if (t == null) return StringTable.DecodeString(284, 4280, 3);
            return t;
        }

        /// <summary>
        /// Slot 285 covers bytes 4283 to 4288, six bytes.
        /// </summary>
        public static string GetCachedString285()
        {
            String t = StringTable.CachedStrings[285];
            if (t == null) return StringTable.DecodeString(285, 4283, 6);
            return t;
        }

        /// <summary>
        /// Slot 286 covers bytes 4289 to 4291, three bytes.
        /// </summary>
        public static string GetCachedString286()
        {
            String t = StringTable.CachedStrings[286];
            if (t == null) return StringTable.DecodeString(286, 4289, 3);
            return t;
        }

        /// <summary>
        /// Slot 287 covers bytes 4292 to 4297, six bytes.
        /// </summary>
        public static string GetCachedString287()
        {
            String t = StringTable.CachedStrings[287];
            if (t == null) return StringTable.DecodeString(287, 4292, 6);
            return t;
        }

        /// <summary>
        /// Slot 288 covers bytes 4298 to 4300, three bytes.
        /// </summary>
        public static string GetCachedString288()
        {
            String t = StringTable.CachedStrings[288];
            if (t == null) return StringTable.DecodeString(288, 4298, 3);
            return t;
        }

        /// <summary>
        /// Slot 289 covers bytes 4301 to 4309, nine bytes.
        /// </summary>
        public static string GetCachedString289()
        {
            String t = StringTable.CachedStrings[289];
            if (t == null) return StringTable.DecodeString(289, 4301, 9);
            return t;
        }

        /// <summary>
        /// Slot 290 covers bytes 4310 to 4312, three bytes.
        /// </summary>
        public static string GetCachedString290()
        {
            String t = StringTable.CachedStrings[290];
            if (t == null) return StringTable.DecodeString(290, 4310, 3);
            return t;
        }

        /// <summary>
        /// Slot 291 covers bytes 4313 to 4321, nine bytes.
        /// </summary>
        public static string GetCachedString291()
        {
            String t = StringTable.CachedStrings[291];
            if (t == null) return StringTable.DecodeString(291, 4313, 9);
            return t;
        }

        /// <summary>
        /// Slot 292 covers bytes 4322 to 4330, nine bytes.
        /// </summary>
        public static string GetCachedString292()
        {
            String t = StringTable.CachedStrings[292];
            if (t == null) return StringTable.DecodeString(292, 4322, 9);
            return t;
        }

        /// <summary>
        /// Slot 293 covers bytes 4331 to 4345, 15 bytes.
        /// </summary>
        public static string GetCachedString293()
        {
            String t = StringTable.CachedStrings[293];
            if (t == null) return StringTable.DecodeString(293, 4331, 15);
            return t;
        }

        /// <summary>
        /// Slot 294 covers bytes 4346 to 4350, five bytes.
        /// </summary>
        public static string GetCachedString294()
        {
            String t = StringTable.CachedStrings[294];
            if (t == null) return StringTable.DecodeString(294, 4346, 5);
            return t;
        }

        /// <summary>
        /// Slot 295 covers bytes 4351 to 4395, 45 bytes.
        /// </summary>
        public static string GetCachedString295()
        {
            String t = StringTable.CachedStrings[295];
            if (t == null) return StringTable.DecodeString(295, 4351, 45);
            return t;
        }

        /// <summary>
        /// Slot 296 covers bytes 4396 to 4403, eight bytes.
        /// </summary>
        public static string GetCachedString296()
        {
            String t = StringTable.CachedStrings[296];
            if (t == null) return StringTable.DecodeString(296, 4396, 8);
            return t;
        }

        /// <summary>
        /// Slot 297 covers bytes 4404 to 4415, 12 bytes.
        /// </summary>
        public static string GetCachedString297()
        {
            String t = StringTable.CachedStrings[297];
            if (t == null) return StringTable.DecodeString(297, 4404, 12);
            return t;
        }

        /// <summary>
        /// Slot 298 covers bytes 4416 to 4426, 11 bytes.
        /// </summary>
        public static string GetCachedString298()
        {
            String t = StringTable.CachedStrings[298];
            if (t == null) return StringTable.DecodeString(298, 4416, 11);
            return t;
        }

        /// <summary>
        /// Slot 299 covers bytes 4427 to 4435, nine bytes.
        /// </summary>
        public static string GetCachedString299()
        {
            String t = StringTable.CachedStrings[299];
            if (t == null) return StringTable.DecodeString(299, 4427, 9);
            return t;
        }

        /// <summary>
        /// Slot 300 covers bytes 4436 to 4456, 21 bytes.
        /// </summary>
        public static string GetCachedString300()
        {
            String t = StringTable.CachedStrings[300];
            if (t == null) return StringTable.DecodeString(300, 4436, 21);
            return t;
        }

        /// <summary>
        /// Slot 301 covers bytes 4457 to 4470, 14 bytes.
        /// </summary>
        public static string GetCachedString301()
        {
            String t = StringTable.CachedStrings[301];
            if (t == null) return StringTable.DecodeString(301, 4457, 14);
            return t;
        }

        /// <summary>
        /// Slot 302 covers bytes 4471 to 4482, 12 bytes.
        /// </summary>
        public static string GetCachedString302()
        {
            String t = StringTable.CachedStrings[302];
            if (t == null) return StringTable.DecodeString(302, 4471, 12);
            return t;
        }

        /// <summary>
        /// Slot 303 covers bytes 4483 to 4515, 33 bytes.
        /// </summary>
        public static string GetCachedString303()
        {
            String t = StringTable.CachedStrings[303];
            if (t == null) return StringTable.DecodeString(303, 4483, 33);
            return t;
        }

        /// <summary>
        /// Slot 304 covers bytes 4516 to 4520, five bytes.
        /// </summary>
        public static string GetCachedString304()
        {
            String t = StringTable.CachedStrings[304];
            if (t == null) return StringTable.DecodeString(304, 4516, 5);
            return t;
        }

        /// <summary>
        /// Slot 305 covers bytes 4521 to 4559, 39 bytes.
        /// </summary>
        public static string GetCachedString305()
        {
            String t = StringTable.CachedStrings[305];
            if (t == null) return StringTable.DecodeString(305, 4521, 39);
            return t;
        }

        /// <summary>
        /// Slot 306 covers bytes 4560 to 4567, eight bytes.
        /// </summary>
        public static string GetCachedString306()
        {
            String t = StringTable.CachedStrings[306];
            if (t == null) return StringTable.DecodeString(306, 4560, 8);
            return t;
        }

        /// <summary>
        /// Slot 307 covers bytes 4568 to 4585, 18 bytes.
        /// </summary>
        public static string GetCachedString307()
        {
            String t = StringTable.CachedStrings[307];
            if (t == null) return StringTable.DecodeString(307, 4568, 18);
            return t;
        }

        /// <summary>
        /// Slot 308 covers bytes 4586 to 4596, 11 bytes.
        /// </summary>
        public static string GetCachedString308()
        {
            String t = StringTable.CachedStrings[308];
            if (t == null) return StringTable.DecodeString(308, 4586, 11);
            return t;
        }

        /// <summary>
        /// Slot 309 covers bytes 4597 to 4617, 21 bytes.
        /// </summary>
        public static string GetCachedString309()
        {
            String t = StringTable.CachedStrings[309];
            if (t == null) return StringTable.DecodeString(309, 4597, 21);
            return t;
        }

        /// <summary>
        /// Slot 310 covers bytes 4618 to 4623, six bytes.
        /// </summary>
        public static string GetCachedString310()
        {
            String t = StringTable.CachedStrings[310];
            if (t == null) return StringTable.DecodeString(310, 4618, 6);
            return t;
        }

        /// <summary>
        /// Slot 311 covers bytes 4624 to 4636, 13 bytes.
        /// </summary>
        public static string GetCachedString311()
        {
            String t = StringTable.CachedStrings[311];
            if (t == null) return StringTable.DecodeString(311, 4624, 13);
            return t;
        }

        /// <summary>
        /// Slot 312 covers bytes 4637 and 4638. It starts four two-byte spans in a row ending at
        /// 4644.
        /// </summary>
        public static string GetCachedString312()
        {
            String t = StringTable.CachedStrings[312];
            if (t == null) return StringTable.DecodeString(312, 4637, 2);
            return t;
        }

        /// <summary>
        /// Slot 313 covers bytes 4639 and 4640, two bytes.
        /// </summary>
        public static string GetCachedString313()
        {
            String t = StringTable.CachedStrings[313];
            if (t == null) return StringTable.DecodeString(313, 4639, 2);
            return t;
        }

        /// <summary>
        /// Slot 314 covers bytes 4641 and 4642, two bytes.
        /// </summary>
        public static string GetCachedString314()
        {
            String t = StringTable.CachedStrings[314];
            if (t == null) return StringTable.DecodeString(314, 4641, 2);
            return t;
        }

        /// <summary>
        /// Slot 315 covers bytes 4643 and 4644, two bytes.
        /// </summary>
        public static string GetCachedString315()
        {
            String t = StringTable.CachedStrings[315];
            if (t == null) return StringTable.DecodeString(315, 4643, 2);
            return t;
        }

        /// <summary>
        /// Slot 316 covers bytes 4645 to 4652, eight bytes.
        /// </summary>
        public static string GetCachedString316()
        {
            String t = StringTable.CachedStrings[316];
            if (t == null) return StringTable.DecodeString(316, 4645, 8);
            return t;
        }

        /// <summary>
        /// Slot 317 covers bytes 4653 and 4654, two bytes.
        /// </summary>
        public static string GetCachedString317()
        {
            String t = StringTable.CachedStrings[317];
            if (t == null) return StringTable.DecodeString(317, 4653, 2);
            return t;
        }

        /// <summary>
        /// Slot 318 covers bytes 4655 to 4662, eight bytes.
        /// </summary>
        public static string GetCachedString318()
        {
            String t = StringTable.CachedStrings[318];
            if (t == null) return StringTable.DecodeString(318, 4655, 8);
            return t;
        }

        /// <summary>
        /// Slot 319 covers bytes 4663 to 4670, eight bytes.
        /// </summary>
        public static string GetCachedString319()
        {
            String t = StringTable.CachedStrings[319];
            if (t == null) return StringTable.DecodeString(319, 4663, 8);
            return t;
        }

        /// <summary>
        /// Slot 320 covers bytes 4671 to 4686, 16 bytes.
        /// </summary>
        public static string GetCachedString320()
        {
            String t = StringTable.CachedStrings[320];
            if (t == null) return StringTable.DecodeString(320, 4671, 16);
            return t;
        }

        /// <summary>
        /// Slot 321 covers bytes 4687 to 4690, four bytes.
        /// </summary>
        public static string GetCachedString321()
        {
            String t = StringTable.CachedStrings[321];
            if (t == null) return StringTable.DecodeString(321, 4687, 4);
            return t;
        }

        /// <summary>
        /// Slot 322 covers bytes 4691 to 4702, 12 bytes.
        /// </summary>
        public static string GetCachedString322()
        {
            String t = StringTable.CachedStrings[322];
            if (t == null) return StringTable.DecodeString(322, 4691, 12);
            return t;
        }

        /// <summary>
        /// Slot 323 covers bytes 4703 to 4714, 12 bytes.
        /// </summary>
        public static string GetCachedString323()
        {
            String t = StringTable.CachedStrings[323];
            if (t == null) return StringTable.DecodeString(323, 4703, 12);
            return t;
        }

        /// <summary>
        /// Slot 324 covers bytes 4715 to 4720, six bytes.
        /// </summary>
        public static string GetCachedString324()
        {
            String t = StringTable.CachedStrings[324];
            if (t == null) return StringTable.DecodeString(324, 4715, 6);
            return t;
        }

        /// <summary>
        /// Slot 325 covers bytes 4721 to 4731, 11 bytes.
        /// </summary>
        public static string GetCachedString325()
        {
            String t = StringTable.CachedStrings[325];
            if (t == null) return StringTable.DecodeString(325, 4721, 11);
            return t;
        }

        /// <summary>
        /// Slot 326 covers bytes 4732 to 4746, 15 bytes.
        /// </summary>
        public static string GetCachedString326()
        {
            String t = StringTable.CachedStrings[326];
            if (t == null) return StringTable.DecodeString(326, 4732, 15);
            return t;
        }

        /// <summary>
        /// Slot 327 covers bytes 4747 to 4830, 84 bytes.
        /// </summary>
        public static string GetCachedString327()
        {
            String t = StringTable.CachedStrings[327];
            if (t == null) return StringTable.DecodeString(327, 4747, 84);
            return t;
        }

        /// <summary>
        /// Slot 328 covers bytes 4831 to 4837, seven bytes.
        /// </summary>
        public static string GetCachedString328()
        {
            String t = StringTable.CachedStrings[328];
            if (t == null) return StringTable.DecodeString(328, 4831, 7);
            return t;
        }

        /// <summary>
        /// Slot 329 covers bytes 4838 to 4853, 16 bytes.
        /// </summary>
        public static string GetCachedString329()
        {
            String t = StringTable.CachedStrings[329];
            if (t == null) return StringTable.DecodeString(329, 4838, 16);
            return t;
        }

        /// <summary>
        /// Slot 330 covers bytes 4854 to 4869, 16 bytes.
        /// </summary>
        public static string GetCachedString330()
        {
            String t = StringTable.CachedStrings[330];
            if (t == null) return StringTable.DecodeString(330, 4854, 16);
            return t;
        }

        /// <summary>
        /// Slot 331 covers bytes 4870 to 4886, 17 bytes.
        /// </summary>
        public static string GetCachedString331()
        {
            String t = StringTable.CachedStrings[331];
            if (t == null) return StringTable.DecodeString(331, 4870, 17);
            return t;
        }

        /// <summary>
        /// Slot 332 covers bytes 4887 to 4909, 23 bytes.
        /// </summary>
        public static string GetCachedString332()
        {
            String t = StringTable.CachedStrings[332];
            if (t == null) return StringTable.DecodeString(332, 4887, 23);
            return t;
        }

        /// <summary>
        /// Slot 333 covers bytes 4910 to 4922, 13 bytes.
        /// </summary>
        public static string GetCachedString333()
        {
            String t = StringTable.CachedStrings[333];
            if (t == null) return StringTable.DecodeString(333, 4910, 13);
            return t;
        }

        /// <summary>
        /// Slot 334 covers bytes 4923 to 4930, eight bytes.
        /// </summary>
        public static string GetCachedString334()
        {
            String t = StringTable.CachedStrings[334];
            if (t == null) return StringTable.DecodeString(334, 4923, 8);
            return t;
        }

        /// <summary>
        /// Slot 335 covers bytes 4931 to 4941, 11 bytes.
        /// </summary>
        public static string GetCachedString335()
        {
            String t = StringTable.CachedStrings[335];
            if (t == null) return StringTable.DecodeString(335, 4931, 11);
            return t;
        }

        /// <summary>
        /// Slot 336 covers bytes 4942 to 4946, five bytes.
        /// </summary>
        public static string GetCachedString336()
        {
            String t = StringTable.CachedStrings[336];
            if (t == null) return StringTable.DecodeString(336, 4942, 5);
            return t;
        }

        /// <summary>
        /// Slot 337 covers bytes 4947 to 4954, eight bytes.
        /// </summary>
        public static string GetCachedString337()
        {
            String t = StringTable.CachedStrings[337];
            if (t == null) return StringTable.DecodeString(337, 4947, 8);
            return t;
        }

        /// <summary>
        /// Slot 338 covers bytes 4955 to 4958, four bytes.
        /// </summary>
        public static string GetCachedString338()
        {
            String t = StringTable.CachedStrings[338];
            if (t == null) return StringTable.DecodeString(338, 4955, 4);
            return t;
        }

        /// <summary>
        /// Slot 339 covers bytes 4959 to 4963, five bytes.
        /// </summary>
        public static string GetCachedString339()
        {
            String t = StringTable.CachedStrings[339];
            if (t == null) return StringTable.DecodeString(339, 4959, 5);
            return t;
        }

        /// <summary>
        /// Slot 340 covers bytes 4964 to 4971. From here the lengths alternate 8, 4, 8, 4 up to
        /// byte 4999.
        /// </summary>
        public static string GetCachedString340()
        {
            String t = StringTable.CachedStrings[340];
            if (t == null) return StringTable.DecodeString(340, 4964, 8);
            return t;
        }

        /// <summary>
        /// Slot 341 covers bytes 4972 to 4975, four bytes.
        /// </summary>
        public static string GetCachedString341()
        {
            String t = StringTable.CachedStrings[341];
            if (t == null) return StringTable.DecodeString(341, 4972, 4);
            return t;
        }

        /// <summary>
        /// Slot 342 covers bytes 4976 to 4983, eight bytes.
        /// </summary>
        public static string GetCachedString342()
        {
            String t = StringTable.CachedStrings[342];
            if (t == null) return StringTable.DecodeString(342, 4976, 8);
            return t;
        }

        /// <summary>
        /// Slot 343 covers bytes 4984 to 4987, four bytes.
        /// </summary>
        public static string GetCachedString343()
        {
            String t = StringTable.CachedStrings[343];
            if (t == null) return StringTable.DecodeString(343, 4984, 4);
            return t;
        }

        /// <summary>
        /// Slot 344 covers bytes 4988 to 4995, eight bytes.
        /// </summary>
        public static string GetCachedString344()
        {
            String t = StringTable.CachedStrings[344];
            if (t == null) return StringTable.DecodeString(344, 4988, 8);
            return t;
        }

        /// <summary>
        /// Slot 345 covers bytes 4996 to 4999, four bytes.
        /// </summary>
        public static string GetCachedString345()
        {
            String t = StringTable.CachedStrings[345];
            if (t == null) return StringTable.DecodeString(345, 4996, 4);
            return t;
        }

        /// <summary>
        /// Slot 346 covers bytes 5000 to 5011, 12 bytes.
        /// </summary>
        public static string GetCachedString346()
        {
            String t = StringTable.CachedStrings[346];
            if (t == null) return StringTable.DecodeString(346, 5000, 12);
            return t;
        }

        /// <summary>
        /// Slot 347 covers bytes 5012 to 5018, seven bytes.
        /// </summary>
        public static string GetCachedString347()
        {
            String t = StringTable.CachedStrings[347];
            if (t == null) return StringTable.DecodeString(347, 5012, 7);
            return t;
        }

        /// <summary>
        /// Slot 348 covers bytes 5019 to 5028, ten bytes.
        /// </summary>
        public static string GetCachedString348()
        {
            String t = StringTable.CachedStrings[348];
            if (t == null) return StringTable.DecodeString(348, 5019, 10);
            return t;
        }

        /// <summary>
        /// Slot 349 covers bytes 5029 to 5040, 12 bytes.
        /// </summary>
        public static string GetCachedString349()
        {
            String t = StringTable.CachedStrings[349];
            if (t == null) return StringTable.DecodeString(349, 5029, 12);
            return t;
        }

        /// <summary>
        /// Slot 350 covers bytes 5041 to 5051, 11 bytes. It is the last span, so 5041 plus 11 gives
        /// the 5052-byte minimum for EncodedData, and index 350 gives the 351-slot minimum for
        /// CachedStrings.
        /// </summary>
        public static string GetCachedString350()
        {
            // This is the highest index read, so a CachedStrings shorter than 351 entries fails
            // here first with IndexOutOfRangeException.
            String t = StringTable.CachedStrings[350];
            // Adding a string means appending its bytes at offset 5052 and giving it slot 351, so
            // no existing offset has to change.
            if (t == null) return StringTable.DecodeString(350, 5041, 11);
            return t;
        }
    }
}
