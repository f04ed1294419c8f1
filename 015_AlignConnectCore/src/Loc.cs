namespace AlignConnect.Core
{
    // The string table of this part is not in this code base: Get returns its key.
    internal static class Loc
    {
        public static string Get(string key) => key;
    }
}
