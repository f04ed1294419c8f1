using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ConvertMep.Core;

namespace ConvertMep;

/// <summary>
/// Reads the chosen centerlines and finds, through their connectors and fittings, the junctions
/// between them and the ends that cannot be joined again after the conversion.
/// </summary>
static class MepReader
{
    /// <summary>
    /// Null for anything that is not a pipe, duct or conduit with a located line of some length.
    /// </summary>
    public static SourceCurve? Read(Element element)
    {
        if (SourceCurve.KindOf(element) is not MepKind kind || element.Location is not LocationCurve location)
            return null;
        XYZ start = location.Curve.GetEndPoint(0), end = location.Curve.GetEndPoint(1);
        if (start.DistanceTo(end) < 1.0e-6)
            return null;
        var curve = (MEPCurve)element;
        var type = element.Document.GetElement(element.GetTypeId()) as MEPCurveType;
        // Pipes and conduits are always round; a duct is round only when its type is.
        bool round = kind != MepKind.Duct || type?.Shape == ConnectorProfileType.Round;
        return new SourceCurve(curve, kind, type?.Name ?? string.Empty, round ? curve.Diameter : 0.0, round, start, end);
    }

    /// <summary>
    /// Sections that are not round are skipped. A fitting whose every end joins a converted curve
    /// becomes a junction named by its number of ends and its bend; curve ends joined directly are
    /// a straight junction; an end joined to anything that is not converted stays open.
    /// </summary>
    public static ConvertPlan Plan(List<SourceCurve> sources, MepKind kind)
    {
        var plan = new ConvertPlan();
        foreach (SourceCurve source in sources)
        {
            if (source.Round)
                plan.Convert.Add(source);
            else
                plan.Skipped.Add((source, "its section is not round, so it has no " + Names.Kind(kind).ToLowerInvariant() + " size"));
        }
        Dictionary<ElementId, SourceCurve> byId = plan.Convert.ToDictionary(source => source.Id);
        // Every fitting and direct joint is met once from each end it joins; only the first
        // meeting records it.
        var fittings = new HashSet<ElementId>();
        var direct = new HashSet<CurveEnd>();
        foreach (SourceCurve source in plan.Convert)
            for (int end = 0; end < 2; end++)
            {
                var here = new CurveEnd(source, end);
                foreach (Connector other in Joined(NearestEnd(source.Element, source.EndPoint(end))))
                {
                    if (other.Owner is FamilyInstance fitting && IsFitting(fitting))
                    {
                        if (fittings.Add(fitting.Id))
                            AddFitting(plan, byId, fitting);
                    }
                    else if (byId.TryGetValue(other.Owner.Id, out SourceCurve? next))
                    {
                        if (direct.Contains(here))
                            continue;
                        var there = new CurveEnd(next, EndAt(next, other.Origin));
                        direct.Add(there);
                        plan.Junctions.Add(new Junction(null, null, JunctionKind.Straight, new List<CurveEnd> { here, there },
                            null, BendGeometry.BendAngle(source.Inward(end), next.Inward(there.End))));
                    }
                    else
                        plan.OpenEnds.Add(new OpenEnd(source, "it joins element " + other.Owner.Id + ", which is not converted"));
                }
            }
        return plan;
    }

    /// <summary>
    /// Two ends make an elbow, or an in-line fitting when they run straight on; three a tee and
    /// four a cross. An elbow keeps the radius derived from the lines of its two curves.
    /// </summary>
    static void AddFitting(ConvertPlan plan, Dictionary<ElementId, SourceCurve> byId, FamilyInstance fitting)
    {
        var ends = new List<CurveEnd>();
        bool complete = true;
        foreach (Connector connector in FittingConnectors(fitting))
        {
            Connector? joined = Joined(connector).FirstOrDefault(other => byId.ContainsKey(other.Owner.Id));
            if (joined == null)
                complete = false;
            else
                ends.Add(new CurveEnd(byId[joined.Owner.Id], EndAt(byId[joined.Owner.Id], joined.Origin)));
        }
        string place = "fitting \"" + fitting.Name + "\" (" + fitting.Id + ")";
        if (!complete || ends.Count < 2 || ends.Count > 4)
        {
            foreach (CurveEnd end in ends)
                plan.OpenEnds.Add(new OpenEnd(end.Curve, place + (complete
                    ? " has a shape that cannot be placed again"
                    : " also joins elements that are not converted")));
            return;
        }
        List<Vec3> inward = ends.Select(end => end.Curve.Inward(end.End)).ToList();
        JunctionKind kind = ends.Count switch
        {
            3 => JunctionKind.Tee,
            4 => JunctionKind.Cross,
            _ => BendGeometry.IsStraight(inward[0], inward[1]) ? JunctionKind.Fitting : JunctionKind.Elbow
        };
        double? radius = kind == JunctionKind.Elbow
            ? BendGeometry.CenterRadius(ToVec(ends[0].Curve.EndPoint(ends[0].End)), inward[0],
                ToVec(ends[1].Curve.EndPoint(ends[1].End)), inward[1])
            : null;
        plan.Junctions.Add(new Junction(fitting.Id, fitting.Name, kind, ends, radius,
            BendGeometry.BendAngle(inward[0], inward[1])));
    }

    static bool IsFitting(FamilyInstance instance) => instance.Category?.BuiltInCategory
        is BuiltInCategory.OST_PipeFitting or BuiltInCategory.OST_DuctFitting or BuiltInCategory.OST_ConduitFitting;

    /// <summary>
    /// The connectors of other pipes, ducts, conduits and family instances joined to this one.
    /// </summary>
    static IEnumerable<Connector> Joined(Connector? connector) => connector == null
        ? Enumerable.Empty<Connector>()
        : connector.AllRefs.Cast<Connector>().Where(other =>
            other.Owner is MEPCurve or FamilyInstance && other.Owner.Id != connector.Owner.Id);

    static Connector? NearestEnd(MEPCurve curve, XYZ point)
        => EndConnectors(curve).OrderBy(connector => connector.Origin.DistanceTo(point)).FirstOrDefault();

    /// <summary>0 for the start, 1 for the end, whichever is nearer to the point.</summary>
    static int EndAt(SourceCurve curve, XYZ point) => curve.Start.DistanceTo(point) <= curve.End.DistanceTo(point) ? 0 : 1;

    public static IEnumerable<Connector> FittingConnectors(FamilyInstance fitting)
        => fitting.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>() ?? Enumerable.Empty<Connector>();

    /// <summary>The curve's connectors; callers take the one nearest to an end point.</summary>
    public static IEnumerable<Connector> EndConnectors(MEPCurve curve)
        => curve.ConnectorManager.Connectors.Cast<Connector>();

    /// <summary>
    /// A number parameter whose name mentions a radius, on the fitting or its type.
    /// </summary>
    public static bool IsBendRadius(Parameter parameter)
        => parameter.StorageType == StorageType.Double
            && parameter.Definition?.Name.IndexOf("Radius", StringComparison.OrdinalIgnoreCase) >= 0;

    public static Vec3 ToVec(XYZ point) => new(point.X, point.Y, point.Z);
}

/// <summary>
/// A chosen centerline as it was before the conversion. Its values are kept, since the element
/// itself is deleted during the run.
/// </summary>
sealed class SourceCurve
{
    public SourceCurve(MEPCurve element, MepKind kind, string typeName, double diameter, bool round, XYZ start, XYZ end)
    {
        Element = element;
        Id = element.Id;
        Kind = kind;
        TypeName = typeName;
        Diameter = diameter;
        Round = round;
        Start = start;
        End = end;
    }

    public MEPCurve Element { get; }
    public ElementId Id { get; }
    public MepKind Kind { get; }
    public string TypeName { get; }
    /// <summary>Zero for a section that is not round.</summary>
    public double Diameter { get; }
    public bool Round { get; }
    public XYZ Start { get; }
    public XYZ End { get; }

    /// <summary>End 0 is the start point, end 1 the end point.</summary>
    public XYZ EndPoint(int end) => end == 0 ? Start : End;

    /// <summary>The direction from the given end into the curve.</summary>
    public Vec3 Inward(int end) => MepReader.ToVec(end == 0 ? End - Start : Start - End).Normalize();

    public static MepKind? KindOf(Element element) => element switch
    {
        Pipe => MepKind.Pipe,
        Conduit => MepKind.Conduit,
        Duct => MepKind.Duct,
        _ => null
    };
}

/// <summary>
/// What a conversion to one kind would do: the curves it converts and those it keeps, the
/// junctions it joins again and the ends it leaves open.
/// </summary>
sealed class ConvertPlan
{
    public List<SourceCurve> Convert { get; } = new();
    public List<(SourceCurve, string)> Skipped { get; } = new();
    public List<OpenEnd> OpenEnds { get; } = new();
    public List<Junction> Junctions { get; } = new();
}

sealed record OpenEnd(SourceCurve Curve, string Reason);

/// <summary>One end of a chosen curve: 0 for its start, 1 for its end.</summary>
sealed record CurveEnd(SourceCurve Curve, int End);

/// <summary>
/// A fitting, or a direct joint when FittingId is null, whose ends all lie on converted curves.
/// OldRadius is set for elbows only.
/// </summary>
sealed record Junction(ElementId? FittingId, string? FittingName, JunctionKind Kind, IList<CurveEnd> Ends,
    double? OldRadius, double BendAngle);
