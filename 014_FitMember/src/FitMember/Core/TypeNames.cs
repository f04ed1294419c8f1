/*
 * Classifies section type names and parameter names against fixed case-insensitive patterns, and
 * reads a two-figure size out of a name. Every name test first passes the name through Words, so
 * all patterns see one normalised form. SizeFromName works on the raw name instead and converts
 * the figures it finds to millimetres.
 */
using System.Text.RegularExpressions;

namespace FitMember.Core;

// What a section type's name says: its shape, whether a parameter names a plate or a
// dimension, and the size written in it.
internal sealed class InstanceThickness
{
    /// <summary>
    /// Holds two optional strings, one for the web and one for the flange, exactly as given.
    /// </summary>
    public InstanceThickness(string? web, string? flange) { Web = web; Flange = flange; }
    public string? Web { get; }
    public string? Flange { get; }
}

internal static class TypeNames
{
    /// <summary>
    /// Order matters, because ShapeFromName returns the shape of the first pattern that matches, so
    /// an earlier entry wins over a later one.
    /// </summary>
    static readonly (SectionShape Shape, Regex Pattern)[] ShapePatterns =
    [
        (SectionShape.I, Pattern(FitMemberStrings.b("!jN}NCX}U!X{XZX~X}Cy|XxXy|X~X")))
    ,(SectionShape.C, Pattern(FitMemberStrings.b("!X{xT}NCX}U!")))
    ,(SectionShape.L, Pattern(FitMemberStrings.b("!jN}NCx}!")))
    ,(SectionShape.T, Pattern(FitMemberStrings.b("!V}!~|!T~")))
    ,(SectionShape.Round, Pattern(FitMemberStrings.b("!tzCx~X!NCx}!")))
    ,(SectionShape.Rectangle, Pattern(FitMemberStrings.b("!tzCy|XxXy|X~X!NCx}!")))
    ];
    static readonly Regex Web = Pattern(FitMemberStrings.b("!Xx!x{xCU!V~x}}U!Cx!"));
    static readonly Regex Flange = Pattern(FitMemberStrings.b("!XzxzXyNCU!V}!~|!X}~x!~Cx!"));
    static readonly Regex Plate = Pattern(FitMemberStrings.b("!!~{UNUU!!zNUU!!NUU!"));
    static readonly Regex Height = Pattern(FitMemberStrings.b("!X{xzX~X!X{xzX~X!{xX}X{x~X!{xX}X{x~X{x!V~x}}!X|}!N!~xx{!~x{UNUU!!zNUU!!NUU!!~xX}}x"));
    static readonly Regex Width = Pattern(FitMemberStrings.b("!~X{X~X!~X{X~X!Xzx}!x{x~X!x{x~X!Cx|!X{xzX~X!X{xzX~X{xx}!V~x}}!X|}!N!~xx{!~x{UNUU!!zNUU!!NUU!!~xX}}x"));
    static readonly Regex NotSize = Pattern(FitMemberStrings.b("!Cx||X~X!~Xz{!Vx~xxzX~!Cx~xX}!{!X|x|x{x!V~x}x!~~~X!T~!N!{x!X{xzX~!X~"));
    static readonly Regex Size = new(FitMemberStrings.b("!Cx!{!Xx!X~!~|~}zX!NUU!!Xx!X~!~|~}zX!NUUR!x{x!NUUR!X{x|!!~|x!}xxX~!NUUR!x{x{!zxzX~!NCx!{!~!NUUR!X{x|!!~|x!}xxX~!NUUR!x{x{!zxzX~!NCx!{!~!NUUR!x{xX}X!~X{X~!X|x}!}NUCx|~U!NUUR!x{xX}X!~X{X~!X|x}!}NUu"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static SectionShape ShapeFromName(string name)
    {
        string cleaned = Words(name);
        foreach (var (shape, pattern) in ShapePatterns)
            if (pattern.IsMatch(cleaned)) return shape;
        return SectionShape.Unknown;
    }

    public static bool IsWeb(string name) => Web.IsMatch(Words(name));

    public static bool IsFlange(string name) => Flange.IsMatch(Words(name));

    public static bool IsPlate(string name) => Plate.IsMatch(Words(name));

    /// <summary>
    /// A name that also matches NotSize is never a height, even when Height matches it; IsWidth
    /// applies the same exclusion.
    /// </summary>
    public static bool IsHeight(string name) { string key = Words(name); return Height.IsMatch(key) && !NotSize.IsMatch(key); }

    public static bool IsWidth(string name) { string key = Words(name); return Width.IsMatch(key) && !NotSize.IsMatch(key); }

    public static (double First, double Second)? SizeFromName(string name)
    {
        // Size is matched against the name as given, not against Words(name), so underscores and
        // case are still present here.
        var match = Size.Match(name);
        if (!match.Success) return null;
        double a = Number(match, FitMemberStrings.b("!X"));
        double b = Number(match, FitMemberStrings.b("!x{}"));
        string unit = (match.Groups[FitMemberStrings.b("!CUx{U")].Value + match.Groups[FitMemberStrings.b("!CU~U")].Value).ToLowerInvariant();
        // Millimetres unless the unit marks inches; without a unit, figures under 50 are inches.
        double factor = !(unit.Contains(FitMemberStrings.b("!zxV")) || unit.Contains(FitMemberStrings.b("!zxVx")) || unit.Contains(FitMemberStrings.b("!zxV{}!{zx~")))
                && (unit.Contains(FitMemberStrings.b("!zxVU!zx{")) || a >= 50 && b >= 50) ? 1.0 : 25.4;
        // A zero figure gives null rather than a size.
        return a > 0 && b > 0 ? (a * factor, b * factor) : null;
    }

    static double Number(Match match, string group)
    {
        double value = double.Parse(match.Groups[group].Value, System.Globalization.CultureInfo.InvariantCulture);
        // A fractional part is added only when both companion groups matched and the denominator
        // is positive, so 3 with 1 over 2 gives 3.5, and a zero denominator leaves just 3.
        if (match.Groups[group + FitMemberStrings.b("!X?")].Success && match.Groups[group + FitMemberStrings.b("!~")].Success)
        {
            double denominator = double.Parse(match.Groups[group + FitMemberStrings.b("!~")].Value, System.Globalization.CultureInfo.InvariantCulture);
            if (denominator > 0) value += double.Parse(match.Groups[group + FitMemberStrings.b("!X?")].Value, System.Globalization.CultureInfo.InvariantCulture) / denominator;
        }
        return value;
    }

    // The type's name in a comparable form: underscores become spaces, trimmed and lower case.
    static string Words(string name)
        => Regex.Replace(name, FitMemberStrings.b("!]z!}NyUd!"), FitMemberStrings.b("!!NU")).Replace('_', ' ').Trim().ToLowerInvariant();

    /// <summary>
    /// Compiled case-insensitive and culture-invariant, so that matching does not depend on the
    /// current locale.
    /// </summary>
    static Regex Pattern(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
