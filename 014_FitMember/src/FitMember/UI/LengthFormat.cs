/*
 * Wraps three delegates so one object formats lengths for display, formats them for editing, and
 * parses typed text back to millimeters, with a shared invariant-culture instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FitMember.Core;

namespace FitMember.UI;

/// <summary>Formats and parses lengths given in millimeters.</summary>
internal sealed class LengthFormat
{
    private readonly Func<double, string> show;
    private readonly Func<double, string> edit;
    private readonly Func<string, double?> parse;

    public LengthFormat(Func<double, string> show, Func<double, string> edit, Func<string, double?> parse)
    {
        this.show = show;
        this.edit = edit;
        this.parse = parse;
    }

    public string Show(double millimeters) => show(millimeters);
    public string Edit(double millimeters) => edit(millimeters);
    /// <summary>
    /// Both parsers trim first; ParseNonNegative accepts zero, Parse does not. For example, " 0 "
    /// gives 0 and null respectively, and "-5" gives null from both.
    /// </summary>
    public double? ParseNonNegative(string text) => parse(text.Trim()) is { } value && value >= 0 ? value : null;
    public double? Parse(string text) => parse(text.Trim()) is { } value && value > 0 ? value : null;

    /// <summary>
    /// Display text adds a suffix but edit text does not, so edited text parses straight back;
    /// invariant culture keeps "1.5" valid whatever the system locale.
    /// </summary>
    public static LengthFormat Millimeters { get; } = new(
        mm => mm.ToString(Text.Get(10), System.Globalization.CultureInfo.InvariantCulture) + Text.Get(11),
        mm => mm.ToString(Text.Get(10), System.Globalization.CultureInfo.InvariantCulture),
        text => double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value : null);
}
