// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using System.Collections;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public enum ConnectorProfileType
    {
        Invalid,
        Round,
        Rectangular,
        Oval
    }

    /// <summary>
    /// A connection point of an MEP element. Its coordinate system's Z axis points out of the
    /// element. The connectors of an MEP curve sit at the ends of its location curve.
    /// </summary>
    public partial class Connector
    {
        private readonly List<Connector> connected = new List<Connector>();
        private readonly Func<Transform> frame;

        /// <summary>A connector at a fixed point facing <paramref name="direction"/> (for fittings and equipment).</summary>
        public Connector(Element owner, XYZ origin, XYZ direction)
        {
            Owner = owner;
            XYZ z = direction.Normalize();
            XYZ x = Plane.Perpendicular(z);
            Transform fixedFrame = new Transform { Origin = origin, BasisX = x, BasisY = z.CrossProduct(x), BasisZ = z };
            frame = () => new Transform(fixedFrame);
        }

        internal Connector(Element owner, Func<Transform> frame)
        {
            Owner = owner;
            this.frame = frame;
        }

        public Element Owner { get; }

        public XYZ Origin => frame().Origin;

        public Transform CoordinateSystem => frame();

        /// <summary>The connectors joined to this one.</summary>
        public ConnectorSet AllRefs => new ConnectorSet(connected);

        public void ConnectTo(Connector connector)
        {
            Owner?.Document.EnsureModifiable("ConnectTo");
            if (connector == null || connector == this)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The connector cannot be connected.");
            }

            if (!connected.Contains(connector))
            {
                connected.Add(connector);
                connector.connected.Add(this);
                Owner?.Document.NoteModified(Owner, () =>
                {
                    connected.Remove(connector);
                    connector.connected.Remove(this);
                });
            }
        }
    }

    /// <summary>A set of connectors.</summary>
    public partial class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> items;

        internal ConnectorSet(IEnumerable<Connector> items)
        {
            this.items = items.ToList();
        }

        public int Size => items.Count;

        public bool IsEmpty => items.Count == 0;

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>The connectors of an element.</summary>
    public partial class ConnectorManager
    {
        private readonly List<Connector> connectors = new List<Connector>();

        /// <summary>
        /// The owner argument is not stored, so this stub's manager has no Owner, unlike Revit's
        /// ConnectorManager, whose Owner property gives the element it belongs to.
        /// </summary>
        internal ConnectorManager(Element owner)
        {
        }

        public ConnectorSet Connectors => new ConnectorSet(connectors);

        /// <summary>Adds a connector to the element (stand-in hook).</summary>
        public Connector AddConnector(Connector connector)
        {
            connectors.Add(connector);
            return connector;
        }
    }

    /// <summary>The MEP side of a family instance.</summary>
    public partial class MEPModel
    {
        internal MEPModel(Element owner)
        {
            ConnectorManager = new ConnectorManager(owner);
        }

        public ConnectorManager ConnectorManager { get; }
    }

    /// <summary>A pipe, duct or conduit run along its location line, with a connector at each end.</summary>
    public partial class MEPCurve : HostObject
    {
        public MEPCurve(Document document)
            : base(document)
        {
            ConnectorManager = new ConnectorManager(this);
            ConnectorManager.AddConnector(new Connector(this, () => EndFrame(0)));
            ConnectorManager.AddConnector(new Connector(this, () => EndFrame(1)));
            AddParameter(new Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, string.Empty));
            AddParameter(new Parameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, string.Empty));
        }

        public ConnectorManager ConnectorManager { get; private set; }

        /// <summary>The diameter parameter's value (0 when the element has none).</summary>
        public double Diameter => get_Parameter(DiameterParameter)?.AsDouble() ?? 0;

        public Level ReferenceLevel
        {
            get => Document.GetElement(LevelId) as Level;
            set => LevelId = value?.Id ?? ElementId.InvalidElementId;
        }

        internal virtual BuiltInParameter DiameterParameter => BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;

        internal override void AfterClone()
        {
            ConnectorManager = new ConnectorManager(this);
            ConnectorManager.AddConnector(new Connector(this, () => EndFrame(0)));
            ConnectorManager.AddConnector(new Connector(this, () => EndFrame(1)));
        }

        internal static void Check(Document document, ElementId id, Type expected, string what)
        {
            Element element = document.GetElement(id);
            if (element == null || !expected.IsInstanceOfType(element))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The " + what + " id " + id + " does not name a " + expected.Name + ".");
            }
        }

        private Transform EndFrame(int end)
        {
            if (!(Location is LocationCurve { Curve: { IsBound: true } curve }))
            {
                return Transform.Identity;
            }

            XYZ direction = curve.ComputeDerivatives(end, true).BasisX.Normalize();
            XYZ z = end == 0 ? direction.Negate() : direction;
            XYZ x = Plane.Perpendicular(z);
            return new Transform { Origin = curve.GetEndPoint(end), BasisX = x, BasisY = z.CrossProduct(x), BasisZ = z };
        }
    }

    /// <summary>A type of pipes, ducts or conduits.</summary>
    public partial class MEPCurveType : ElementType
    {
        public MEPCurveType(Document document)
            : base(document)
        {
        }

        public RoutingPreferenceManager RoutingPreferenceManager { get; private set; } = new RoutingPreferenceManager();

        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;

        internal override void AfterClone() => RoutingPreferenceManager = RoutingPreferenceManager.Copy();
    }

    /// <summary>A type of MEP systems.</summary>
    public partial class MEPSystemType : ElementType
    {
        public MEPSystemType(Document document)
            : base(document)
        {
        }
    }

    /// <summary>A size of a pipe segment or duct.</summary>
    public partial class MEPSize
    {
        /// <summary>
        /// The innerDiameter and usedInSizing arguments are ignored, so this stub has no
        /// InnerDiameter or UsedInSizing, both of which Revit's MEPSize exposes.
        /// </summary>
        public MEPSize(double nominalDiameter, double innerDiameter, double outerDiameter, bool usedInSizeLists, bool usedInSizing)
        {
            NominalDiameter = nominalDiameter;
            OuterDiameter = outerDiameter;
            UsedInSizeLists = usedInSizeLists;
        }

        public double NominalDiameter { get; }

        public double OuterDiameter { get; }

        public bool UsedInSizeLists { get; }
    }

    /// <summary>A segment (material and schedule) of pipes with its sizes.</summary>
    public partial class Segment : Element
    {
        private readonly List<MEPSize> sizes = new List<MEPSize>();

        public Segment(Document document)
            : base(document)
        {
        }

        public ICollection<MEPSize> GetSizes() => new List<MEPSize>(sizes);

        /// <summary>Adds a size (stand-in hook).</summary>
        public void AddSize(MEPSize size) => sizes.Add(size);
    }

    public enum RoutingPreferenceRuleGroupType
    {
        Undefined = -1,
        Segments = 0,
        Elbows,
        Junctions,
        Crosses,
        Transitions,
        Unions
    }

    /// <summary>A rule naming the part (segment or fitting) to use.</summary>
    public partial class RoutingPreferenceRule
    {
        /// <summary>
        /// The description argument is dropped, so this stub has no Description, unlike Revit's
        /// RoutingPreferenceRule, which keeps it there.
        /// </summary>
        public RoutingPreferenceRule(ElementId mepPartId, string description)
        {
            MEPPartId = mepPartId;
        }

        public ElementId MEPPartId { get; }
    }

    /// <summary>The routing rules of an MEP curve type, by group.</summary>
    public partial class RoutingPreferenceManager
    {
        private readonly Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> rules =
            new Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>>();

        internal RoutingPreferenceManager()
        {
        }

        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) =>
            rules.TryGetValue(groupType, out List<RoutingPreferenceRule> list) ? list.Count : 0;

        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index)
        {
            if (!rules.TryGetValue(groupType, out List<RoutingPreferenceRule> list) || index < 0 || index >= list.Count)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("There is no rule " + index + " in group " + groupType + ".");
            }

            return list[index];
        }

        public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule)
        {
            if (!rules.TryGetValue(groupType, out List<RoutingPreferenceRule> list))
            {
                rules[groupType] = list = new List<RoutingPreferenceRule>();
            }

            list.Add(rule);
        }

        internal RoutingPreferenceManager Copy()
        {
            var copy = new RoutingPreferenceManager();
            foreach (KeyValuePair<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> pair in rules)
            {
                copy.rules[pair.Key] = new List<RoutingPreferenceRule>(pair.Value);
            }

            return copy;
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    /// <summary>A pipe.</summary>
    public partial class Pipe : MEPCurve
    {
        public Pipe(Document document)
            : base(document)
        {
            AddParameter(new Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, StorageType.Double, 0.0));
        }

        internal override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;

        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_PipeCurves;

        /// <summary>A pipe of the type and system type on the level, from start to end.</summary>
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            document.EnsureModifiable("Pipe.Create");
            Check(document, pipeTypeId, typeof(PipeType), "pipe type");
            Check(document, systemTypeId, typeof(PipingSystemType), "piping system type");
            Check(document, levelId, typeof(Level), "level");
            Line line = Line.CreateBound(startPoint, endPoint);
            var pipe = new Pipe(document) { Location = new LocationCurve(line), LevelId = levelId };
            pipe.SetTypeId(pipeTypeId);
            return pipe;
        }
    }

    /// <summary>A type of pipes.</summary>
    public partial class PipeType : MEPCurveType
    {
        public PipeType(Document document)
            : base(document)
        {
        }
    }

    /// <summary>A pipe segment.</summary>
    public partial class PipeSegment : Segment
    {
        public PipeSegment(Document document)
            : base(document)
        {
        }
    }

    /// <summary>A type of piping systems.</summary>
    public partial class PipingSystemType : MEPSystemType
    {
        public PipingSystemType(Document document)
            : base(document)
        {
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctShape
    {
        Round,
        Rectangular,
        Oval
    }

    /// <summary>A duct.</summary>
    public partial class Duct : MEPCurve
    {
        public Duct(Document document)
            : base(document)
        {
            AddParameter(new Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, StorageType.Double, 0.0));
            AddParameter(new Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, StorageType.Double, 0.0));
            AddParameter(new Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, StorageType.Double, 0.0));
        }

        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_DuctCurves;

        /// <summary>A duct of the type and system type on the level, from start to end.</summary>
        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ point1, XYZ point2)
        {
            document.EnsureModifiable("Duct.Create");
            Check(document, ductTypeId, typeof(DuctType), "duct type");
            Check(document, systemTypeId, typeof(MechanicalSystemType), "mechanical system type");
            Check(document, levelId, typeof(Level), "level");
            Line line = Line.CreateBound(point1, point2);
            var duct = new Duct(document) { Location = new LocationCurve(line), LevelId = levelId };
            duct.SetTypeId(ductTypeId);
            return duct;
        }
    }

    /// <summary>A type of ducts.</summary>
    public partial class DuctType : MEPCurveType
    {
        public DuctType(Document document)
            : base(document)
        {
        }
    }

    /// <summary>A type of duct systems.</summary>
    public partial class MechanicalSystemType : MEPSystemType
    {
        public MechanicalSystemType(Document document)
            : base(document)
        {
        }
    }

    /// <summary>The sizes of ducts of one shape.</summary>
    public partial class DuctSizes : IEnumerable<MEPSize>
    {
        private readonly List<MEPSize> sizes = new List<MEPSize>();

        internal DuctSizes()
        {
        }

        public int Count => sizes.Count;

        /// <summary>Adds a size (stand-in hook).</summary>
        public void AddSize(MEPSize size) => sizes.Add(size);

        public IEnumerator<MEPSize> GetEnumerator() => sizes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A document's duct sizes, by shape. Empty until tests add sizes.</summary>
    public partial class DuctSizeSettings
    {
        private static readonly ConditionalWeakTable<Document, DuctSizeSettings> Settings = new ConditionalWeakTable<Document, DuctSizeSettings>();

        private readonly Dictionary<DuctShape, DuctSizes> sizes = new Dictionary<DuctShape, DuctSizes>
        {
            [DuctShape.Round] = new DuctSizes(),
            [DuctShape.Rectangular] = new DuctSizes(),
            [DuctShape.Oval] = new DuctSizes()
        };

        private DuctSizeSettings()
        {
        }

        public DuctSizes this[DuctShape ductShape] => sizes[ductShape];

        public static DuctSizeSettings GetDuctSizeSettings(Document document) => Settings.GetValue(document, _ => new DuctSizeSettings());
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A conduit.</summary>
    public partial class Conduit : MEPCurve
    {
        public Conduit(Document document)
            : base(document)
        {
            AddParameter(new Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, StorageType.Double, 0.0));
        }

        internal override BuiltInParameter DiameterParameter => BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM;

        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Conduit;

        /// <summary>A conduit of the type on the level, from start to end.</summary>
        public static Conduit Create(Document document, ElementId conduitType, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            document.EnsureModifiable("Conduit.Create");
            Check(document, conduitType, typeof(ConduitType), "conduit type");
            Check(document, levelId, typeof(Level), "level");
            Line line = Line.CreateBound(startPoint, endPoint);
            var conduit = new Conduit(document) { Location = new LocationCurve(line), LevelId = levelId };
            conduit.SetTypeId(conduitType);
            return conduit;
        }
    }

    /// <summary>A type of conduits.</summary>
    public partial class ConduitType : MEPCurveType
    {
        public ConduitType(Document document)
            : base(document)
        {
        }
    }

    /// <summary>A conduit size.</summary>
    public partial class ConduitSize
    {
        /// <summary>
        /// The innerDiameter and usedInSizing arguments are ignored, so this stub has no
        /// InnerDiameter or UsedInSizing, while Revit's ConduitSize exposes both.
        /// </summary>
        public ConduitSize(double nominalDiameter, double innerDiameter, double outerDiameter, double bendRadius, bool usedInSizeLists, bool usedInSizing)
        {
            NominalDiameter = nominalDiameter;
            OuterDiameter = outerDiameter;
            BendRadius = bendRadius;
            UsedInSizeLists = usedInSizeLists;
        }

        public double NominalDiameter { get; }

        public double OuterDiameter { get; }

        public double BendRadius { get; }

        public bool UsedInSizeLists { get; }
    }

    /// <summary>The sizes of one conduit standard.</summary>
    public partial class ConduitSizes : IEnumerable<ConduitSize>
    {
        private readonly List<ConduitSize> sizes = new List<ConduitSize>();

        internal ConduitSizes()
        {
        }

        public int Count => sizes.Count;

        internal void Add(ConduitSize size) => sizes.Add(size);

        public IEnumerator<ConduitSize> GetEnumerator() => sizes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A document's conduit sizes, by standard name. Empty until tests add sizes.</summary>
    public partial class ConduitSizeSettings : IEnumerable<KeyValuePair<string, ConduitSizes>>
    {
        private static readonly ConditionalWeakTable<Document, ConduitSizeSettings> Settings = new ConditionalWeakTable<Document, ConduitSizeSettings>();

        private readonly Dictionary<string, ConduitSizes> standards = new Dictionary<string, ConduitSizes>();

        private ConduitSizeSettings()
        {
        }

        public static ConduitSizeSettings GetConduitSizeSettings(Document document) => Settings.GetValue(document, _ => new ConduitSizeSettings());

        /// <summary>Adds a size to a standard (stand-in hook).</summary>
        public void AddSize(string standardName, ConduitSize size)
        {
            if (!standards.TryGetValue(standardName, out ConduitSizes sizes))
            {
                standards[standardName] = sizes = new ConduitSizes();
            }

            sizes.Add(size);
        }

        public IEnumerator<KeyValuePair<string, ConduitSizes>> GetEnumerator() => standards.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
