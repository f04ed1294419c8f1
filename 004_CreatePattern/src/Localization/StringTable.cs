/*
 * Gives the Create Pattern command its texts through parameterless static accessors. No state is
 * held, so the accessors can be called in any order from anywhere in the assembly.
 */
namespace Localization
{
    /// <summary>
    /// Texts of the Create Pattern command. The table itself is not in this code base, so each
    /// accessor returns its own name.
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// nameof is resolved at compile time, so each accessor returns a constant equal to its
        /// method name. Renaming a method changes the text its callers get.
        /// </summary>
        public static string LookupString00() => nameof(LookupString00);
        public static string LookupString01() => nameof(LookupString01);
        public static string LookupString02() => nameof(LookupString02);
        public static string LookupString03() => nameof(LookupString03);
        public static string LookupString04() => nameof(LookupString04);
        public static string LookupString05() => nameof(LookupString05);
        public static string LookupString06() => nameof(LookupString06);
        public static string LookupString07() => nameof(LookupString07);
        public static string LookupString08() => nameof(LookupString08);
        public static string LookupString09() => nameof(LookupString09);
        public static string LookupString10() => nameof(LookupString10);
        public static string LookupString11() => nameof(LookupString11);
        public static string LookupString12() => nameof(LookupString12);
        public static string LookupString13() => nameof(LookupString13);
        public static string LookupString14() => nameof(LookupString14);
        public static string LookupString15() => nameof(LookupString15);
        public static string LookupString16() => nameof(LookupString16);
        public static string LookupString17() => nameof(LookupString17);
        public static string LookupString18() => nameof(LookupString18);
        public static string LookupString19() => nameof(LookupString19);
        public static string LookupString20() => nameof(LookupString20);
        /// <summary>
        /// Twenty-two accessors run from 00 to 21 with two-digit numbers. None takes arguments, so
        /// a text cannot have caller values filled in here.
        /// </summary>
        public static string LookupString21() => nameof(LookupString21);
    }
}
