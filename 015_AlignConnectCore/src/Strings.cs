namespace AlignConnect
{
    // The string table of this part is not in this code base: T returns its key.
    internal static class Strings
    {
        public static string T(string key) => key;
    }
}
