// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>The host's built-in parameters. The numbers are the stand-in's own.</summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010100,
        ALL_MODEL_MARK = -1010101,
        ELEM_PARTITION_PARAM = -1010102,
        PHASE_CREATED = -1010103,
        SYMBOL_NAME_PARAM = -1010104,
        HOST_AREA_COMPUTED = -1010105,
        FAMILY_CONTENT_PART_TYPE = -1010106,
        FAMILY_BASE_LEVEL_OFFSET_PARAM = -1010107,
        FAMILY_TOP_LEVEL_PARAM = -1010108,
        FAMILY_TOP_LEVEL_OFFSET_PARAM = -1010109,
        INSTANCE_REFERENCE_LEVEL_PARAM = -1010110,
        STRUCTURAL_BEND_DIR_ANGLE = -1010111,
        Y_JUSTIFICATION = -1010112,
        Z_JUSTIFICATION = -1010113,
        YZ_JUSTIFICATION = -1010114,
        STRUCTURAL_SECTION_COMMON_HEIGHT = -1010115,
        STRUCTURAL_SECTION_COMMON_WIDTH = -1010116,
        STRUCTURAL_SECTION_COMMON_DIAMETER = -1010117,
        STRUCTURAL_SECTION_ISHAPE_WEBTHICKNESS = -1010118,
        STRUCTURAL_SECTION_ISHAPE_FLANGETHICKNESS = -1010119,
        RBS_PIPE_DIAMETER_PARAM = -1010120,
        RBS_CURVE_DIAMETER_PARAM = -1010121,
        RBS_CURVE_WIDTH_PARAM = -1010122,
        RBS_CURVE_HEIGHT_PARAM = -1010123,
        RBS_CONDUIT_DIAMETER_PARAM = -1010124,
        RBS_CONDUIT_STANDARD_TYPE_PARAM = -1010125,
        // The host has one "Standard" parameter of a conduit type; the code names it both ways.
        RBS_CONDUIT_TYPE_STANDARD_PARAM = RBS_CONDUIT_STANDARD_TYPE_PARAM
    }

    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId
    }

    /// <summary>The name, kind of value and group of a parameter.</summary>
    public partial class Definition
    {
        private readonly ForgeTypeId dataType;
        private readonly ForgeTypeId groupTypeId;

        public Definition(string name, ForgeTypeId dataType, ForgeTypeId groupTypeId)
        {
            Name = name ?? string.Empty;
            this.dataType = dataType ?? new ForgeTypeId();
            this.groupTypeId = groupTypeId ?? new ForgeTypeId();
        }

        internal Definition(BuiltInParameter builtInParameter, ForgeTypeId dataType, ForgeTypeId groupTypeId)
            : this(builtInParameter.ToString(), dataType, groupTypeId)
        {
            BuiltInParameter = builtInParameter;
        }

        public string Name { get; }

        internal BuiltInParameter BuiltInParameter { get; } = BuiltInParameter.INVALID;

        public ForgeTypeId GetDataType() => dataType;

        public ForgeTypeId GetGroupTypeId() => groupTypeId;
    }

    /// <summary>
    /// A value of an element. Tests make parameters with the public constructors and add them
    /// with <see cref="Element.AddParameter"/>. Set needs an open transaction and returns false
    /// when the value is of another storage type.
    /// </summary>
    public partial class Parameter
    {
        private readonly Func<Element, object> computed;
        private object value;

        public Parameter(BuiltInParameter builtInParameter, StorageType storageType, object value = null, ForgeTypeId dataType = null)
            : this(new Definition(builtInParameter, dataType ?? DefaultSpec(builtInParameter, storageType), null), storageType, value)
        {
        }

        public Parameter(string name, StorageType storageType, object value = null, ForgeTypeId dataType = null, ForgeTypeId groupTypeId = null)
            : this(new Definition(name, dataType ?? DefaultSpec(storageType), groupTypeId), storageType, value)
        {
        }

        public Parameter(Definition definition, StorageType storageType, object value = null)
        {
            Definition = definition ?? throw new System.ArgumentNullException(nameof(definition));
            StorageType = storageType;
            this.value = Normalize(storageType, value);
        }

        internal Parameter(BuiltInParameter builtInParameter, StorageType storageType, ForgeTypeId dataType, Func<Element, object> computed)
            : this(new Definition(builtInParameter, dataType, null), storageType)
        {
            this.computed = computed;
            IsReadOnly = true;
        }

        public Definition Definition { get; }

        public StorageType StorageType { get; }

        /// <summary>
        /// This stub lets callers set IsReadOnly, while Revit's Parameter only lets them read it.
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>The element that holds the parameter.</summary>
        public Element Element { get; internal set; }

        public bool HasValue => Current != null;

        private object Current => computed != null ? computed(Element) : value;

        public double AsDouble() => Current is double number ? number : 0;

        public int AsInteger() => Current is int number ? number : 0;

        public string AsString() => StorageType == StorageType.String ? Current as string : null;

        public ElementId AsElementId() => Current as ElementId ?? ElementId.InvalidElementId;

        /// <summary>The value as shown: lengths, areas and volumes in the document's display units.</summary>
        public string AsValueString()
        {
            object current = Current;
            switch (StorageType)
            {
                case StorageType.Double when current is double number:
                    ForgeTypeId spec = Definition.GetDataType();
                    Units units = Element?.Document?.GetUnits() ?? new Units();
                    try
                    {
                        return UnitFormatUtils.Format(units.GetFormatOptions(spec), number);
                    }
                    catch (Autodesk.Revit.Exceptions.ArgumentException)
                    {
                        return number.ToString("0.###", CultureInfo.InvariantCulture);
                    }

                case StorageType.Integer when current is int whole:
                    return whole.ToString(CultureInfo.InvariantCulture);
                case StorageType.String:
                    return current as string;
                case StorageType.ElementId when current is ElementId id:
                    return Element?.Document?.GetElement(id)?.Name ?? (id == ElementId.InvalidElementId ? null : id.ToString());
                default:
                    return null;
            }
        }

        public bool Set(double value) => Assign(StorageType.Double, value);

        public bool Set(int value) => Assign(StorageType.Integer, value);

        public bool Set(string value) => Assign(StorageType.String, value);

        public bool Set(ElementId value) => Assign(StorageType.ElementId, value);

        public override string ToString() => Definition.Name + " = " + Current;

        internal object CloneParameter() => MemberwiseClone();

        private bool Assign(StorageType type, object newValue)
        {
            Element?.Document?.EnsureModifiable("Parameter.Set");
            if (IsReadOnly)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter " + Definition.Name + " is read-only.");
            }

            if (type != StorageType)
            {
                return false;
            }

            object old = value;
            value = newValue;
            Element?.Document?.NoteModified(Element, () => value = old);
            return true;
        }

        private static object Normalize(StorageType storageType, object value)
        {
            return storageType switch
            {
                StorageType.Double when value is int whole => (double)whole,
                StorageType.Double when value is float single => (double)single,
                StorageType.Integer when value is bool flag => flag ? 1 : 0,
                _ => value
            };
        }

        private static ForgeTypeId DefaultSpec(BuiltInParameter builtInParameter, StorageType storageType)
        {
            if (storageType != StorageType.Double)
            {
                return new ForgeTypeId();
            }

            switch (builtInParameter)
            {
                case BuiltInParameter.HOST_AREA_COMPUTED:
                    return SpecTypeId.Area;
                case BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE:
                    return SpecTypeId.Number;
                default:
                    string name = builtInParameter.ToString();
                    bool length = name.Contains("DIAMETER") || name.Contains("WIDTH") || name.Contains("HEIGHT")
                        || name.Contains("OFFSET") || name.Contains("THICKNESS");
                    return length ? SpecTypeId.Length : SpecTypeId.Number;
            }
        }

        private static ForgeTypeId DefaultSpec(StorageType storageType) =>
            storageType == StorageType.Double ? SpecTypeId.Number : new ForgeTypeId();
    }

    /// <summary>The parameters of an element.</summary>
    public partial class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> parameters;

        internal ParameterSet(IEnumerable<Parameter> parameters)
        {
            this.parameters = parameters.ToList();
        }

        public int Size => parameters.Count;

        public bool IsEmpty => parameters.Count == 0;

        public IEnumerator GetEnumerator() => parameters.GetEnumerator();
    }
}
