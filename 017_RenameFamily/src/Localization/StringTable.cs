/*
 * Holds the program's UI and rule strings as one byte table that the static constructor restores
 * in place, XORing each byte with its own index and with 170. Each accessor returns the string
 * cached in its own slot of DecodedCache, or calls Decode once to read its UTF-8 slice of the
 * table and store it. The slices sit end to end in accessor order, and the last one ends at the
 * table's final byte. The table and the cache are shared mutable statics. Every accessor depends
 * on the constructor having run first, which the runtime guarantees before any static member is
 * used.
 */
using System.Text;

namespace RenameFamily
{
    internal class StringTable
    {
        /// <summary>
        /// After the static constructor finishes, this holds the restored bytes, not the literal
        /// values written below, and Decode reads only that restored form.
        /// </summary>
        internal static byte[] EncodedBytes;
        /// <summary>
        /// One slot per accessor, indexed 0 to 54. A null slot means that string has not been
        /// decoded yet.
        /// </summary>
        internal static string[] DecodedCache;

        static StringTable()
        {
            // The size must be one more than the highest accessor index. An accessor using slot 55
            // would throw IndexOutOfRangeException.
            DecodedCache = new string[55];
            // There are 1098 bytes, and the accessors' slices cover them exactly. Each offset is
            // the previous offset plus the previous length, and the last slice runs from 1090 for
            // 8 bytes, ending at 1098. Changing any length means shifting every later offset.
            EncodedBytes = new byte[]
            {
                214, 255, 192, 192, 221, 143, 201, 193, 199, 206, 197, 207, 210, 135, 202, 202, 154, 215, 215, 215, 217, 218, 206, 157, 215, 203, 217, 194, 194, 196, 154, 149,
                201, 231, 231, 250, 235, 175, 248, 229, 235, 240, 160, 246, 239, 233, 224, 234, 237, 187, 249, 247, 250, 191, 238, 232, 252, 179, 228, 249, 243, 183, 247, 250,
                135, 134, 137, 135, 138, 207, 141, 138, 131, 138, 142, 207, 178, 143, 141, 134, 145, 149, 157, 138, 141, 171, 133, 141, 151, 128, 149, 146, 130, 158, 155, 155,
                154, 185, 167, 185, 171, 189, 184, 180, 135, 173, 180, 164, 180, 231, 165, 229, 180, 190, 175, 249, 176, 190, 177, 184, 242, 188, 162, 241, 183, 247, 186, 176,
                93, 11, 91, 64, 84, 74, 12, 75, 75, 81, 83, 85, 8, 115, 76, 76, 73, 27, 76, 64, 78, 90, 28, 94, 83, 93, 94, 94, 66, 23, 86, 80,
                42, 111, 125, 121, 98, 102, 111, 108, 118, 102, 100, 47, 33, 32, 36, 102, 117, 117, 108, 120, 119, 113, 111, 61, 113, 123, 113, 99, 119, 116, 96, 112,
                24, 24, 72, 59, 11, 25, 5, 25, 66, 7, 15, 4, 21, 71, 10, 10, 14, 91, 25, 21, 18, 16, 11, 93, 27, 29, 80, 31, 23, 26, 17, 6,
                100, 31, 32, 44, 110, 41, 45, 32, 43, 47, 57, 97, 40, 38, 41, 32, 122, 124, 127, 121, 55, 44, 124, 60, 62, 33, 53, 48, 50, 46, 116, 60,
                196, 139, 221, 218, 203, 129, 248, 197, 199, 131, 212, 216, 214, 194, 132, 203, 219, 214, 221, 153, 153, 152, 156, 212, 193, 147, 209, 221, 196, 210, 213, 209,
                243, 171, 225, 231, 174, 250, 255, 232, 162, 234, 238, 161, 242, 239, 237, 246, 186, 253, 249, 244, 247, 243, 229, 179, 192, 246, 254, 240, 251, 242, 180, 211,
                139, 134, 129, 133, 151, 189, 137, 155, 139, 151, 192, 133, 143, 131, 196, 139, 149, 143, 216, 152, 157, 156, 153, 141, 134, 211, 132, 153, 147, 215, 151, 157,
                171, 165, 175, 172, 224, 245, 236, 246, 226, 151, 168, 164, 230, 161, 165, 168, 179, 183, 161, 249, 189, 176, 169, 177, 182, 243, 190, 190, 162, 247, 182, 176,
                10, 89, 77, 71, 79, 66, 73, 73, 2, 87, 79, 1, 1, 0, 30, 5, 110, 83, 93, 25, 74, 70, 76, 88, 18, 80, 95, 68, 90, 83, 20, 91,
                101, 127, 40, 107, 107, 47, 126, 104, 108, 98, 109, 100, 98, 39, 112, 106, 58, 60, 76, 113, 119, 108, 60, 120, 126, 118, 125, 116, 120, 99, 52, 118,
                11, 5, 6, 6, 26, 79, 25, 30, 7, 67, 20, 9, 3, 71, 0, 16, 10, 23, 17, 26, 31, 11, 25, 25, 82, 7, 9, 1, 19, 89, 32, 29,
                47, 107, 60, 48, 62, 42, 108, 46, 45, 54, 44, 37, 102, 41, 43, 49, 122, 57, 61, 121, 58, 42, 44, 49, 59, 48, 49, 37, 51, 51, 110, 117,
                138, 200, 199, 220, 194, 203, 140, 195, 205, 215, 128, 195, 195, 135, 199, 205, 219, 213, 223, 220, 218, 145, 156, 222, 221, 198, 220, 213, 150, 217, 219, 193,
                170, 233, 237, 169, 237, 231, 237, 227, 229, 230, 228, 187, 166, 211, 236, 236, 249, 240, 246, 252, 237, 236, 188, 254, 253, 230, 252, 245, 182, 249, 251, 225,
                202, 137, 141, 201, 141, 135, 141, 131, 133, 134, 132, 219, 198, 147, 140, 140, 137, 219, 140, 128, 142, 154, 220, 149, 147, 128, 208, 159, 153, 215, 167, 129,
                184, 190, 171, 189, 187, 189, 169, 237, 174, 162, 185, 164, 180, 233, 144, 173, 179, 184, 179, 183, 187, 172, 175, 253, 191, 166, 163, 165, 246, 181, 177, 245,
                77, 89, 77, 72, 90, 74, 94, 13, 86, 75, 65, 79, 6, 11, 4, 81, 82, 94, 24, 77, 86, 86, 95, 86, 92, 86, 67, 66, 22, 88, 82, 21,
                126, 99, 109, 41, 97, 123, 100, 104, 112, 35, 108, 96, 127, 98, 118, 118, 52, 79, 112, 112, 125, 116, 114, 120, 97, 96, 48, 114, 121, 98, 120, 113,
                74, 5, 7, 29, 78, 13, 9, 77, 1, 11, 1, 15, 1, 2, 0, 95, 90, 52, 8, 28, 16, 95, 29, 93, 32, 22, 6, 24, 2, 87, 4, 7,
                37, 33, 45, 42, 58, 111, 42, 36, 48, 48, 52, 111, 21, 34, 40, 32, 57, 47, 120, 56, 48, 127, 57, 49, 55, 62, 53, 63, 34, 119, 32, 58,
                138, 217, 205, 199, 207, 194, 201, 236, 130, 208, 217, 210, 210, 194, 201, 133, 220, 218, 213, 208, 210, 198, 156, 222, 211, 221, 222, 222, 194, 151, 214, 208,
                170, 249, 237, 231, 239, 226, 233, 233, 172, 211, 225, 243, 231, 234, 225, 241, 255, 233, 217, 233, 238, 243, 245, 248, 225, 179, 228, 254, 213, 226, 230, 231,
                143, 133, 156, 167, 139, 152, 187, 140, 139, 151, 137, 143, 129, 199, 130, 138, 136, 219, 170, 156, 136, 150, 136, 211, 220, 221, 179, 153, 151, 153, 147, 144,
                185, 235, 169, 185, 190, 163, 165, 168, 166, 237, 148, 169, 175, 180, 228, 160, 182, 190, 181, 188, 176, 171, 252, 179, 189, 164, 240, 164, 165, 178, 167, 245,
                94, 67, 77, 9, 64, 74, 91, 13, 86, 90, 80, 68, 6, 0, 3, 11, 21, 105, 93, 87, 95, 82, 89, 123, 83, 94, 89, 93, 79, 12, 98, 4,
                36, 61, 38, 57, 32, 63, 55, 110, 109, 110, 112, 110, 104, 98, 106, 113, 53, 110, 113, 54, 108, 122, 114, 124, 127, 118, 118, 112, 123, 126, 120, 108,
                29, 2, 6, 13, 1, 24, 66, 21, 3, 14, 12, 54, 15, 3, 16, 13, 62, 30, 30, 24, 11, 19, 8, 93, 38, 27, 25, 18, 29, 25, 17, 6,
                57, 107, 114, 105, 43, 33, 56, 40, 48, 99, 33, 97, 53, 46, 62, 32, 118, 123, 62, 54, 44, 127, 57, 37, 51, 62, 32, 61, 51, 119, 109, 101,
                154, 139, 197, 196, 128, 143, 193, 216, 209, 215, 128, 195, 195, 135, 195, 215, 223, 218, 204, 220, 204, 159, 200, 213, 211, 221, 144, 129, 152, 243, 209, 197,
                254, 227, 192, 236, 231, 232, 228, 249, 206, 230, 238, 230, 242, 239, 192, 236, 251, 246, 253, 237, 251, 237, 221, 239, 247, 242, 198, 254, 250, 226, 249, 240,
                215, 199, 161, 135, 157, 155, 141, 131, 129, 134
            };
            // The key depends on position: index 0 uses 0^170 = 170, and index 1 uses 1^170 = 171.
            // Inserting or removing a byte therefore changes the key of every later byte, so
            // everything after that point must be re-encoded.
            for (int i = 0; i < EncodedBytes.Length; i++)
                EncodedBytes[i] = (byte)(EncodedBytes[i] ^ i ^ 170);
        }

        /// <summary>
        /// The length is a byte count, not a character count, so a slice that holds multi-byte
        /// UTF-8 characters yields a shorter string. A slice that cuts a multi-byte sequence in
        /// half decodes to replacement characters.
        /// </summary>
        private static string Decode(int index, int offset, int length)
        {
            string text = Encoding.UTF8.GetString(EncodedBytes, offset, length);
            // Storing the result lets the ?? in later calls skip decoding. If two threads make the
            // first call at the same time, both decode the same bytes and the last write wins.
            DecodedCache[index] = text;
            return text;
        }

        /// <summary>
        /// Every accessor follows this pattern: return the cached slot if it is non-null, otherwise
        /// decode. This one reads 1 byte at offset 0, so the next slice starts at offset 1.
        /// </summary>
        public static string LocalizedText00() => DecodedCache[0] ?? Decode(0, 0, 1);
        /// <summary>
        /// The window shows this when a result has neither a snapshot nor an error.
        /// </summary>
        public static string UnknownErrorText() => DecodedCache[1] ?? Decode(1, 1, 75);
        /// <summary>
        /// DimensionRules uses this in two places: at index 5 of its Priority ranking and in
        /// RepeatsTotalThickness.
        /// </summary>
        public static string TotalThicknessName() => DecodedCache[2] ?? Decode(2, 76, 9);
        public static string LocalizedText03() => DecodedCache[3] ?? Decode(3, 85, 4);
        public static string LocalizedText04() => DecodedCache[4] ?? Decode(4, 89, 15);
        /// <summary>
        /// The window compares this with result.Error using string ==, which compares by value. The
        /// handler must produce exactly this text for OK to close the window silently.
        /// </summary>
        public static string CancelledErrorText() => DecodedCache[5] ?? Decode(5, 104, 37);
        public static string LocalizedText06() => DecodedCache[6] ?? Decode(6, 141, 31);
        public static string LocalizedText07() => DecodedCache[7] ?? Decode(7, 172, 1);
        public static string LocalizedText08() => DecodedCache[8] ?? Decode(8, 173, 52);
        public static string LocalizedText09() => DecodedCache[9] ?? Decode(9, 225, 17);
        public static string LocalizedText10() => DecodedCache[10] ?? Decode(10, 242, 20);
        public static string LocalizedText11() => DecodedCache[11] ?? Decode(11, 262, 15);
        public static string LocalizedText12() => DecodedCache[12] ?? Decode(12, 277, 35);
        public static string LocalizedText13() => DecodedCache[13] ?? Decode(13, 312, 13);
        public static string LocalizedText14() => DecodedCache[14] ?? Decode(14, 325, 31);
        public static string LocalizedText15() => DecodedCache[15] ?? Decode(15, 356, 1);
        public static string LocalizedText16() => DecodedCache[16] ?? Decode(16, 357, 2);
        public static string LocalizedText17() => DecodedCache[17] ?? Decode(17, 359, 2);
        public static string LocalizedText18() => DecodedCache[18] ?? Decode(18, 361, 36);
        public static string LocalizedText19() => DecodedCache[19] ?? Decode(19, 397, 3);
        public static string LocalizedText20() => DecodedCache[20] ?? Decode(20, 400, 34);
        public static string LocalizedText21() => DecodedCache[21] ?? Decode(21, 434, 44);
        public static string LocalizedText22() => DecodedCache[22] ?? Decode(22, 478, 34);
        public static string LocalizedText23() => DecodedCache[23] ?? Decode(23, 512, 22);
        public static string LocalizedText24() => DecodedCache[24] ?? Decode(24, 534, 23);
        public static string LocalizedText25() => DecodedCache[25] ?? Decode(25, 557, 65);
        public static string LocalizedText26() => DecodedCache[26] ?? Decode(26, 622, 31);
        public static string LocalizedText27() => DecodedCache[27] ?? Decode(27, 653, 36);
        public static string LocalizedText28() => DecodedCache[28] ?? Decode(28, 689, 32);
        public static string LocalizedText29() => DecodedCache[29] ?? Decode(29, 721, 27);
        public static string LocalizedText30() => DecodedCache[30] ?? Decode(30, 748, 27);
        /// <summary>
        /// The window uses this as the tooltip on the new-family box when the snapshot forbids
        /// renaming the family.
        /// </summary>
        public static string FamilyRenameDisabledTip() => DecodedCache[31] ?? Decode(31, 775, 34);
        /// <summary>
        /// Slots 32 to 35 fill the four header cells of row 0 in the dimension grid, in column
        /// order.
        /// </summary>
        public static string HeaderName() => DecodedCache[32] ?? Decode(32, 809, 9);
        public static string HeaderScope() => DecodedCache[33] ?? Decode(33, 818, 10);
        public static string HeaderValue() => DecodedCache[34] ?? Decode(34, 828, 7);
        public static string HeaderLast() => DecodedCache[35] ?? Decode(35, 835, 3);
        /// <summary>
        /// Shown in muted colour while a submitted request is pending.
        /// </summary>
        public static string RenamingMessage() => DecodedCache[36] ?? Decode(36, 838, 20);
        public static string RenamedMessage() => DecodedCache[37] ?? Decode(37, 858, 16);
        /// <summary>
        /// The window wraps the new type name between this prefix and DuplicatedSuffix after a
        /// successful duplicate.
        /// </summary>
        public static string DuplicatedPrefix() => DecodedCache[38] ?? Decode(38, 874, 36);
        public static string DuplicatedSuffix() => DecodedCache[39] ?? Decode(39, 910, 2);
        public static string ComponentUri() => DecodedCache[40] ?? Decode(40, 912, 59);
        /// <summary>
        /// This name ranks first in DimensionRules.Priority and also counts as a repeat in
        /// RepeatsTotalThickness.
        /// </summary>
        public static string ThicknessNameA() => DecodedCache[41] ?? Decode(41, 971, 5);
        /// <summary>
        /// Appears only in RepeatsTotalThickness, so it gets no priority rank.
        /// </summary>
        public static string ThicknessNameB() => DecodedCache[42] ?? Decode(42, 976, 17);
        /// <summary>
        /// NextTypeName puts this single byte between the base name and the number.
        /// </summary>
        public static string CopySuffixSeparator() => DecodedCache[43] ?? Decode(43, 993, 1);
        /// <summary>
        /// Check appends this to a dimension name whose value is null.
        /// </summary>
        public static string MissingValueSuffix() => DecodedCache[44] ?? Decode(44, 994, 35);
        /// <summary>
        /// Check appends this to a dimension name whose value is zero, negative or NaN.
        /// </summary>
        public static string NonPositiveSuffix() => DecodedCache[45] ?? Decode(45, 1029, 24);
        /// <summary>
        /// PriorityNameOne to PriorityNameSix fill Priority indices 1 to 4, 6 and 7, around the two
        /// thickness names.
        /// </summary>
        public static string PriorityNameOne() => DecodedCache[46] ?? Decode(46, 1053, 5);
        public static string PriorityNameTwo() => DecodedCache[47] ?? Decode(47, 1058, 6);
        public static string PriorityNameThree() => DecodedCache[48] ?? Decode(48, 1064, 6);
        public static string PriorityNameFour() => DecodedCache[49] ?? Decode(49, 1070, 8);
        public static string PriorityNameFive() => DecodedCache[50] ?? Decode(50, 1078, 4);
        public static string PriorityNameSix() => DecodedCache[51] ?? Decode(51, 1082, 6);
        public static string LocalizedText52() => DecodedCache[52] ?? Decode(52, 1088, 1);
        public static string LocalizedText53() => DecodedCache[53] ?? Decode(53, 1089, 1);
        /// <summary>
        /// The last slice ends at byte 1098, the end of the table.
        /// </summary>
        public static string LocalizedText54() => DecodedCache[54] ?? Decode(54, 1090, 8);
    }
}
