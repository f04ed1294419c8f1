using Autodesk.Revit.DB;

namespace RoundWalls;

/// <summary>
/// Formats and parses feet-inch length text using the document's current display units.
///
/// Revit units may round lengths coarsely, so a finer display accuracy is tried when one is
/// valid for the current unit. Unlike a plain decimal inch field, this accepts the normal
/// Revit syntax such as 1'-2", 3 15/32", 4.5 and leaves the numeric layer internal to feet.
/// </summary>
internal sealed class LengthText
{
    private readonly Units units;
    private readonly FormatValueOptions? precise;

    public LengthText(Document document)
    {
        this.units = document.GetUnits();
        this.precise = Precise(this.units);
    }

    public string Format(double feet)
    {
        if (this.precise != null)
        {
            try
            {
                return UnitFormatUtils.Format(this.units, SpecTypeId.Length, feet, false, this.precise);
            }
            catch
            {
                // Display must never stop a tool editor from opening.
            }
        }

        return UnitFormatUtils.Format(this.units, SpecTypeId.Length, feet, false);
    }

    public double? Parse(string text)
    {
        // Null on unreadable text, so callers can reject input instead of receiving zero.
        return UnitFormatUtils.TryParse(this.units, SpecTypeId.Length, text, out double parsed)
            ? parsed
            : null;
    }

    private static FormatValueOptions? Precise(Units units)
    {
        try
        {
            FormatOptions current = units.GetFormatOptions(SpecTypeId.Length);
            ForgeTypeId unitType = current.GetUnitTypeId();

            // One 256th of an inch (1/256/12 ft) expressed in the document's display unit, e.g.
            // about 0.0992 for millimetres.
            double s256 = UnitUtils.ConvertFromInternalUnits(1.0 / 256.0 / 12.0, unitType);
            // Smallest power of ten at or above that step, for decimal units that only accept
            // powers of ten; 0.0992 mm gives 0.1.
            double power = System.Math.Pow(10.0, System.Math.Ceiling(System.Math.Log10(s256)));
            double[] candidates = { s256, 1.0 / 256.0, 1.0 / 256.0 / 12.0, power };

            // Candidates are tried in order and the first valid one finer than the current
            // accuracy wins; if none qualifies, null is returned and Format uses the document's
            // own options.
            foreach (double accuracy in candidates)
            {
                var options = new FormatOptions(unitType);
                if (accuracy < current.Accuracy && options.IsValidAccuracy(accuracy))
                {
                    options.Accuracy = accuracy;
                    if (options.CanSuppressTrailingZeros())
                    {
                        options.SuppressTrailingZeros = true;
                    }

                    // Keeps the document's unit symbol when the new options accept it, so precise
                    // text reads like ordinary text.
                    ForgeTypeId symbol = current.GetSymbolTypeId();
                    if (options.IsValidSymbol(symbol))
                    {
                        options.SetSymbolTypeId(symbol);
                    }

                    var formatted = new FormatValueOptions();
                    formatted.SetFormatOptions(options);
                    return formatted;
                }
            }
        }
        catch
        {
            // Ordinary units still format correctly above.
        }

        return null;
    }
}
