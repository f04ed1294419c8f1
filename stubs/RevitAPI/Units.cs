// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    /// <summary>An identifier of a spec, unit, symbol or parameter group. Compares by its text.</summary>
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId()
            : this(string.Empty)
        {
        }

        public ForgeTypeId(string typeId)
        {
            TypeId = typeId ?? string.Empty;
        }

        public string TypeId { get; }

        public bool Empty() => TypeId.Length == 0;

        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;

        public override bool Equals(object obj) => obj is ForgeTypeId other && Equals(other);

        public override int GetHashCode() => TypeId.GetHashCode();

        public override string ToString() => TypeId;

        public static bool operator ==(ForgeTypeId left, ForgeTypeId right) => left is null ? right is null : left.Equals(right);

        public static bool operator !=(ForgeTypeId left, ForgeTypeId right) => !(left == right);
    }

    /// <summary>Kinds of values (specs).</summary>
    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("spec:length");

        public static ForgeTypeId Area => new ForgeTypeId("spec:area");

        public static ForgeTypeId Volume => new ForgeTypeId("spec:volume");

        public static ForgeTypeId Number => new ForgeTypeId("spec:number");

        public static ForgeTypeId PipeSize => new ForgeTypeId("spec:pipeSize");

        public static ForgeTypeId DuctSize => new ForgeTypeId("spec:ductSize");

        public static ForgeTypeId ConduitSize => new ForgeTypeId("spec:conduitSize");
    }

    /// <summary>Units of measure.</summary>
    public static partial class UnitTypeId
    {
        public static ForgeTypeId Millimeters => new ForgeTypeId("unit:millimeters");

        public static ForgeTypeId SquareMeters => new ForgeTypeId("unit:squareMeters");

        /// <summary>
        /// CubicMeters and General are internal in this stub, so calling code cannot name them,
        /// unlike the Revit API, where UnitTypeId.CubicMeters and UnitTypeId.General are public;
        /// here only Units uses them for its volume and number defaults.
        /// </summary>
        internal static ForgeTypeId CubicMeters => new ForgeTypeId("unit:cubicMeters");

        internal static ForgeTypeId General => new ForgeTypeId("unit:general");
    }

    /// <summary>Groups of parameters.</summary>
    public static partial class GroupTypeId
    {
        public static ForgeTypeId AnalyticalProperties => new ForgeTypeId("group:analyticalProperties");

        public static ForgeTypeId Constraints => new ForgeTypeId("group:constraints");

        public static ForgeTypeId GeometryPositioning => new ForgeTypeId("group:geometryPositioning");
    }

    /// <summary>How a spec is shown: its unit, rounding and symbol.</summary>
    public partial class FormatOptions
    {
        private ForgeTypeId symbol = new ForgeTypeId();
        private double accuracy;

        public FormatOptions(ForgeTypeId unitTypeId)
        {
            if (unitTypeId == null || !UnitTable.Known(unitTypeId))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The unit " + unitTypeId + " is not known.");
            }

            UnitTypeId = unitTypeId;
            accuracy = UnitTable.DefaultAccuracy(unitTypeId);
        }

        public FormatOptions(FormatOptions other)
        {
            UnitTypeId = other.UnitTypeId;
            accuracy = other.accuracy;
            symbol = other.symbol;
            SuppressTrailingZeros = other.SuppressTrailingZeros;
        }

        internal ForgeTypeId UnitTypeId { get; }

        /// <summary>The rounding step in the display unit; decimal units take powers of ten only.</summary>
        public double Accuracy
        {
            get => accuracy;
            set
            {
                if (!IsValidAccuracy(value))
                {
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The accuracy " + value + " is not valid for " + UnitTypeId + ".");
                }

                accuracy = value;
            }
        }

        public bool SuppressTrailingZeros { get; set; }

        public ForgeTypeId GetUnitTypeId() => UnitTypeId;

        public ForgeTypeId GetSymbolTypeId() => symbol;

        public void SetSymbolTypeId(ForgeTypeId symbolTypeId)
        {
            if (!IsValidSymbol(symbolTypeId))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol " + symbolTypeId + " is not valid for " + UnitTypeId + ".");
            }

            symbol = symbolTypeId;
        }

        /// <summary>The empty symbol (none) or the unit's own symbol.</summary>
        public bool IsValidSymbol(ForgeTypeId symbolTypeId) =>
            symbolTypeId != null && (symbolTypeId.Empty() || symbolTypeId == UnitTable.SymbolOf(UnitTypeId));

        public bool IsValidAccuracy(double value)
        {
            if (!(value > 0) || double.IsInfinity(value))
            {
                return false;
            }

            double exponent = Math.Log10(value);
            return Math.Abs(exponent - Math.Round(exponent)) < 1e-9 && exponent <= 3 && exponent >= -12;
        }

        /// <summary>
        /// Always true in this stub, whatever the unit; in Revit the answer depends on the unit, so
        /// code that calls it before setting SuppressTrailingZeros is not tested against units that
        /// refuse it.
        /// </summary>
        public bool CanSuppressTrailingZeros() => true;

        internal string SymbolText => symbol.Empty() ? string.Empty : UnitTable.SymbolText(UnitTypeId);
    }

    /// <summary>Format options to use in place of the document's for one formatting call.</summary>
    public partial class FormatValueOptions
    {
        public FormatValueOptions()
        {
        }

        internal FormatOptions Options { get; private set; }

        public void SetFormatOptions(FormatOptions formatOptions) => Options = new FormatOptions(formatOptions);
    }

    /// <summary>
    /// A document's display units. Metric by default: lengths in millimetres (step 1), areas in
    /// square metres and volumes in cubic metres (step 0.01), without symbols.
    /// </summary>
    public partial class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> options = new Dictionary<ForgeTypeId, FormatOptions>();

        public Units()
        {
            options[SpecTypeId.Length] = new FormatOptions(UnitTypeId.Millimeters);
            options[SpecTypeId.Area] = new FormatOptions(UnitTypeId.SquareMeters);
            options[SpecTypeId.Volume] = new FormatOptions(UnitTypeId.CubicMeters);
            options[SpecTypeId.Number] = new FormatOptions(UnitTypeId.General);
            options[SpecTypeId.PipeSize] = new FormatOptions(UnitTypeId.Millimeters);
            options[SpecTypeId.DuctSize] = new FormatOptions(UnitTypeId.Millimeters);
            options[SpecTypeId.ConduitSize] = new FormatOptions(UnitTypeId.Millimeters);
        }

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
            if (specTypeId == null || !options.TryGetValue(specTypeId, out FormatOptions found))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The spec " + specTypeId + " has no format options.");
            }

            return new FormatOptions(found);
        }

        internal Units Copy()
        {
            var copy = new Units();
            foreach (KeyValuePair<ForgeTypeId, FormatOptions> pair in options)
            {
                copy.options[pair.Key] = new FormatOptions(pair.Value);
            }

            return copy;
        }
    }

    /// <summary>Converts between the internal units (feet, square and cubic feet) and display units.</summary>
    public static partial class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / UnitTable.FeetPer(unitTypeId);

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * UnitTable.FeetPer(unitTypeId);
    }

    /// <summary>Formats and parses values with a document's display units.</summary>
    public static partial class UnitFormatUtils
    {
        /// <summary>
        /// The forEditing argument is ignored in this stub and the text is the same either way,
        /// unlike Revit, where it tells whether the string is meant for editing or for display.
        /// </summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing)
        {
            return Format(units.GetFormatOptions(specTypeId), value);
        }

        /// <summary>
        /// forEditing is ignored here as in the overload above, unlike Revit, where it chooses
        /// between an editing and a display form; options given in formatValueOptions replace the
        /// document's options for the spec.
        /// </summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions formatValueOptions)
        {
            FormatOptions options = formatValueOptions?.Options ?? units.GetFormatOptions(specTypeId);
            return Format(options, value);
        }

        /// <summary>
        /// Reads a number in the spec's display unit, or with a unit of its own: mm, cm, m, feet
        /// and inches (1'-2", 1' 2 1/2", 3 15/32", 4.5'), m², m³.
        /// </summary>
        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(stringToParse))
            {
                return false;
            }

            FormatOptions options;
            try
            {
                options = units.GetFormatOptions(specTypeId);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                return false;
            }

            string text = stringToParse.Trim();
            if (specTypeId == SpecTypeId.Length && TryFeetInches(text, out double feet))
            {
                value = feet;
                return true;
            }

            Match match = Regex.Match(text, @"^([+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?)\s*([a-zA-Z²³0-9]*)$");
            if (!match.Success || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                return false;
            }

            string suffix = match.Groups[2].Value;
            ForgeTypeId unit = suffix.Length == 0 ? options.GetUnitTypeId() : UnitTable.BySymbol(suffix);
            if (unit == null || UnitTable.SpecOf(unit) != UnitTable.SpecOf(options.GetUnitTypeId()))
            {
                return false;
            }

            value = UnitUtils.ConvertToInternalUnits(number, unit);
            return true;
        }

        internal static string Format(FormatOptions options, double value)
        {
            double display = UnitUtils.ConvertFromInternalUnits(value, options.GetUnitTypeId());
            double accuracy = options.Accuracy;
            double rounded = Math.Round(display / accuracy) * accuracy;
            int decimals = Math.Max(0, (int)Math.Round(-Math.Log10(accuracy)));
            string text = rounded.ToString("F" + decimals, CultureInfo.InvariantCulture);
            if (options.SuppressTrailingZeros && text.Contains('.'))
            {
                text = text.TrimEnd('0').TrimEnd('.');
            }

            if (text == "-0")
            {
                text = "0";
            }

            string symbol = options.SymbolText;
            return symbol.Length == 0 ? text : text + " " + symbol;
        }

        private static bool TryFeetInches(string text, out double feet)
        {
            feet = 0;
            if (!text.Contains('\'') && !text.Contains('"'))
            {
                return false;
            }

            Match match = Regex.Match(
                text,
                @"^(?<sign>-)?\s*(?:(?<ft>\d+(?:\.\d+)?)\s*')?\s*-?\s*(?:(?<in>\d+(?:\.\d+)?)?\s*(?:(?<num>\d+)\s*/\s*(?<den>\d+))?\s*"")?$");
            if (!match.Success || (!match.Groups["ft"].Success && !match.Groups["in"].Success && !match.Groups["num"].Success))
            {
                return false;
            }

            double value = 0;
            if (match.Groups["ft"].Success)
            {
                value += double.Parse(match.Groups["ft"].Value, CultureInfo.InvariantCulture);
            }

            double inches = 0;
            if (match.Groups["in"].Success)
            {
                inches += double.Parse(match.Groups["in"].Value, CultureInfo.InvariantCulture);
            }

            if (match.Groups["num"].Success)
            {
                double denominator = double.Parse(match.Groups["den"].Value, CultureInfo.InvariantCulture);
                if (denominator == 0)
                {
                    return false;
                }

                inches += double.Parse(match.Groups["num"].Value, CultureInfo.InvariantCulture) / denominator;
            }

            value += inches / 12.0;
            feet = match.Groups["sign"].Success ? -value : value;
            return true;
        }
    }

    /// <summary>The units the stand-in knows: size in internal units, symbol and default accuracy.</summary>
    internal static class UnitTable
    {
        private static readonly (string Id, string Spec, double FeetPer, string Symbol, double Accuracy)[] Rows =
        {
            ("unit:millimeters", "spec:length", 1.0 / 304.8, "mm", 1),
            ("unit:centimeters", "spec:length", 1.0 / 30.48, "cm", 0.1),
            ("unit:meters", "spec:length", 1.0 / 0.3048, "m", 0.001),
            ("unit:feet", "spec:length", 1.0, "ft", 0.01),
            ("unit:inches", "spec:length", 1.0 / 12.0, "in", 0.01),
            ("unit:squareMeters", "spec:area", 1.0 / (0.3048 * 0.3048), "m²", 0.01),
            ("unit:squareFeet", "spec:area", 1.0, "SF", 0.01),
            ("unit:cubicMeters", "spec:volume", 1.0 / (0.3048 * 0.3048 * 0.3048), "m³", 0.01),
            ("unit:cubicFeet", "spec:volume", 1.0, "CF", 0.01),
            ("unit:general", "spec:number", 1.0, string.Empty, 0.01)
        };

        internal static bool Known(ForgeTypeId unit) => Rows.Any(row => row.Id == unit.TypeId);

        internal static double FeetPer(ForgeTypeId unit)
        {
            foreach (var row in Rows)
            {
                if (row.Id == unit?.TypeId)
                {
                    return row.FeetPer;
                }
            }

            throw new Autodesk.Revit.Exceptions.ArgumentException("The unit " + unit + " is not known.");
        }

        internal static double DefaultAccuracy(ForgeTypeId unit) => Rows.First(row => row.Id == unit.TypeId).Accuracy;

        internal static string SpecOf(ForgeTypeId unit) => Rows.First(row => row.Id == unit.TypeId).Spec;

        internal static string SymbolText(ForgeTypeId unit) => Rows.First(row => row.Id == unit.TypeId).Symbol;

        internal static ForgeTypeId SymbolOf(ForgeTypeId unit) => new ForgeTypeId("symbol:" + SymbolText(unit));

        internal static ForgeTypeId BySymbol(string symbol)
        {
            string wanted = symbol.ToLowerInvariant() switch
            {
                "m2" => "m²",
                "m3" => "m³",
                "sf" => "SF",
                "cf" => "CF",
                "feet" or "foot" => "ft",
                "inch" or "inches" => "in",
                var other => other
            };
            foreach (var row in Rows)
            {
                if (row.Symbol.Length > 0 && string.Equals(row.Symbol, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return new ForgeTypeId(row.Id);
                }
            }

            return null;
        }
    }
}
