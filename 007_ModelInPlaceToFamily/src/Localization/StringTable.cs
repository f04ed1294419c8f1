/*
 * Holds a fixed table of 62 UTF-8 strings packed back to back in one masked byte array, and hands
 * each one out through its own numbered getter. The static constructor allocates the cache and
 * unmasks every byte in place before any member can be used. Each getter passes its slot number,
 * byte offset and byte length to Decode on its first call and returns the cached string after
 * that. The slots are contiguous: each offset is the previous offset plus the previous length, and
 * the last slot ends exactly at the array's 1372-byte end.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ModelInPlaceToFamily;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class StringTable
{
    /// <summary>
    /// Holds the masked bytes as written in the initializer; after the static constructor's loop it
    /// holds the plain UTF-8 bytes that Decode reads. Decode expects the bytes already unmasked,
    /// and the runtime runs the type initializer before any access to this class's static members.
    /// </summary>
    internal static byte[] EncodedData;

    /// <summary>
    /// Has one slot per getter, 62 in all, and each slot is null until its getter first runs. A
    /// non-null slot short-circuits the getter's ??, so each slot's bytes are converted only once.
    /// </summary>
    internal static string[] StringCache;

    /// <summary>
    /// Converts length bytes starting at offset into a string and stores it in slot index before
    /// returning it, so the next call to the same getter returns the cached instance. Offset and
    /// length count bytes, not characters: a multi-byte UTF-8 character uses more than one of the
    /// length bytes, so the resulting string can be shorter than length.
    /// </summary>
    private static string Decode(int index, int offset, int length)
    {
        var value = Encoding.UTF8.GetString(EncodedData, offset, length);
        StringCache[index] = value;
        return value;
    }

    /// <summary>
    /// Slot 0 covers bytes 0 to 31 (offset 0, 32 bytes), so slot 1 starts at 32 and slot 2 starts
    /// at 32 + 17 = 49. Changing any length means shifting every later offset by the same amount.
    /// </summary>
    public static string GetString00() => StringCache[0] ?? Decode(0, 0, 32);
    public static string GetString01() => StringCache[1] ?? Decode(1, 32, 17);
    public static string GetString02() => StringCache[2] ?? Decode(2, 49, 24);
    public static string GetString03() => StringCache[3] ?? Decode(3, 73, 8);
    /// <summary>
    /// Covers two bytes, 81 and 82; the next slot starts at 83.
    /// </summary>
    public static string GetString04() => StringCache[4] ?? Decode(4, 81, 2);
    public static string GetString05() => StringCache[5] ?? Decode(5, 83, 24);
    public static string GetString06() => StringCache[6] ?? Decode(6, 107, 38);
    public static string GetString07() => StringCache[7] ?? Decode(7, 145, 34);
    /// <summary>
    /// Covers a single byte at offset 179.
    /// </summary>
    public static string GetString08() => StringCache[8] ?? Decode(8, 179, 1);
    public static string GetString09() => StringCache[9] ?? Decode(9, 180, 29);
    public static string GetString10() => StringCache[10] ?? Decode(10, 209, 13);
    public static string GetString11() => StringCache[11] ?? Decode(11, 222, 42);
    public static string GetString12() => StringCache[12] ?? Decode(12, 264, 33);
    public static string GetString13() => StringCache[13] ?? Decode(13, 297, 4);
    public static string GetString14() => StringCache[14] ?? Decode(14, 301, 5);
    /// <summary>
    /// Covers four bytes, 306 to 309. The window appends this string to a family name to build the
    /// file name it looks for in the output folder.
    /// </summary>
    public static string GetString15() => StringCache[15] ?? Decode(15, 306, 4);
    public static string GetString16() => StringCache[16] ?? Decode(16, 310, 9);
    public static string GetString17() => StringCache[17] ?? Decode(17, 319, 21);
    public static string GetString18() => StringCache[18] ?? Decode(18, 340, 44);
    public static string GetString19() => StringCache[19] ?? Decode(19, 384, 44);
    public static string GetString20() => StringCache[20] ?? Decode(20, 428, 29);
    public static string GetString21() => StringCache[21] ?? Decode(21, 457, 27);
    public static string GetString22() => StringCache[22] ?? Decode(22, 484, 49);
    public static string GetString23() => StringCache[23] ?? Decode(23, 533, 22);
    public static string GetString24() => StringCache[24] ?? Decode(24, 555, 51);
    public static string GetString25() => StringCache[25] ?? Decode(25, 606, 10);
    public static string GetString26() => StringCache[26] ?? Decode(26, 616, 17);
    public static string GetString27() => StringCache[27] ?? Decode(27, 633, 21);
    public static string GetString28() => StringCache[28] ?? Decode(28, 654, 33);
    public static string GetString29() => StringCache[29] ?? Decode(29, 687, 1);
    public static string GetString30() => StringCache[30] ?? Decode(30, 688, 22);
    public static string GetString31() => StringCache[31] ?? Decode(31, 710, 14);
    public static string GetString32() => StringCache[32] ?? Decode(32, 724, 12);
    public static string GetString33() => StringCache[33] ?? Decode(33, 736, 20);
    public static string GetString34() => StringCache[34] ?? Decode(34, 756, 16);
    public static string GetString35() => StringCache[35] ?? Decode(35, 772, 2);
    public static string GetString36() => StringCache[36] ?? Decode(36, 774, 18);
    public static string GetString37() => StringCache[37] ?? Decode(37, 792, 1);
    public static string GetString38() => StringCache[38] ?? Decode(38, 793, 8);
    public static string GetString39() => StringCache[39] ?? Decode(39, 801, 20);
    /// <summary>
    /// Covers two bytes at 821. The window places this string after the row number in every per-row
    /// error prefix.
    /// </summary>
    public static string GetString40() => StringCache[40] ?? Decode(40, 821, 2);
    public static string GetString41() => StringCache[41] ?? Decode(41, 823, 26);
    /// <summary>
    /// Covers a single byte at 849. The window joins the validation errors it shows with this
    /// string.
    /// </summary>
    public static string GetString42() => StringCache[42] ?? Decode(42, 849, 1);
    public static string GetString43() => StringCache[43] ?? Decode(43, 850, 15);
    public static string GetString44() => StringCache[44] ?? Decode(44, 865, 29);
    public static string GetString45() => StringCache[45] ?? Decode(45, 894, 31);
    /// <summary>
    /// Covers nine bytes at 925. The window puts the count of hidden errors between this string and
    /// slot 47.
    /// </summary>
    public static string GetString46() => StringCache[46] ?? Decode(46, 925, 9);
    public static string GetString47() => StringCache[47] ?? Decode(47, 934, 6);
    public static string GetString48() => StringCache[48] ?? Decode(48, 940, 32);
    public static string GetString49() => StringCache[49] ?? Decode(49, 972, 40);
    public static string GetString50() => StringCache[50] ?? Decode(50, 1012, 4);
    public static string GetString51() => StringCache[51] ?? Decode(51, 1016, 20);
    /// <summary>
    /// Covers ten bytes at 1036. It comes before the name in both the forbidden-character error and
    /// the duplicate-name error.
    /// </summary>
    public static string GetString52() => StringCache[52] ?? Decode(52, 1036, 10);
    /// <summary>
    /// Holds the longest entry: 77 bytes from 1046 to 1122, ending right where slot 54 begins at
    /// 1123.
    /// </summary>
    public static string GetString53() => StringCache[53] ?? Decode(53, 1046, 77);
    public static string GetString54() => StringCache[54] ?? Decode(54, 1123, 25);
    public static string GetString55() => StringCache[55] ?? Decode(55, 1148, 16);
    public static string GetString56() => StringCache[56] ?? Decode(56, 1164, 32);
    public static string GetString57() => StringCache[57] ?? Decode(57, 1196, 67);
    public static string GetString58() => StringCache[58] ?? Decode(58, 1263, 18);
    public static string GetString59() => StringCache[59] ?? Decode(59, 1281, 63);
    /// <summary>
    /// Covers sixteen bytes at 1344. The window splits this string into characters and adds them to
    /// the characters it rejects in family names.
    /// </summary>
    public static string GetString60() => StringCache[60] ?? Decode(60, 1344, 16);
    /// <summary>
    /// Is the last slot: 12 bytes from 1360, and 1360 + 12 = 1372 matches the array length, so
    /// every byte belongs to a slot.
    /// </summary>
    public static string GetString61() => StringCache[61] ?? Decode(61, 1360, 12);

    /// <summary>
    /// Runs once, before the first access to any static member, so every getter finds the cache
    /// allocated and the data unmasked. The cache size of 62 must match the number of getters, and
    /// the array's 1372 bytes must reach the last slot's offset plus length.
    /// </summary>
    static StringTable()
    {
        StringCache = new string[62];
        EncodedData = new byte[1372]
        {
            209, 208, 136, 202, 207, 219, 201, 202, 205, 209,
            217, 129, 155, 135, 223, 149, 199, 151, 152, 215,
            223, 210, 217, 157, 143, 147, 203, 128, 203, 151,
            201, 200, 205, 238, 230, 236, 252, 230, 239, 173,
            207, 236, 228, 228, 234, 169, 246, 227, 238, 214,
            253, 237, 236, 246, 255, 189, 213, 246, 254, 244,
            228, 254, 247, 181, 167, 132, 140, 140, 130, 193,
            158, 139, 150, 170, 141, 145, 131, 149, 141, 132,
            150, 164, 177, 144, 138, 223, 148, 156, 129, 211,
            158, 158, 214, 132, 155, 153, 163, 175, 232, 174,
            171, 160, 161, 168, 182, 177, 185, 181, 174, 162,
            228, 163, 187, 182, 177, 181, 167, 255, 168, 184,
            191, 163, 188, 176, 162, 178, 244, 182, 75, 69,
            70, 70, 90, 15, 78, 72, 2, 76, 80, 68,
            72, 66, 64, 5, 18, 79, 80, 92, 30, 76,
            89, 88, 86, 19, 86, 80, 91, 94, 88, 76,
            42, 104, 105, 103, 96, 96, 120, 45, 96, 102,
            32, 110, 118, 98, 106, 96, 126, 59, 48, 48,
            106, 119, 121, 61, 97, 118, 117, 117, 54, 113,
            125, 121, 15, 75, 1, 26, 78, 1, 3, 25,
            66, 2, 64, 7, 7, 10, 13, 9, 3, 56,
            10, 28, 31, 11, 25, 93, 52, 18, 29, 24,
            26, 14, 29, 1, 57, 107, 47, 44, 33, 34,
            41, 57, 48, 58, 96, 34, 39, 41, 42, 42,
            46, 123, 58, 60, 126, 45, 57, 63, 39, 58,
            60, 37, 118, 62, 58, 117, 203, 139, 206, 200,
            195, 198, 192, 212, 214, 203, 197, 129, 192, 198,
            201, 204, 214, 194, 152, 223, 215, 211, 217, 157,
            209, 210, 222, 223, 217, 195, 148, 215, 239, 171,
            251, 232, 248, 234, 232, 173, 170, 204, 211, 213,
            217, 212, 225, 224, 254, 232, 182, 235, 248, 254,
            239, 252, 228, 246, 244, 177, 247, 228, 180, 225,
            130, 142, 200, 157, 139, 130, 156, 129, 131, 151,
            133, 193, 133, 134, 144, 128, 157, 148, 138, 128,
            210, 223, 174, 152, 132, 154, 132, 209, 146, 152,
            145, 134, 234, 165, 167, 189, 238, 174, 160, 161,
            173, 180, 224, 160, 230, 171, 171, 164, 190, 186,
            186, 181, 187, 255, 186, 188, 191, 186, 188, 168,
            246, 190, 186, 245, 94, 67, 77, 9, 72, 78,
            65, 68, 78, 90, 0, 66, 71, 73, 74, 74,
            78, 27, 90, 92, 30, 83, 83, 92, 86, 86,
            84, 17, 95, 89, 64, 90, 42, 127, 96, 108,
            46, 127, 126, 98, 104, 102, 99, 117, 114, 111,
            97, 37, 118, 116, 121, 125, 123, 123, 60, 123,
            115, 126, 121, 125, 111, 55, 124, 116, 25, 75,
            6, 6, 78, 27, 21, 29, 7, 44, 16, 4,
            8, 71, 5, 69, 40, 30, 14, 16, 10, 95,
            12, 15, 29, 25, 21, 18, 2, 87, 18, 28,
            56, 56, 60, 103, 29, 42, 32, 40, 33, 55,
            96, 53, 46, 34, 100, 32, 54, 62, 53, 60,
            48, 43, 47, 125, 38, 60, 112, 50, 57, 57,
            34, 48, 216, 223, 132, 137, 218, 199, 201, 195,
            130, 192, 204, 200, 197, 204, 132, 227, 211, 213,
            209, 202, 214, 241, 211, 157, 215, 223, 213, 220,
            211, 217, 192, 149, 254, 228, 168, 234, 225, 225,
            250, 232, 240, 247, 174, 210, 227, 235, 225, 230,
            238, 187, 245, 246, 250, 250, 240, 189, 251, 253,
            189, 225, 250, 246, 247, 240, 202, 142, 132, 140,
            131, 138, 130, 153, 145, 195, 143, 147, 198, 129,
            133, 136, 147, 151, 129, 217, 151, 145, 143, 137,
            147, 157, 147, 148, 133, 217, 220, 187, 165, 235,
            164, 172, 184, 170, 160, 228, 129, 172, 174, 183,
            163, 181, 176, 229, 174, 180, 248, 159, 191, 178,
            181, 177, 171, 186, 164, 241, 181, 182, 186, 187,
            69, 95, 8, 75, 75, 15, 92, 65, 67, 64,
            69, 69, 6, 15, 118, 64, 76, 82, 76, 25,
            93, 80, 73, 81, 86, 19, 94, 94, 66, 23,
            82, 92, 100, 98, 123, 97, 46, 127, 96, 108,
            97, 106, 110, 102, 38, 110, 112, 37, 84, 116,
            56, 127, 127, 114, 117, 113, 107, 51, 103, 112,
            101, 55, 119, 103, 15, 10, 28, 12, 10, 65,
            76, 11, 3, 14, 9, 13, 15, 2, 23, 69,
            13, 30, 10, 28, 79, 95, 26, 28, 31, 26,
            28, 8, 86, 0, 21, 6, 106, 40, 58, 44,
            47, 59, 41, 41, 98, 34, 46, 37, 102, 55,
            40, 36, 57, 62, 60, 119, 24, 54, 48, 56,
            33, 115, 35, 48, 32, 50, 48, 117, 195, 197,
            146, 137, 142, 135, 133, 151, 130, 205, 207, 213,
            134, 196, 203, 203, 204, 222, 202, 205, 219, 219,
            144, 157, 156, 157, 158, 159, 150, 214, 218, 209,
            170, 171, 229, 230, 252, 234, 172, 227, 237, 247,
            160, 226, 233, 233, 242, 224, 232, 239, 253, 253,
            176, 165, 188, 189, 255, 252, 226, 244, 182, 224,
            253, 225, 130, 203, 156, 129, 139, 207, 159, 140,
            143, 134, 192, 136, 149, 148, 145, 128, 212, 241,
            190, 152, 147, 150, 144, 132, 210, 135, 149, 156,
            134, 155, 149, 129, 175, 141, 169, 164, 167, 163,
            181, 237, 182, 166, 173, 177, 170, 166, 176, 160,
            250, 243, 242, 247, 172, 185, 168, 244, 174, 249,
            254, 163, 176, 163, 146, 186, 70, 79, 77, 91,
            14, 73, 67, 95, 2, 87, 72, 68, 6, 73,
            65, 82, 26, 93, 89, 84, 87, 83, 69, 29,
            84, 90, 92, 84, 69, 61, 26, 27, 36, 43,
            105, 103, 106, 47, 44, 96, 109, 113, 101, 47,
            69, 111, 107, 106, 105, 126, 56, 120, 62, 121,
            125, 112, 123, 127, 105, 49, 98, 114, 121, 101,
            6, 10, 28, 12, 78, 71, 66, 31, 4, 23,
            73, 79, 37, 15, 11, 10, 9, 30, 88, 24,
            94, 25, 19, 17, 22, 22, 2, 81, 2, 24,
            84, 6, 43, 61, 45, 105, 58, 39, 41, 109,
            36, 34, 45, 40, 42, 46, 33, 54, 122, 50,
            54, 119, 12, 48, 43, 125, 55, 61, 36, 52,
            36, 119, 53, 117, 204, 202, 197, 192, 194, 214,
            140, 195, 195, 206, 197, 143, 210, 207, 193, 133,
            212, 218, 213, 220, 158, 157, 158, 157, 209, 220,
            222, 197, 215, 222, 218, 198, 170, 234, 168, 234,
            230, 238, 254, 236, 225, 247, 229, 243, 166, 243,
            236, 228, 238, 187, 241, 234, 190, 241, 243, 233,
            178, 242, 252, 253, 249, 224, 241, 241, 202, 195,
            180, 201, 212, 207, 151, 205, 159, 195, 187, 193,
            187, 199, 152, 197, 193, 219, 196, 217, 192, 223,
            195, 221, 146, 211, 142, 209, 217, 215, 222, 213,
            232, 226, 230, 235, 238, 166, 191, 237, 183, 176,
            165, 165, 230, 165, 189, 229, 187, 181, 183, 173,
            182, 186, 174, 253, 160, 188, 167, 255, 183, 247,
            178, 180, 71, 66, 68, 80, 14, 65, 77, 64,
            71, 71, 0, 3, 4, 7, 69, 73, 72, 94,
            89, 93, 71, 31, 89, 69, 91, 64, 68, 66,
            22, 94, 90, 21, 126, 99, 109, 41, 126, 125,
            99, 103, 103, 96, 116, 47, 40, 117, 98, 100,
            58, 122, 116, 107, 123, 126, 120, 100, 50, 118,
            104, 120, 101, 99, 103, 53, 3, 5, 72, 29,
            6, 10, 76, 11, 13, 15, 4, 4, 20, 71,
            76, 17, 19, 24, 19, 89, 92, 48, 10, 24,
            0, 4, 2, 24, 2, 18, 86, 85, 62, 36,
            104, 59, 43, 63, 32, 44, 33, 38, 96, 40,
            50, 110, 106, 38, 50, 52, 55, 42, 59, 127,
            61, 125, 49, 50, 36, 52, 49, 56, 38, 44,
            132, 132, 229, 198, 202, 202, 192, 228, 204, 243,
            204, 192, 197, 194, 240, 202, 252, 218, 213, 208,
            210, 198, 135, 235, 131, 157, 134, 159, 134, 153,
            132, 142, 233, 228, 229, 249, 225, 225, 233, 227,
            246, 172, 245, 232, 169, 243, 235, 227, 251, 246,
            241, 245, 231, 232, 245, 243, 246, 252, 231, 191,
            238, 246, 249, 249, 182, 209, 147, 148, 181, 178,
            144, 214, 222, 221, 223, 129, 152, 200, 206, 199,
            218, 211, 155, 150, 144, 137, 153, 143, 134, 150,
            148, 216
        };
        // Unmasks the data in place, so running this loop a second time would mask it again. Each
        // byte is XORed with its own index and with 170, and XOR with the same values restores the
        // original, since (b ^ k) ^ k == b.
        for (int i = 0; i < EncodedData.Length; i++)
        {
            // Computes the XOR as an int, and the cast keeps only the low 8 bits, so the index
            // acts modulo 256: at i = 300 the mask is 44 ^ 170, the same as at i = 44. Equal plain
            // bytes at different positions therefore end up as different stored bytes.
            EncodedData[i] = (byte)(EncodedData[i] ^ i ^ 170);
        }
    }
}
