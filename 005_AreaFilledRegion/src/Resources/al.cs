/*
 * Gives the Area Filled Region code short accessors for its texts: each static method takes no
 * arguments, calls one numbered method of StringResources and returns its result unchanged.
 * Nothing is stored here, so every call reaches StringResources again and the accessors can be
 * called in any order. The using directive brings StringResources into the ad namespace where the
 * accessors live.
 */
using AreaFilledRegion.Resources;

namespace AreaFilledRegion.ad;

/// <summary>
/// The command's and the window's texts: each accessor forwards to its slot of
/// <see cref="StringResources"/>, in order (A is 0, a is 1, B is 2, ..., aD is 58).
/// </summary>
#pragma warning disable CS8981
internal static class al
#pragma warning restore CS8981
{
    /// <summary>
    /// Neighbouring names differ only by case, so A and a are separate members. A letter at
    /// alphabet position p (A is 0) maps to slot 2p in upper case and 2p + 1 in lower case; for
    /// example, M at position 12 gives LazyString24 and m gives LazyString25.
    /// </summary>
    public static string A() => StringResources.LazyString0();
    public static string a() => StringResources.LazyString1();
    public static string B() => StringResources.LazyString2();
    public static string b() => StringResources.LazyString3();
    public static string C() => StringResources.LazyString4();
    public static string c() => StringResources.LazyString5();
    public static string D() => StringResources.LazyString6();
    public static string d() => StringResources.LazyString7();
    public static string E() => StringResources.LazyString8();
    public static string e() => StringResources.LazyString9();
    public static string F() => StringResources.LazyString10();
    public static string f() => StringResources.LazyString11();
    public static string G() => StringResources.LazyString12();
    public static string g() => StringResources.LazyString13();
    public static string H() => StringResources.LazyString14();
    public static string h() => StringResources.LazyString15();
    public static string I() => StringResources.LazyString16();
    public static string i() => StringResources.LazyString17();
    public static string J() => StringResources.LazyString18();
    public static string j() => StringResources.LazyString19();
    public static string K() => StringResources.LazyString20();
    public static string k() => StringResources.LazyString21();
    public static string L() => StringResources.LazyString22();
    public static string l() => StringResources.LazyString23();
    public static string M() => StringResources.LazyString24();
    public static string m() => StringResources.LazyString25();
    /// <summary>
    /// Each accessor is a one-line forward with no checks, so whatever StringResources returns or
    /// throws for a slot reaches the caller unchanged.
    /// </summary>
    public static string N() => StringResources.LazyString26();
    public static string n() => StringResources.LazyString27();
    public static string O() => StringResources.LazyString28();
    public static string o() => StringResources.LazyString29();
    public static string P() => StringResources.LazyString30();
    public static string p() => StringResources.LazyString31();
    public static string Q() => StringResources.LazyString32();
    public static string q() => StringResources.LazyString33();
    public static string R() => StringResources.LazyString34();
    public static string r() => StringResources.LazyString35();
    public static string S() => StringResources.LazyString36();
    public static string s() => StringResources.LazyString37();
    public static string T() => StringResources.LazyString38();
    public static string t() => StringResources.LazyString39();
    public static string U() => StringResources.LazyString40();
    public static string u() => StringResources.LazyString41();
    public static string V() => StringResources.LazyString42();
    public static string v() => StringResources.LazyString43();
    public static string W() => StringResources.LazyString44();
    public static string w() => StringResources.LazyString45();
    public static string X() => StringResources.LazyString46();
    public static string x() => StringResources.LazyString47();
    public static string Y() => StringResources.LazyString48();
    public static string y() => StringResources.LazyString49();
    public static string Z() => StringResources.LazyString50();
    public static string z() => StringResources.LazyString51();
    /// <summary>
    /// After z the names take an a prefix and restart the alphabet with the same case rule. A
    /// second letter at position p maps to slot 52 + 2p in upper case or 52 + 2p + 1 in lower case;
    /// for example, aC at position 2 gives LazyString56.
    /// </summary>
    public static string aA() => StringResources.LazyString52();
    public static string aa() => StringResources.LazyString53();
    public static string aB() => StringResources.LazyString54();
    public static string ab() => StringResources.LazyString55();
    public static string aC() => StringResources.LazyString56();
    public static string ac() => StringResources.LazyString57();
    /// <summary>
    /// aD is the last of the 59 accessors and has no lower-case partner, so LazyString58 is the
    /// highest slot reached from here.
    /// </summary>
    public static string aD() => StringResources.LazyString58();
}
