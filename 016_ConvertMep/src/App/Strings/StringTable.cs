/*
 * Stores 89 fixed UTF-8 strings end to end in one byte array. The static constructor unmasks that
 * array in place once, before any getter can read it. Each numbered getter first checks its slot
 * in the shared cache. If the slot is empty, the getter calls Decode with its slot number, byte
 * offset and byte length; Decode turns that slice into a string and stores it in the slot. The two
 * static arrays are the only state, and after the first call for a slot, later calls return the
 * stored instance.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace App.Strings
{
    /// <summary>
    /// The layout and charset settings only matter for interop marshaling of instance fields. This
    /// class holds only static fields, so they have no effect on how the strings are stored or
    /// decoded.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class StringTable
    {
        /// <summary>
        /// Holds every string's bytes back to back. The bytes are masked as written and become
        /// plain UTF-8 only after the static constructor's loop rewrites each position. Decode
        /// reads slices of this array by byte offset and byte count, never by character index.
        /// </summary>
        internal static byte[] EncodedData;
        /// <summary>
        /// Cache with one slot per getter, indexed by the getter's number and starting with all
        /// slots null. A null slot is what the getters' ?? test treats as "not yet decoded". A
        /// filled slot is never cleared, so each string is built from the bytes at most once per
        /// slot.
        /// </summary>
        internal static string[] DecodedStrings;

        /// <summary>
        /// Shared worker for every getter. It converts one byte slice to text and records the
        /// result under the given slot, so the caller's next ?? check finds it. The index and the
        /// byte range are independent arguments, so a getter that passes the wrong slot would fill
        /// another getter's cache entry.
        /// </summary>
        private static string Decode(int index, int offset, int count)
        {
            // The count is a number of bytes, not characters. A slice containing multi-byte UTF-8
            // sequences yields a shorter string than count. Encoding.GetString throws
            // ArgumentOutOfRangeException if offset plus count runs past the end of EncodedData.
            string value = Encoding.UTF8.GetString(StringTable.EncodedData, offset, count);
            // The result is cached before returning. This ordering is what lets every later call
            // to the same getter skip the conversion.
            StringTable.DecodedStrings[index] = value;
            return value;
        }

        public static string GetString00()
        {
            // Slot 0 covers bytes 0 through 26, which is 27 bytes. Each later getter starts where
            // the previous one ends, so its offset equals the previous offset plus the previous
            // count.
            return StringTable.DecodedStrings[0] ?? StringTable.Decode(0, 0, 27);
        }

        public static string GetString01()
        {
            // Starts at 27, right after slot 0's 27 bytes. It runs 56 bytes and ends at 83, which
            // is exactly where GetString02 begins.
            return StringTable.DecodedStrings[1] ?? StringTable.Decode(1, 27, 56);
        }

        public static string GetString02()
        {
            return StringTable.DecodedStrings[2] ?? StringTable.Decode(2, 83, 19);
        }

        public static string GetString03()
        {
            return StringTable.DecodedStrings[3] ?? StringTable.Decode(3, 102, 38);
        }

        public static string GetString04()
        {
            return StringTable.DecodedStrings[4] ?? StringTable.Decode(4, 140, 51);
        }

        public static string GetString05()
        {
            return StringTable.DecodedStrings[5] ?? StringTable.Decode(5, 191, 25);
        }

        public static string GetString06()
        {
            // A 2-byte segment: 216 + 2 = 218, the offset used by GetString07. At most two
            // characters come back, and only one if the two bytes form a single UTF-8 sequence.
            return StringTable.DecodedStrings[6] ?? StringTable.Decode(6, 216, 2);
        }

        public static string GetString07()
        {
            return StringTable.DecodedStrings[7] ?? StringTable.Decode(7, 218, 5);
        }

        public static string GetString08()
        {
            return StringTable.DecodedStrings[8] ?? StringTable.Decode(8, 223, 2);
        }

        public static string GetString09()
        {
            return StringTable.DecodedStrings[9] ?? StringTable.Decode(9, 225, 9);
        }

        public static string GetString10()
        {
            return StringTable.DecodedStrings[10] ?? StringTable.Decode(10, 234, 7);
        }

        public static string GetString11()
        {
            // Ends at 241 + 15 = 256, which is where GetString12 starts. Offsets are plain ints,
            // so positions past 255 need no special handling here, unlike the byte-wide mask
            // applied in the static constructor.
            return StringTable.DecodedStrings[11] ?? StringTable.Decode(11, 241, 15);
        }

        public static string GetString12()
        {
            return StringTable.DecodedStrings[12] ?? StringTable.Decode(12, 256, 2);
        }

        public static string GetString13()
        {
            return StringTable.DecodedStrings[13] ?? StringTable.Decode(13, 258, 7);
        }

        public static string GetString14()
        {
            return StringTable.DecodedStrings[14] ?? StringTable.Decode(14, 265, 13);
        }

        public static string GetString15()
        {
            return StringTable.DecodedStrings[15] ?? StringTable.Decode(15, 278, 5);
        }

        public static string GetString16()
        {
            return StringTable.DecodedStrings[16] ?? StringTable.Decode(16, 283, 39);
        }

        public static string GetString17()
        {
            return StringTable.DecodedStrings[17] ?? StringTable.Decode(17, 322, 3);
        }

        public static string GetString18()
        {
            return StringTable.DecodedStrings[18] ?? StringTable.Decode(18, 325, 10);
        }

        public static string GetString19()
        {
            return StringTable.DecodedStrings[19] ?? StringTable.Decode(19, 335, 8);
        }

        public static string GetString20()
        {
            // One-byte segment at 343. GetString21 begins at 344, so changing this length would
            // shift every later offset by the same amount.
            return StringTable.DecodedStrings[20] ?? StringTable.Decode(20, 343, 1);
        }

        public static string GetString21()
        {
            return StringTable.DecodedStrings[21] ?? StringTable.Decode(21, 344, 22);
        }

        public static string GetString22()
        {
            return StringTable.DecodedStrings[22] ?? StringTable.Decode(22, 366, 14);
        }

        public static string GetString23()
        {
            return StringTable.DecodedStrings[23] ?? StringTable.Decode(23, 380, 10);
        }

        public static string GetString24()
        {
            return StringTable.DecodedStrings[24] ?? StringTable.Decode(24, 390, 10);
        }

        public static string GetString25()
        {
            return StringTable.DecodedStrings[25] ?? StringTable.Decode(25, 400, 26);
        }

        public static string GetString26()
        {
            return StringTable.DecodedStrings[26] ?? StringTable.Decode(26, 426, 4);
        }

        public static string GetString27()
        {
            return StringTable.DecodedStrings[27] ?? StringTable.Decode(27, 430, 24);
        }

        public static string GetString28()
        {
            // Another single-byte segment: 454 + 1 = 455, the start of GetString29. Several slots
            // (20, 28, 31, 32, 49, 70, 71) hold exactly one byte each.
            return StringTable.DecodedStrings[28] ?? StringTable.Decode(28, 454, 1);
        }

        public static string GetString29()
        {
            return StringTable.DecodedStrings[29] ?? StringTable.Decode(29, 455, 9);
        }

        public static string GetString30()
        {
            return StringTable.DecodedStrings[30] ?? StringTable.Decode(30, 464, 6);
        }

        public static string GetString31()
        {
            return StringTable.DecodedStrings[31] ?? StringTable.Decode(31, 470, 1);
        }

        public static string GetString32()
        {
            return StringTable.DecodedStrings[32] ?? StringTable.Decode(32, 471, 1);
        }

        public static string GetString33()
        {
            return StringTable.DecodedStrings[33] ?? StringTable.Decode(33, 472, 2);
        }

        public static string GetString34()
        {
            return StringTable.DecodedStrings[34] ?? StringTable.Decode(34, 474, 11);
        }

        public static string GetString35()
        {
            return StringTable.DecodedStrings[35] ?? StringTable.Decode(35, 485, 20);
        }

        public static string GetString36()
        {
            return StringTable.DecodedStrings[36] ?? StringTable.Decode(36, 505, 39);
        }

        public static string GetString37()
        {
            return StringTable.DecodedStrings[37] ?? StringTable.Decode(37, 544, 14);
        }

        public static string GetString38()
        {
            return StringTable.DecodedStrings[38] ?? StringTable.Decode(38, 558, 23);
        }

        public static string GetString39()
        {
            return StringTable.DecodedStrings[39] ?? StringTable.Decode(39, 581, 18);
        }

        public static string GetString40()
        {
            return StringTable.DecodedStrings[40] ?? StringTable.Decode(40, 599, 25);
        }

        public static string GetString41()
        {
            return StringTable.DecodedStrings[41] ?? StringTable.Decode(41, 624, 17);
        }

        public static string GetString42()
        {
            // Ends at 641 + 42 = 683, where GetString43 starts. The chain of offsets has no gaps
            // or overlaps between consecutive slots.
            return StringTable.DecodedStrings[42] ?? StringTable.Decode(42, 641, 42);
        }

        public static string GetString43()
        {
            return StringTable.DecodedStrings[43] ?? StringTable.Decode(43, 683, 20);
        }

        public static string GetString44()
        {
            return StringTable.DecodedStrings[44] ?? StringTable.Decode(44, 703, 22);
        }

        public static string GetString45()
        {
            return StringTable.DecodedStrings[45] ?? StringTable.Decode(45, 725, 15);
        }

        public static string GetString46()
        {
            return StringTable.DecodedStrings[46] ?? StringTable.Decode(46, 740, 19);
        }

        public static string GetString47()
        {
            return StringTable.DecodedStrings[47] ?? StringTable.Decode(47, 759, 4);
        }

        public static string GetString48()
        {
            return StringTable.DecodedStrings[48] ?? StringTable.Decode(48, 763, 6);
        }

        public static string GetString49()
        {
            return StringTable.DecodedStrings[49] ?? StringTable.Decode(49, 769, 1);
        }

        public static string GetString50()
        {
            return StringTable.DecodedStrings[50] ?? StringTable.Decode(50, 770, 32);
        }

        public static string GetString51()
        {
            return StringTable.DecodedStrings[51] ?? StringTable.Decode(51, 802, 4);
        }

        public static string GetString52()
        {
            return StringTable.DecodedStrings[52] ?? StringTable.Decode(52, 806, 9);
        }

        public static string GetString53()
        {
            // The longest segment, at 136 bytes: 815 + 136 = 951, the start of GetString54. Like
            // every getter, it returns the cached instance after the first call.
            return StringTable.DecodedStrings[53] ?? StringTable.Decode(53, 815, 136);
        }

        public static string GetString54()
        {
            return StringTable.DecodedStrings[54] ?? StringTable.Decode(54, 951, 14);
        }

        public static string GetString55()
        {
            // Runs from 965 for 75 bytes, ending at 1040, where GetString56 takes over.
            return StringTable.DecodedStrings[55] ?? StringTable.Decode(55, 965, 75);
        }

        public static string GetString56()
        {
            return StringTable.DecodedStrings[56] ?? StringTable.Decode(56, 1040, 2);
        }

        public static string GetString57()
        {
            return StringTable.DecodedStrings[57] ?? StringTable.Decode(57, 1042, 3);
        }

        public static string GetString58()
        {
            return StringTable.DecodedStrings[58] ?? StringTable.Decode(58, 1045, 10);
        }

        public static string GetString59()
        {
            return StringTable.DecodedStrings[59] ?? StringTable.Decode(59, 1055, 5);
        }

        public static string GetString60()
        {
            return StringTable.DecodedStrings[60] ?? StringTable.Decode(60, 1060, 10);
        }

        public static string GetString61()
        {
            return StringTable.DecodedStrings[61] ?? StringTable.Decode(61, 1070, 45);
        }

        public static string GetString62()
        {
            return StringTable.DecodedStrings[62] ?? StringTable.Decode(62, 1115, 17);
        }

        public static string GetString63()
        {
            return StringTable.DecodedStrings[63] ?? StringTable.Decode(63, 1132, 17);
        }

        public static string GetString64()
        {
            return StringTable.DecodedStrings[64] ?? StringTable.Decode(64, 1149, 24);
        }

        public static string GetString65()
        {
            return StringTable.DecodedStrings[65] ?? StringTable.Decode(65, 1173, 37);
        }

        public static string GetString66()
        {
            return StringTable.DecodedStrings[66] ?? StringTable.Decode(66, 1210, 22);
        }

        public static string GetString67()
        {
            return StringTable.DecodedStrings[67] ?? StringTable.Decode(67, 1232, 4);
        }

        public static string GetString68()
        {
            return StringTable.DecodedStrings[68] ?? StringTable.Decode(68, 1236, 6);
        }

        public static string GetString69()
        {
            return StringTable.DecodedStrings[69] ?? StringTable.Decode(69, 1242, 7);
        }

        public static string GetString70()
        {
            // Slots 70 and 71 are adjacent one-byte segments at 1249 and 1250. Slot 72 then starts
            // at 1251.
            return StringTable.DecodedStrings[70] ?? StringTable.Decode(70, 1249, 1);
        }

        public static string GetString71()
        {
            return StringTable.DecodedStrings[71] ?? StringTable.Decode(71, 1250, 1);
        }

        public static string GetString72()
        {
            return StringTable.DecodedStrings[72] ?? StringTable.Decode(72, 1251, 4);
        }

        public static string GetString73()
        {
            return StringTable.DecodedStrings[73] ?? StringTable.Decode(73, 1255, 7);
        }

        public static string GetString74()
        {
            return StringTable.DecodedStrings[74] ?? StringTable.Decode(74, 1262, 4);
        }

        public static string GetString75()
        {
            return StringTable.DecodedStrings[75] ?? StringTable.Decode(75, 1266, 3);
        }

        public static string GetString76()
        {
            return StringTable.DecodedStrings[76] ?? StringTable.Decode(76, 1269, 19);
        }

        public static string GetString77()
        {
            return StringTable.DecodedStrings[77] ?? StringTable.Decode(77, 1288, 10);
        }

        public static string GetString78()
        {
            return StringTable.DecodedStrings[78] ?? StringTable.Decode(78, 1298, 6);
        }

        public static string GetString79()
        {
            return StringTable.DecodedStrings[79] ?? StringTable.Decode(79, 1304, 4);
        }

        public static string GetString80()
        {
            return StringTable.DecodedStrings[80] ?? StringTable.Decode(80, 1308, 6);
        }

        public static string GetString81()
        {
            return StringTable.DecodedStrings[81] ?? StringTable.Decode(81, 1314, 13);
        }

        public static string GetString82()
        {
            // Runs from 1327 for 52 bytes, ending at 1379. That is the offset of GetString83,
            // whose 35 bytes in turn end at 1414.
            return StringTable.DecodedStrings[82] ?? StringTable.Decode(82, 1327, 52);
        }

        public static string GetString83()
        {
            return StringTable.DecodedStrings[83] ?? StringTable.Decode(83, 1379, 35);
        }

        public static string GetString84()
        {
            return StringTable.DecodedStrings[84] ?? StringTable.Decode(84, 1414, 10);
        }

        public static string GetString85()
        {
            return StringTable.DecodedStrings[85] ?? StringTable.Decode(85, 1424, 4);
        }

        public static string GetString86()
        {
            return StringTable.DecodedStrings[86] ?? StringTable.Decode(86, 1428, 13);
        }

        public static string GetString87()
        {
            return StringTable.DecodedStrings[87] ?? StringTable.Decode(87, 1441, 20);
        }

        public static string GetString88()
        {
            // The last slot, 88, runs from 1461 for 21 bytes, so its segment ends at byte 1482.
            // Appending a new string means placing its bytes after this point and giving its
            // getter offset 1482.
            return StringTable.DecodedStrings[88] ?? StringTable.Decode(88, 1461, 21);
        }

        /// <summary>
        /// The runtime runs this at most once, before the first access to any static member. Every
        /// getter therefore sees the cache allocated and the bytes already unmasked.
        /// </summary>
        static StringTable()
        {
            // The size must be one more than the highest slot any getter uses (88 here). A getter
            // whose index reaches this size would throw IndexOutOfRangeException when it reads its
            // slot.
            StringTable.DecodedStrings = new string[89];
            // The bytes are masked by position, so a value is only meaningful at its exact
            // position. Moving, inserting or removing bytes without re-masking everything after
            // the change would corrupt every later string and invalidate the getters' offsets.
            StringTable.EncodedData = new byte[] {
229, 219, 205, 199, 142, 206, 140, 255, 199, 213, 201, 213, 134, 215, 214, 202, 208, 222, 219, 205, 158, 217, 213, 207, 193, 199, 158, 226, 211, 219, 209, 214, 254, 171, 248, 224, 254, 234, 255, 161, 162, 224, 239, 239, 226, 242, 237, 241, 233, 187, 247, 235, 190, 237, 243, 232, 252, 247, 176, 245, 227, 244, 224, 230, 198, 203, 156, 129, 139, 129, 204, 142, 142, 138, 131, 138, 198, 161, 141, 139, 147, 136, 144, 183, 145, 139, 148, 148, 156, 148, 208, 133, 153, 215, 151, 154, 164, 189, 173, 187, 186, 225, 159, 168, 174, 166, 163, 181, 230, 183, 173, 181, 191, 168, 244, 249, 189, 176, 178, 185, 167, 186, 164, 162, 246, 184, 166, 245, 88, 68, 93, 71, 74, 15, 72, 88, 65, 87, 83, 15, 101, 72, 74, 83, 95, 73, 76, 25, 115, 122, 108, 29, 65, 71, 95, 65, 70, 82, 80, 21, 104, 110, 107, 104, 123, 124, 105, 45, 109, 101, 32, 96, 104, 39, 113, 107, 127, 99, 104, 124, 125, 107, 121, 121, 50, 118, 98, 99, 121, 101, 58, 122, 4, 14, 72, 12, 0, 11, 76, 26, 11, 15, 12, 65, 4, 2, 68, 10, 10, 30, 22, 67, 94, 22, 8, 93, 72, 83, 80, 147, 240, 229, 84, 78, 106, 56, 35, 32, 62, 63, 41, 41, 120, 99, 37, 45, 35, 42, 33, 43, 46, 123, 44, 54, 126, 60, 51, 51, 36, 54, 34, 37, 118, 35, 59, 117, 134, 139, 206, 192, 218, 219, 197, 195, 197, 131, 212, 206, 134, 213, 193, 199, 207, 210, 212, 221, 158, 151, 217, 209, 208, 220, 199, 145, 221, 210, 209, 197, 227, 229, 239, 169, 250, 231, 233, 173, 224, 230, 238, 229, 166, 245, 229, 225, 243, 238, 235, 185, 233, 247, 249, 243, 178, 227, 255, 226, 229, 254, 246, 249, 143, 194, 141, 135, 138, 207, 128, 136, 132, 151, 192, 142, 150, 130, 138, 197, 137, 144, 145, 137, 142, 154, 152, 211, 188, 156, 132, 153, 159, 153, 147, 213, 189, 170, 187, 233, 173, 160, 162, 187, 167, 177, 180, 164, 162, 233, 228, 166, 181, 181, 174, 188, 172, 171, 185, 185, 242, 167, 191, 241, 181, 184, 186, 187, 79, 72, 92, 64, 65, 65, 12, 95, 71, 65, 85, 72, 74, 83, 8, 5, 26, 76, 81, 77, 86, 31, 72, 85, 87, 19, 95, 93, 82, 23, 86, 80, 100, 111, 40, 123, 111, 107, 101, 120, 113, 45, 105, 117, 99, 106, 36, 113, 117, 59, 123, 113, 123, 124, 119, 61, 58, 96, 117, 116, 54, 115, 113, 97, 11, 2, 4, 26, 71, 65, 102, 103, 76, 77, 78, 65, 7, 9, 0, 69, 90, 22, 23, 11, 27, 81, 92, 14, 67, 83, 51, 30, 24, 1, 17, 7, 62, 107, 5, 12, 30, 111, 59, 44, 49, 99, 46, 46, 50, 103, 39, 42, 52, 45, 61, 43, 42, 58, 56, 103, 114, 1, 53, 39, 63, 35, 116, 49, 195, 207, 136, 199, 193, 219, 140, 204, 193, 192, 197, 209, 210, 135, 208, 205, 223, 155, 214, 220, 201, 159, 217, 209, 215, 222, 213, 223, 194, 196, 148, 157, 255, 229, 227, 231, 225, 248, 226, 173, 240, 230, 225, 242, 233, 233, 173, 190, 186, 245, 247, 237, 246, 246, 242, 250, 178, 228, 241, 226, 182, 244, 252, 244, 132, 140, 141, 141, 192, 172, 131, 152, 142, 135, 192, 143, 137, 147, 196, 151, 159, 153, 141, 144, 146, 155, 220, 211, 210, 167, 152, 148, 214, 146, 154, 145, 185, 235, 169, 187, 171, 239, 160, 168, 164, 183, 224, 174, 182, 162, 170, 235, 173, 179, 177, 181, 187, 255, 174, 184, 176, 166, 185, 189, 178, 190, 186, 178, 10, 11, 0, 89, 92, 64, 78, 76, 64, 79, 89, 1, 82, 72, 75, 5, 73, 83, 87, 75, 74, 31, 90, 82, 64, 19, 68, 89, 83, 23, 90, 80, 125, 43, 110, 96, 122, 123, 101, 99, 101, 112, 41, 85, 110, 98, 36, 107, 127, 108, 56, 124, 114, 122, 113, 120, 124, 103, 48, 119, 121, 101, 52, 53, 29, 10, 27, 73, 28, 10, 1, 2, 20, 6, 4, 65, 4, 30, 68, 55, 31, 13, 17, 13, 94, 69, 92, 18, 2, 22, 30, 81, 19, 25, 16, 89, 106, 34, 60, 105, 47, 111, 40, 36, 48, 38, 35, 53, 102, 36, 43, 43, 52, 62, 59, 45, 55, 48, 50, 41, 58, 54, 112, 113, 126, 32, 53, 38, 138, 130, 250, 204, 216, 198, 216, 141, 198, 202, 196, 129, 200, 200, 208, 133, 219, 216, 219, 220, 206, 203, 156, 201, 218, 214, 144, 215, 223, 195, 192, 220, 228, 236, 243, 224, 234, 242, 172, 239, 231, 247, 247, 228, 227, 233, 164, 192, 246, 249, 247, 238, 190, 228, 245, 249, 239, 169, 176, 242, 249, 249, 240, 224, 131, 159, 200, 140, 130, 141, 131, 154, 145, 195, 131, 128, 136, 137, 139, 145, 218, 153, 157, 217, 141, 146, 157, 145, 158, 150, 130, 209, 130, 159, 149, 155, 234, 191, 160, 172, 238, 130, 165, 163, 171, 174, 181, 172, 230, 133, 161, 171, 190, 251, 138, 184, 186, 182, 169, 174, 242, 188, 182, 241, 162, 191, 177, 245, 89, 66, 82, 76, 14, 70, 66, 13, 103, 79, 69, 66, 82, 85, 77, 70, 91, 87, 24, 106, 91, 75, 72, 84, 92, 84, 67, 17, 8, 23, 119, 90, 100, 111, 125, 96, 122, 47, 95, 104, 118, 119, 105, 111, 97, 116, 36, 59, 58, 72, 113, 99, 123, 63, 52, 52, 41, 51, 127, 125, 114, 55, 113, 121, 8, 4, 31, 83, 78, 42, 0, 15, 13, 20, 64, 26, 15, 3, 25, 95, 90, 18, 12, 10, 94, 25, 29, 16, 27, 31, 9, 81, 18, 24, 17, 6, 106, 37, 39, 61, 110, 35, 41, 57, 98, 55, 40, 36, 102, 37, 33, 43, 62, 123, 42, 56, 58, 54, 41, 46, 114, 49, 53, 113, 53, 63, 53, 59, 205, 206, 204, 137, 134, 192, 192, 201, 130, 198, 204, 195, 201, 208, 158, 133, 147, 149, 152, 235, 131, 210, 201, 209, 198, 218, 192, 221, 223, 210, 198, 199, 235, 255, 225, 230, 239, 227, 254, 232, 227, 231, 249, 161, 231, 167, 234, 234, 238, 187, 234, 246, 235, 241, 248, 189, 186, 252, 254, 253, 239, 183, 230, 250, 159, 133, 140, 201, 157, 138, 143, 153, 139, 140, 142, 146, 198, 134, 150, 128, 218, 152, 151, 151, 136, 154, 142, 137, 151, 151, 217, 134, 151, 132, 212, 150, 165, 165, 166, 172, 173, 187, 169, 169, 226, 183, 175, 225, 167, 169, 228, 170, 170, 190, 182, 249, 189, 176, 178, 179, 183, 176, 164, 190, 164, 251, 244, 162, 66, 66, 75, 65, 14, 70, 95, 13, 76, 76, 84, 1, 69, 72, 74, 83, 95, 73, 76, 92, 90, 94, 28, 91, 91, 71, 68, 88, 88, 80, 20, 70, 98, 106, 120, 108, 46, 123, 100, 108, 118, 35, 105, 114, 38, 105, 107, 113, 58, 104, 109, 105, 110, 112, 110, 105, 119, 119, 103, 112, 101, 55, 119, 122, 4, 5, 13, 10, 26, 10, 8, 77, 22, 11, 18, 14, 19, 0, 12, 69, 90, 15, 23, 89, 12, 30, 24, 20, 7, 0, 30, 30, 27, 30, 26, 20, 38, 113, 52, 25, 39, 63, 41, 14, 45, 45, 36, 52, 47, 51, 0, 48, 57, 47, 120, 52, 51, 11, 52, 56, 114, 35, 34, 62, 60, 50, 55, 33, 138, 195, 201, 218, 142, 193, 195, 141, 208, 204, 213, 207, 194, 135, 192, 208, 217, 207, 152, 205, 199, 207, 217, 147, 214, 198, 211, 197, 198, 222, 196, 220, 228, 236, 168, 250, 247, 252, 248, 232, 239, 163, 244, 248, 246, 226, 170, 170, 217, 244, 246, 239, 251, 237, 232, 208, 247, 227, 171, 199, 167, 185, 162, 187, 218, 197, 216, 210, 141, 128, 129, 157, 141, 141, 133, 143, 146, 200, 145, 140, 213, 152, 151, 151, 136, 154, 142, 137, 133, 154, 158, 149, 153, 128, 218, 141, 171, 166, 164, 136, 186, 239, 160, 168, 163, 176, 180, 225, 178, 176, 171, 229, 190, 178, 170, 188, 189, 171, 181, 178, 188, 160, 240, 176, 164, 178, 244, 187, 79, 78, 76, 76, 74, 1, 72, 68, 80, 70, 67, 85, 79, 72, 74, 86, 216, 187, 154, 25, 98, 5, 71, 64, 105, 110, 76, 10, 10, 9, 11, 85, 116, 127, 96, 108, 46, 97, 105, 122, 34, 102, 108, 100, 107, 98, 106, 113, 58, 125, 119, 107, 62, 63, 107, 124, 97, 51, 98, 116, 123, 120, 98, 112, 14, 75, 10, 16, 78, 61, 9, 27, 11, 23};
            // Runs over every position, so the masking covers the whole array, including bytes
            // that no getter currently reads.
            for (int num = 0; num < StringTable.EncodedData.Length; num++)
            {
                // Each byte is XORed with its own position and with 170. Only the low 8 bits
                // survive the cast to byte, so position 300 effectively uses 44 ^ 170 = 134. XOR
                // undoes itself, so running the same formula over plain bytes gives the stored
                // form that this loop expects.
                StringTable.EncodedData[num] = (byte)((int)StringTable.EncodedData[num] ^ num ^ 170);
            }
        }
    }
}
