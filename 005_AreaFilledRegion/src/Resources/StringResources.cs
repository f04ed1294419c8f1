/*
 * Holds 59 strings packed into one byte array, restores the bytes once when the class is first
 * used, and hands each string out on demand through a numbered accessor. The static constructor
 * rewrites EncodedBytes in place, so every later read sees the restored bytes, never the stored
 * ones. Each LazyStringN accessor checks its slot in CachedStrings and, only while that slot is
 * null, calls Decode with a fixed offset and length to read that slice as UTF-8 and store it.
 * Slices follow one another with no gaps or overlaps: each offset is the previous offset plus the
 * previous length.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AreaFilledRegion.Resources
{
	/// <summary>
	/// The layout attribute governs only instance fields, and every member of this class is static.
	/// </summary>
	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	internal class StringResources
	{
		/// <summary>
		/// Runs once per application domain, before the first use of any static member. The field
		/// initializers for EncodedBytes and CachedStrings run before this body, so the array is
		/// already filled when the loop starts.
		/// </summary>
		static StringResources()
		{
			// Walks the whole array, so every accessor's slice is restored here, whichever
			// accessor is called first.
			for (int index = 0; index < StringResources.EncodedBytes.Length; index++)
			{
				// The XOR key mixes a fixed 170 with the position. The int result is cast to byte,
				// so only the low 8 bits of the index count: at index 300 the effective key is 300
				// & 255 = 44, then 44 ^ 170. Running this loop twice would undo it, so the bytes
				// must be rewritten only here.
				StringResources.EncodedBytes[index] = (byte)(StringResources.EncodedBytes[index] ^ index ^ 170);
			}
		}

		/// <summary>
		/// Shared by every accessor. index picks the cache slot, and offset and length pick the
		/// byte slice. The three values travel together, so editing one accessor's numbers means
		/// keeping its slice in line with its neighbours' offsets.
		/// </summary>
		private static string Decode(int index, int offset, int length)
		{
			// Reads only the bytes restored by the static constructor. A slice that ends inside a
			// multi-byte UTF-8 sequence would decode that tail as a replacement character instead
			// of failing.
			string text = Encoding.UTF8.GetString(StringResources.EncodedBytes, offset, length);
			// Stores the decoded text so later calls skip decoding. If two threads reach this line
			// for the same index, both decode the same bytes and store equal strings, and the last
			// write wins.
			StringResources.CachedStrings[index] = text;
			// Returns the string just built, so the caller sees the same text the cache now holds.
			return text;
		}

		/// <summary>
		/// Accessors share one pattern: slot N of CachedStrings, and a slice starting where
		/// accessor N-1's slice ends. Here the offset is 0 and the length 27, so the next slice
		/// starts at byte 27.
		/// </summary>
		public static string LazyString0()
		{
			// The ?? operator calls Decode only when the slot is still null, so each slice is
			// decoded at most once on a single thread.
			return StringResources.CachedStrings[0] ?? StringResources.Decode(0, 0, 27);
		}

		public static string LazyString1()
		{
			// Starts at 27, the end of slot 0's slice, and spans 58 bytes, so slot 2 begins at 27
			// + 58 = 85.
			return StringResources.CachedStrings[1] ?? StringResources.Decode(1, 27, 58);
		}

		public static string LazyString2()
		{
			return StringResources.CachedStrings[2] ?? StringResources.Decode(2, 85, 49);
		}

		public static string LazyString3()
		{
			return StringResources.CachedStrings[3] ?? StringResources.Decode(3, 134, 4);
		}

		public static string LazyString4()
		{
			return StringResources.CachedStrings[4] ?? StringResources.Decode(4, 138, 3);
		}

		public static string LazyString5()
		{
			return StringResources.CachedStrings[5] ?? StringResources.Decode(5, 141, 13);
		}

		public static string LazyString6()
		{
			return StringResources.CachedStrings[6] ?? StringResources.Decode(6, 154, 15);
		}

		public static string LazyString7()
		{
			return StringResources.CachedStrings[7] ?? StringResources.Decode(7, 169, 12);
		}

		public static string LazyString8()
		{
			return StringResources.CachedStrings[8] ?? StringResources.Decode(8, 181, 9);
		}

		public static string LazyString9()
		{
			return StringResources.CachedStrings[9] ?? StringResources.Decode(9, 190, 4);
		}

		public static string LazyString10()
		{
			return StringResources.CachedStrings[10] ?? StringResources.Decode(10, 194, 2);
		}

		public static string LazyString11()
		{
			return StringResources.CachedStrings[11] ?? StringResources.Decode(11, 196, 11);
		}

		public static string LazyString12()
		{
			return StringResources.CachedStrings[12] ?? StringResources.Decode(12, 207, 5);
		}

		public static string LazyString13()
		{
			return StringResources.CachedStrings[13] ?? StringResources.Decode(13, 212, 3);
		}

		public static string LazyString14()
		{
			return StringResources.CachedStrings[14] ?? StringResources.Decode(14, 215, 6);
		}

		public static string LazyString15()
		{
			return StringResources.CachedStrings[15] ?? StringResources.Decode(15, 221, 13);
		}

		public static string LazyString16()
		{
			return StringResources.CachedStrings[16] ?? StringResources.Decode(16, 234, 52);
		}

		public static string LazyString17()
		{
			return StringResources.CachedStrings[17] ?? StringResources.Decode(17, 286, 3);
		}

		public static string LazyString18()
		{
			return StringResources.CachedStrings[18] ?? StringResources.Decode(18, 289, 2);
		}

		public static string LazyString19()
		{
			return StringResources.CachedStrings[19] ?? StringResources.Decode(19, 291, 13);
		}

		public static string LazyString20()
		{
			return StringResources.CachedStrings[20] ?? StringResources.Decode(20, 304, 14);
		}

		public static string LazyString21()
		{
			// A length of 1 reads a single byte. It becomes one character only if that byte is a
			// complete UTF-8 sequence by itself.
			return StringResources.CachedStrings[21] ?? StringResources.Decode(21, 318, 1);
		}

		public static string LazyString22()
		{
			return StringResources.CachedStrings[22] ?? StringResources.Decode(22, 319, 23);
		}

		public static string LazyString23()
		{
			return StringResources.CachedStrings[23] ?? StringResources.Decode(23, 342, 13);
		}

		public static string LazyString24()
		{
			return StringResources.CachedStrings[24] ?? StringResources.Decode(24, 355, 12);
		}

		public static string LazyString25()
		{
			return StringResources.CachedStrings[25] ?? StringResources.Decode(25, 367, 1);
		}

		public static string LazyString26()
		{
			return StringResources.CachedStrings[26] ?? StringResources.Decode(26, 368, 2);
		}

		public static string LazyString27()
		{
			return StringResources.CachedStrings[27] ?? StringResources.Decode(27, 370, 18);
		}

		public static string LazyString28()
		{
			return StringResources.CachedStrings[28] ?? StringResources.Decode(28, 388, 4);
		}

		public static string LazyString29()
		{
			return StringResources.CachedStrings[29] ?? StringResources.Decode(29, 392, 3);
		}

		public static string LazyString30()
		{
			return StringResources.CachedStrings[30] ?? StringResources.Decode(30, 395, 12);
		}

		public static string LazyString31()
		{
			return StringResources.CachedStrings[31] ?? StringResources.Decode(31, 407, 2);
		}

		public static string LazyString32()
		{
			return StringResources.CachedStrings[32] ?? StringResources.Decode(32, 409, 1);
		}

		public static string LazyString33()
		{
			return StringResources.CachedStrings[33] ?? StringResources.Decode(33, 410, 31);
		}

		public static string LazyString34()
		{
			return StringResources.CachedStrings[34] ?? StringResources.Decode(34, 441, 15);
		}

		public static string LazyString35()
		{
			return StringResources.CachedStrings[35] ?? StringResources.Decode(35, 456, 2);
		}

		public static string LazyString36()
		{
			return StringResources.CachedStrings[36] ?? StringResources.Decode(36, 458, 10);
		}

		/// <summary>
		/// Index 37 is the only slot whose slice has length zero.
		/// </summary>
		public static string LazyString37()
		{
			// A zero length makes Decode return an empty string. That string is not null, so it is
			// cached and later calls return it directly without decoding again. Slot 38 therefore
			// starts at the same offset, 468.
			return StringResources.CachedStrings[37] ?? StringResources.Decode(37, 468, 0);
		}

		public static string LazyString38()
		{
			// Shares offset 468 with slot 37, because slot 37's zero length adds nothing to the
			// running offset.
			return StringResources.CachedStrings[38] ?? StringResources.Decode(38, 468, 31);
		}

		public static string LazyString39()
		{
			return StringResources.CachedStrings[39] ?? StringResources.Decode(39, 499, 5);
		}

		public static string LazyString40()
		{
			return StringResources.CachedStrings[40] ?? StringResources.Decode(40, 504, 7);
		}

		public static string LazyString41()
		{
			return StringResources.CachedStrings[41] ?? StringResources.Decode(41, 511, 10);
		}

		public static string LazyString42()
		{
			return StringResources.CachedStrings[42] ?? StringResources.Decode(42, 521, 6);
		}

		public static string LazyString43()
		{
			return StringResources.CachedStrings[43] ?? StringResources.Decode(43, 527, 5);
		}

		public static string LazyString44()
		{
			return StringResources.CachedStrings[44] ?? StringResources.Decode(44, 532, 3);
		}

		public static string LazyString45()
		{
			return StringResources.CachedStrings[45] ?? StringResources.Decode(45, 535, 6);
		}

		public static string LazyString46()
		{
			return StringResources.CachedStrings[46] ?? StringResources.Decode(46, 541, 16);
		}

		public static string LazyString47()
		{
			return StringResources.CachedStrings[47] ?? StringResources.Decode(47, 557, 13);
		}

		public static string LazyString48()
		{
			return StringResources.CachedStrings[48] ?? StringResources.Decode(48, 570, 26);
		}

		public static string LazyString49()
		{
			return StringResources.CachedStrings[49] ?? StringResources.Decode(49, 596, 3);
		}

		public static string LazyString50()
		{
			return StringResources.CachedStrings[50] ?? StringResources.Decode(50, 599, 1);
		}

		public static string LazyString51()
		{
			return StringResources.CachedStrings[51] ?? StringResources.Decode(51, 600, 30);
		}

		public static string LazyString52()
		{
			return StringResources.CachedStrings[52] ?? StringResources.Decode(52, 630, 2);
		}

		public static string LazyString53()
		{
			return StringResources.CachedStrings[53] ?? StringResources.Decode(53, 632, 2);
		}

		public static string LazyString54()
		{
			return StringResources.CachedStrings[54] ?? StringResources.Decode(54, 634, 15);
		}

		public static string LazyString55()
		{
			return StringResources.CachedStrings[55] ?? StringResources.Decode(55, 649, 15);
		}

		public static string LazyString56()
		{
			// The longest slice in the table, 55 bytes, from 664 up to 719, where slot 57 begins.
			return StringResources.CachedStrings[56] ?? StringResources.Decode(56, 664, 55);
		}

		public static string LazyString57()
		{
			return StringResources.CachedStrings[57] ?? StringResources.Decode(57, 719, 3);
		}

		/// <summary>
		/// The last accessor. Its slice starts at 722, right after slot 57's 3 bytes at 719.
		/// </summary>
		public static string LazyString58()
		{
			// Uses index 58, the highest slot that the 59-entry cache can hold.
			return StringResources.CachedStrings[58] ?? StringResources.Decode(58, 722, 30);
		}

		/// <summary>
		/// Stored in encoded form and restored in place by the static constructor. The field is
		/// internal and writable, so any code in the assembly that changes it before an accessor
		/// runs changes what Decode returns.
		/// </summary>
		internal static byte[] EncodedBytes = new byte[]
		{
			229, 219, 205, 199, 142, 206, 140, 255, 199, 213,
			201, 213, 134, 215, 214, 202, 208, 222, 219, 205,
			158, 217, 213, 207, 193, 199, 158, 240, 196, 210,
			213, 149, 204, 226, 228, 229, 235, 235, 172, 223,
			231, 228, 233, 238, 232, 167, 247, 241, 245, 235,
			232, 252, 250, 191, 254, 248, 241, 242, 229, 226,
			243, 183, 251, 243, 202, 138, 134, 201, 155, 129,
			137, 149, 146, 134, 131, 149, 131, 131, 196, 128,
			136, 137, 151, 139, 208, 223, 136, 149, 151, 211,
			131, 144, 155, 146, 212, 134, 162, 170, 184, 172,
			238, 174, 191, 237, 163, 227, 178, 164, 161, 174,
			171, 171, 250, 180, 182, 249, 191, 177, 179, 169,
			186, 182, 162, 241, 186, 178, 162, 176, 70, 11,
			73, 71, 74, 15, 91, 72, 80, 70, 87, 64,
			85, 7, 71, 74, 79, 85, 76, 92, 90, 17,
			28, 116, 84, 19, 68, 89, 83, 78, 20, 84,
			120, 110, 40, 106, 97, 127, 101, 104, 113, 106,
			116, 33, 111, 116, 36, 100, 58, 120, 119, 105,
			103, 51, 60, 121, 119, 127, 117, 101, 115, 55,
			96, 125, 15, 6, 1, 29, 78, 0, 30, 77,
			11, 4, 14, 14, 20, 2, 68, 17, 18, 30,
			17, 11, 23, 11, 15, 93, 19, 1, 21, 16,
			88, 17, 29, 25, 38, 46, 44, 105, 60, 42,
			43, 36, 45, 45, 96, 40, 40, 103, 32, 55,
			59, 61, 44, 48, 48, 56, 124, 43, 59, 54,
			39, 34, 122, 119, 39, 48, 201, 223, 193, 198,
			192, 220, 128, 141, 199, 207, 197, 215, 199, 211,
			205, 202, 212, 200, 152, 214, 204, 159, 208, 216,
			213, 214, 222, 213, 197, 151, 213, 199, 239, 226,
			251, 169, 224, 224, 248, 173, 225, 236, 245, 239,
			242, 226, 224, 171, 247, 250, 235, 242, 247, 241,
			251, 189, 224, 246, 247, 248, 249, 249, 180, 181,
			137, 132, 157, 133, 138, 207, 130, 130, 150, 195,
			130, 132, 198, 149, 129, 132, 158, 219, 153, 151,
			154, 223, 220, 143, 151, 148, 153, 158, 152, 132,
			212, 157, 171, 189, 173, 248, 238, 189, 169, 170,
			171, 172, 174, 225, 174, 166, 183, 182, 235, 251,
			153, 171, 187, 190, 252, 155, 187, 191, 188, 180,
			178, 247, 134, 176, 77, 66, 71, 71, 72, 91,
			238, 159, 79, 225, 146, 117, 73, 83, 69, 73,
			26, 90, 74, 92, 95, 5, 28, 29, 26, 26,
			126, 94, 22, 81, 93, 89, 102, 110, 108, 41,
			124, 106, 107, 100, 109, 109, 32, 104, 104, 39,
			116, 105, 123, 117, 56, 111, 119, 122, 107, 110,
			60, 40, 48, 127, 121, 55, 112, 96, 26, 7,
			1, 10, 15, 27, 9, 30, 89, 67, 64, 5,
			19, 23, 8, 12, 25, 26, 12, 28, 94, 16,
			18, 93, 6, 27, 21, 81, 5, 22, 25, 16,
			106, 39, 45, 63, 43, 35, 108, 46, 45, 54,
			46, 53, 35, 35, 100, 42, 52, 56, 61, 21,
			59, 41, 57, 49, 0, 54, 55, 56, 57, 57,
			39, 17, 223, 219, 196, 192, 205, 206, 216, 200,
			209, 226, 210, 196, 199, 135, 140, 241, 213, 207,
			217, 213, 247, 251, 156, 235, 219, 214, 199, 139,
			150, 243, 193, 197, 230, 226, 235, 232, 250, 234,
			172, 226, 228, 163, 201, 197, 166, 171, 164, 235,
			245, 239, 184, 250, 241, 234, 242, 233, 247, 247,
			195, 240, 251, 242, 180, 230, 130, 138, 152, 140,
			206, 142, 159, 205, 131, 195, 146, 132, 129, 142,
			139, 139, 218, 148, 150, 217, 167, 154, 143, 214,
			161, 155, 159, 134, 214, 131, 156, 144, 234, 185,
			173, 174, 167, 160, 162, 190, 226, 172, 174, 225,
			178, 175, 173, 182, 250, 183, 189, 175, 187, 179,
			146, 239, 156, 227, 240, 183, 191, 187, 184, 176,
			78, 11, 90, 76, 73, 70, 67, 67, 81, 18,
			0, 71, 79, 75, 72, 64, 94, 27, 74, 92,
			89, 86, 83, 83, 29, 114, 66, 84, 87, 113,
			93, 89, 102, 110, 108, 91, 107, 104, 101, 98,
			108, 56, 86, 48, 40, 49, 42, 53, 52, 43,
			35, 122, 113, 114, 108, 114, 124, 118, 126, 101,
			57, 98, 125, 58, 11, 25, 13, 8, 25, 6,
			2, 9, 13, 20, 78, 25, 7, 10, 8, 135,
			242, 233, 48, 16, 26, 26, 92, 9, 26, 22,
			80, 3, 19, 16, 29, 26, 36, 56, 104, 38,
			32, 111, 56, 37, 43, 48, 96, 45, 35, 49,
			33, 41
		};

		/// <summary>
		/// One slot for each accessor, 0 through 58. A null slot means that string has not been
		/// decoded yet. A slot holding an empty string, as slot 37 may, still counts as decoded.
		/// </summary>
		internal static string[] CachedStrings = new string[59];
	}
}
