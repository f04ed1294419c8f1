namespace l
{
    /// <summary>
    /// Texts of the Trim To Face command. The table itself is not in this code base, so each
    /// accessor returns its own name; f, a format with one argument, returns its name followed
    /// by that argument.
    /// </summary>
#pragma warning disable CS8981
    internal static class aq
#pragma warning restore CS8981
    {
        public static string A() => nameof(A);
        public static string a() => nameof(a);
        public static string B() => nameof(B);
        public static string b() => nameof(b);
        public static string C() => nameof(C);
        public static string c() => nameof(c);
        public static string D() => nameof(D);
        public static string d() => nameof(d);
        public static string E() => nameof(E);
        public static string e() => nameof(e);
        public static string F() => nameof(F);
        public static string f() => nameof(f) + " {0}";
        public static string G() => nameof(G);
        public static string g() => nameof(g);
        public static string H() => nameof(H);
        public static string h() => nameof(h);
        public static string I() => nameof(I);
        public static string i() => nameof(i);
        public static string J() => nameof(J);
        public static string j() => nameof(j);
        public static string K() => nameof(K);
        public static string k() => nameof(k);
    }
}
