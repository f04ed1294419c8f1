/*
 * Replaces each MEP curve listed in a conversion plan with a new pipe, conduit or duct at the same
 * endpoints, then rebuilds the joints between the replacements. Run drives everything inside one
 * TransactionGroup. A first transaction creates all new curves, deletes the old curves together
 * with any fitting whose ends were all converted, and commits; then each junction gets its own
 * transaction in Connect, so a failed joint is undone alone. Elbows may have their bend radius
 * tuned through MatchRadius, TryParameters and TryOwnType. Every transaction comes from Start,
 * which resets the shared lastFailure text that FailureHandler fills and callers read after a
 * failed commit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using ConvertMep.Core;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace ConvertMep;

static class MepConverter
{
    const string Title = "Convert MEP";
    /// <summary>
    /// Revit's internal length unit is the foot, so this is one millimetre; it is the tolerance for
    /// radius and tangent-length comparisons.
    /// </summary>
    const double RadiusTolerance = 1.0 / 304.8;
    /// <summary>
    /// Holds the description of the first error in the most recent transaction; Start clears it and
    /// FailureHandler only fills it while it is null.
    /// </summary>
    static string? lastFailure;

    /// <summary>
    /// Deletes every warning so it cannot block a commit; if any message of higher severity
    /// remains, it asks for a rollback, which makes Commit report failure to the caller.
    /// </summary>
    sealed class FailureHandler : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            var unresolved = false;
            foreach (FailureMessageAccessor failure in accessor.GetFailureMessages())
            {
                if (failure.GetSeverity() == FailureSeverity.Warning)
                {
                    accessor.DeleteWarning(failure);
                    continue;
                }
                unresolved = true;
                lastFailure ??= failure.GetDescriptionText();
            }
            return unresolved
                ? FailureProcessingResult.ProceedWithRollBack
                : FailureProcessingResult.Continue;
        }
    }

    /// <summary>
    /// Problems are collected in the result rather than thrown. One failed curve or joint does not
    /// stop the others; only a failed first commit undoes everything.
    /// </summary>
    public static ConvertResult Run(Document document, ConvertPlan plan, TargetChoice target)
    {
        var result = new ConvertResult();
        // Keyed by the id of the source curve, not the new one, so key presence means "this source
        // was converted" and lookups from plan data work directly.
        var created = new Dictionary<ElementId, MEPCurve>();

        // Wrapping the per-junction transactions in a group lets them be merged into one undo step
        // at the end, or discarded together when nothing was converted.
        using var outerGroup = new TransactionGroup(document, Title);
        outerGroup.Start();

        using (var transaction = Start(document, Title))
        {
            foreach (SourceCurve source in plan.Convert)
            {
                // A curve that cannot be created is left out of created, so it is neither deleted
                // nor joined, and every junction touching it is skipped later.
                try
                {
                    created[source.Id] = Create(document, source, target);
                }
                catch (ApplicationException error)
                {
                    Problem(result, source.Id, $"{Names.Kind(source.Kind)} {source.Id}: {error.Message}");
                }
            }

            // A fitting is deleted only when all of its ends were converted; a fitting with any
            // unconverted end stays attached to its old curve. The converted source curves are
            // added to the same list.
            List<ElementId> remove = plan.Junctions
                .Where(junction => junction.FittingId != null
                    && junction.Ends.All(end => created.ContainsKey(end.Curve.Id)))
                .Select(junction => junction.FittingId!)
                .Concat(created.Keys)
                .ToList();
            document.Delete(remove);

            // A refused commit rolls back the whole group, so no new curves exist. The summary
            // goes first and the per-element ids are cleared, since the ids recorded so far no
            // longer point at results of this run.
            if (transaction.Commit() != TransactionStatus.Committed)
            {
                outerGroup.RollBack();
                result.Problems.Insert(0, "Could not replace the selected pipe. " + (lastFailure ?? "Revit refused the change") + ".");
                result.ProblemIds.Clear();
                return result;
            }
        }

        // Counts every curve that was created, even one removed later; NewIds lists only the
        // curves that still exist.
        result.Converted = created.Count;
        result.NewIds.AddRange(created.Values.Where(curve => curve.IsValidObject).Select(curve => curve.Id));

        // Maps a source id to the phrase explaining which junction's work removed its new curve,
        // so the removal is reported once and later junctions can quote the reason.
        var removedBy = new Dictionary<ElementId, string>();
        foreach (Junction junction in plan.Junctions)
        {
            // Junctions with an unconverted end kept their old fitting, so there is nothing to
            // rebuild.
            if (!junction.Ends.All(end => created.ContainsKey(end.Curve.Id)))
                continue;
            // A new curve can vanish during an earlier junction's work; joining to it would fail,
            // so the junction is reported and skipped.
            List<CurveEnd> missing = junction.Ends.Where(end => !created[end.Curve.Id].IsValidObject).ToList();
            if (missing.Count > 0)
            {
                result.Problems.Add(
                    "The work on " + Where(junction) + " was not completed because "
                    + string.Join(" and ", missing.Select(end =>
                        "the new " + Names.Kind(end.Curve.Kind) + " " + end.Curve.Id + " no longer exists"
                        + (removedBy.TryGetValue(end.Curve.Id, out string? because) ? " " + because : ""))) + ".");
                continue;
            }
            try
            {
                // Connect records its own failures; this catch covers exceptions that escape it,
                // such as building the connector list.
                Connect(document, junction, created, result);
            }
            catch (Exception error)
            {
                result.Problems.Add("The work on " + Where(junction) + " was not completed because " + error.Message + ".");
            }
            // After each junction every new curve is checked again, so a curve deleted as a side
            // effect is blamed on the first junction after which it was found missing.
            foreach (KeyValuePair<ElementId, MEPCurve> pair in created)
            {
                if (!pair.Value.IsValidObject && !removedBy.ContainsKey(pair.Key))
                {
                    removedBy[pair.Key] = "removed by " + Where(junction) + " revision";
                    // Keys of created come from plan.Convert, so this lookup finds the source.
                    SourceCurve source = plan.Convert.First(curve => curve.Id == pair.Key);
                    result.Problems.Add("The new " + Names.Kind(source.Kind) + " " + pair.Key + " was " + removedBy[pair.Key] + ".");
                }
            }
        }

        // Open ends are reported only when their new curve was created and still exists; they are
        // marked as problems so the user can find them.
        foreach (OpenEnd open in plan.OpenEnds)
        {
            if (created.TryGetValue(open.Curve.Id, out MEPCurve? curve) && curve.IsValidObject)
            {
                Problem(result, curve.Id,
                    Names.Kind(target.Kind) + " " + curve.Id + " remains unconnected because " + open.Reason + ".");
            }
        }

        // With at least one converted curve the group becomes one undo step; with none, even
        // committed deletions are undone.
        if (result.Converted > 0)
            outerGroup.Assimilate();
        else
            outerGroup.RollBack();
        return result;
    }

    /// <summary>
    /// Any target kind other than Pipe or Conduit creates a duct. The system type is passed only
    /// for pipes and ducts. After creation the diameter, comments, mark, workset and creation phase
    /// are copied from the source where the parameters exist and are writable.
    /// </summary>
    static MEPCurve Create(Document document, SourceCurve source, TargetChoice target)
    {
        ElementId level = LevelFor(document, source);
        MEPCurve curve;
        BuiltInParameter diameterParameter;
        switch (target.Kind)
        {
            case MepKind.Pipe:
                curve = Pipe.Create(document, target.SystemTypeId!, target.TypeId,
                    level, source.Start, source.End);
                diameterParameter = BuiltInParameter.RBS_PIPE_DIAMETER_PARAM;
                break;
            case MepKind.Conduit:
                curve = Conduit.Create(document, target.TypeId, source.Start, source.End, level);
                diameterParameter = BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM;
                break;
            default:
                curve = Duct.Create(document, target.SystemTypeId!, target.TypeId,
                    level, source.Start, source.End);
                diameterParameter = BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;
                break;
        }
        // When the size lookup gives null, the source diameter is used unchanged.
        double catalog = SizeMatch.Nearest(target.Sizes, source.Diameter) ?? source.Diameter;
        // A new curve without this diameter parameter is left at its type's default size.
        curve.get_Parameter(diameterParameter)?.Set(catalog);
        CopyString(source.Element, curve, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        CopyString(source.Element, curve, BuiltInParameter.ALL_MODEL_MARK);
        // Worksets exist only in workshared documents, so the partition parameter is copied only
        // there, as its integer id.
        if (document.IsWorkshared)
        {
            Parameter? sourceWorkset = source.Element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            Parameter? copy = curve.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            if (sourceWorkset != null && copy != null && !copy.IsReadOnly)
                copy.Set(sourceWorkset.AsInteger());
        }
        Parameter? sourcePhase = source.Element.get_Parameter(BuiltInParameter.PHASE_CREATED);
        Parameter? phaseCopy = curve.get_Parameter(BuiltInParameter.PHASE_CREATED);
        // An invalid phase id is not copied, so the new element keeps the phase Revit gave it.
        if (sourcePhase != null && phaseCopy != null
            && !phaseCopy.IsReadOnly && sourcePhase.AsElementId() != ElementId.InvalidElementId)
            phaseCopy.Set(sourcePhase.AsElementId());
        return curve;
    }

    /// <summary>
    /// Uses the source's reference level when it has one. Otherwise it takes the highest level at
    /// or below the lower endpoint, with a 1e-6 ft allowance; with levels at 0, 10 and 20 ft and
    /// endpoints at z 12 and 15, z is 12 and the 10 ft level wins. When every level is above z, the
    /// lowest level is used.
    /// </summary>
    static ElementId LevelFor(Document document, SourceCurve source)
    {
        if (source.Element.ReferenceLevel is Level level)
            return level.Id;
        double z = Math.Min(source.Start.Z, source.End.Z);
        List<Level> levels = new FilteredElementCollector(document).OfClass(typeof(Level))
            .Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
        return (levels.LastOrDefault(l => l.ProjectElevation <= z + 1.0e-6) ?? levels.First()).Id;
    }

    /// <summary>
    /// Empty or missing source text is not copied, so the target keeps its own value.
    /// </summary>
    static void CopyString(Element from, Element to, BuiltInParameter parameter)
    {
        string? value = from.get_Parameter(parameter)?.AsString();
        Parameter? target = to.get_Parameter(parameter);
        if (!string.IsNullOrEmpty(value) && target != null && !target.IsReadOnly)
            target.Set(value);
    }

    /// <summary>
    /// Gives the junction label used in problem messages; junctions without a fitting id are direct
    /// joints.
    /// </summary>
    static string Where(Junction junction) => junction.FittingId == null
        ? "a direct joint"
        : "fitting \"" + (junction.FittingName ?? "unnamed") + "\" (" + junction.FittingId + ")";

    /// <summary>
    /// Runs in its own transaction so a failed joint rolls back only its own changes. The
    /// connectors are the new curves' end connectors nearest the old end points, in the order of
    /// junction.Ends, and the fitting calls index into that order.
    /// </summary>
    static void Connect(Document document, Junction junction,
        Dictionary<ElementId, MEPCurve> created, ConvertResult result)
    {
        List<Connector> connectors = junction.Ends.Select(end =>
            NearestEnd(created[end.Curve.Id], end.Curve.EndPoint(end.End))).ToList();
        string place = Where(junction);
        // The ids are captured before the transaction because they are reported even when the
        // joint fails.
        List<ElementId> parts = junction.Ends.Select(end => created[end.Curve.Id].Id).ToList();
        using Transaction transaction = Start(document, Title);
        string? radiusProblem = null;
        try
        {
            FamilyInstance? fitting = null;
            switch (junction.Kind)
            {
                case JunctionKind.Elbow:
                    fitting = document.Create.NewElbowFitting(connectors[0], connectors[1]);
                    // Radius tuning happens inside this transaction, so it is committed or rolled
                    // back with the elbow. Its message is recorded only after a successful commit.
                    if (junction.OldRadius != null)
                        radiusProblem = MatchRadius(document, fitting!, junction, result);
                    break;
                case JunctionKind.Tee:
                {
                    (int main, int branch) = BendGeometry.MainPair(junction.Ends.Select(end => end.Curve.Inward(end.End)).ToList());
                    // The three indices are 0, 1 and 2 and sum to 3, so this is the index left
                    // over; with a pair of 0 and 2 it gives 1.
                    int side = 3 - main - branch;
                    fitting = document.Create.NewTeeFitting(connectors[main], connectors[branch], connectors[side]);
                    break;
                }
                case JunctionKind.Cross:
                {
                    (int main, int branch) = BendGeometry.MainPair(junction.Ends.Select(end => end.Curve.Inward(end.End)).ToList());
                    // The two indices of a four-way junction not in the pair from MainPair, in
                    // ascending order.
                    int[] other = Enumerable.Range(0, 4).Where(i => i != main && i != branch).ToArray();
                    fitting = document.Create.NewCrossFitting(connectors[main], connectors[branch], connectors[other[0]], connectors[other[1]]);
                    break;
                }
                default:
                    ConnectStraight(document, junction, connectors);
                    break;
            }
            // A refused commit becomes an exception so the catch below records it with the reason
            // from FailureHandler.
            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException(lastFailure ?? "Revit refused the join.");
            // Counted only after a successful commit; a direct join or straight fitting counts
            // even though it adds no fitting id.
            result.Connected++;
            if (fitting != null && fitting.IsValidObject)
            {
                result.NewIds.Add(fitting.Id);
                if (radiusProblem != null)
                    Problem(result, fitting.Id, radiusProblem.Replace("{id}", fitting.Id.ToString()));
            }
        }
        catch (Exception error)
        {
            // After a failed commit the transaction is no longer started, so the rollback is
            // attempted only when the exception came before the commit.
            if (transaction.GetStatus() == TransactionStatus.Started)
                transaction.RollBack();
            foreach (ElementId id in parts)
                if (!result.ProblemIds.Contains(id))
                    result.ProblemIds.Add(id);
            result.Problems.Add("The work on " + place + " joining " + string.Join(", ", parts)
                + " was not completed because " + error.Message + ".");
        }
    }

    /// <summary>
    /// Joins two collinear ends. Coincident ends within 0.0001 ft are connected directly, different
    /// diameters get a transition, and equal diameters get a union. When no union can be placed,
    /// both ends are moved to their midpoint and connected.
    /// </summary>
    static void ConnectStraight(Document document, Junction junction, List<Connector> connectors)
    {
        Connector a = connectors[0], b = connectors[1];
        if (a.Origin.DistanceTo(b.Origin) < 0.0001)
        {
            a.ConnectTo(b);
            return;
        }
        if (Math.Abs(((MEPCurve)a.Owner).Diameter - ((MEPCurve)b.Owner).Diameter) > 1.0e-6)
        {
            document.Create.NewTransitionFitting(a, b);
            return;
        }
        try
        {
            // The union attempt runs in a subtransaction so a failed attempt leaves no partial
            // changes before the fallback; the outer catch also covers a failure to start it.
            using var sub = new SubTransaction(document);
            sub.Start();
            try { document.Create.NewUnionFitting(a, b); sub.Commit(); return; }
            catch (ApplicationException) { sub.RollBack(); }
        }
        catch (ApplicationException) { }
        // Ends at (0,0,0) and (0.2,0,0) both move to (0.1,0,0).
        XYZ middle = (a.Origin + b.Origin) / 2.0;
        MoveEnd((MEPCurve)a.Owner, a.Origin, middle);
        MoveEnd((MEPCurve)b.Owner, b.Origin, middle);
        document.Regenerate();
        // The connectors are fetched again after regeneration, because the curves' geometry has
        // changed and the earlier connector objects still describe the old positions.
        MEPCurve first = (MEPCurve)a.Owner, second = (MEPCurve)b.Owner;
        Connector af = NearestEnd(first, middle), bf = NearestEnd(second, middle);
        af.ConnectTo(bf);
    }

    /// <summary>
    /// Replaces whichever endpoint is nearer to from; on a tie the start point moves.
    /// </summary>
    static void MoveEnd(MEPCurve curve, XYZ from, XYZ to)
    {
        var location = (LocationCurve)curve.Location;
        XYZ a = location.Curve.GetEndPoint(0), b = location.Curve.GetEndPoint(1);
        location.Curve = a.DistanceTo(from) <= b.DistanceTo(from)
            ? Line.CreateBound(to, b) : Line.CreateBound(a, to);
    }

    /// <summary>
    /// Returns null when the elbow ends up with the old radius, otherwise a message explaining
    /// which radius was kept. A bend of radius R and angle θ has tangent length R·tan(θ/2), which
    /// is what the probes in TryParameters measure. Instance parameters are tried before a
    /// dedicated fitting type.
    /// </summary>
    static string? MatchRadius(Document document, FamilyInstance fitting,
        Junction junction, ConvertResult result)
    {
        double oldRadius = junction.OldRadius!.Value;
        double tanHalf = Math.Tan(junction.BendAngle / 2.0);
        double? current = CurrentRadius(fitting);
        if (current != null && Math.Abs(current.Value - oldRadius) <= RadiusTolerance)
        {
            result.RadiusMatched++;
            return null;
        }
        if (TryParameters(document, fitting, Candidates(fitting.Parameters), oldRadius, tanHalf)
            || TryOwnType(document, fitting, oldRadius, tanHalf))
        {
            result.RadiusMatched++;
            return null;
        }
        // Only a fitting attached to a conduit with a matching entry in the conduit size settings
        // gets the first message; every other fitting gets the generic one.
        double? minimum = ConduitMinimumBendRadius(document, fitting);
        if (minimum != null)
            return "Curve continues exactly at the old radius of "
                + Names.Length(document, minimum.Value) + ", so that radius is kept. The fitting is "
                + Names.Length(document, oldRadius) + ".";
        return "No radius can be specified for this fitting, so the derived "
            + Names.Length(document, oldRadius) + " radius is kept.";
    }

    /// <summary>
    /// Follows the fitting's connectors to each connected conduit, reads its type's standard, and
    /// returns the bend radius of the first size in a matching standard group whose nominal
    /// diameter equals the conduit's within 1e-6 ft. With no standard set, every group is searched.
    /// Any API exception gives null.
    /// </summary>
    static double? ConduitMinimumBendRadius(Document document, FamilyInstance fitting)
    {
        try
        {
            foreach (Connector connector in MepReader.FittingConnectors(fitting))
                foreach (object? reference in connector.AllRefs)
                {
                    if (((Connector)reference!).Owner is not Conduit conduit) continue;
                    if (document.GetElement(conduit.GetTypeId()) is not ConduitType type) continue;
                    string? standard = type.get_Parameter(BuiltInParameter.RBS_CONDUIT_STANDARD_TYPE_PARAM)?.AsValueString();
                    foreach (KeyValuePair<string, ConduitSizes> group in
                        ConduitSizeSettings.GetConduitSizeSettings(document))
                    {
                        if (standard != null && !string.Equals(group.Key, standard, StringComparison.OrdinalIgnoreCase))
                            continue;
                        foreach (ConduitSize size in group.Value)
                            if (Math.Abs(size.NominalDiameter - conduit.Diameter) < 1.0e-6)
                                return size.BendRadius;
                    }
                }
        }
        catch (ApplicationException) { }
        return null;
    }

    /// <summary>
    /// Instance parameters are searched before type parameters; the first bend-radius parameter
    /// that has a value wins.
    /// </summary>
    static double? CurrentRadius(FamilyInstance fitting)
    {
        foreach (ParameterSet set in new[] { fitting.Parameters, fitting.Symbol?.Parameters })
        {
            if (set == null) continue;
            foreach (Parameter parameter in set)
                if (MepReader.IsBendRadius(parameter) && parameter.HasValue)
                    return parameter.AsDouble();
        }
        return null;
    }

    /// <summary>
    /// Each candidate is set and the connector positions are measured to see if the bend really
    /// moved as expected. A radius parameter must move the tangent by ΔR·tan(θ/2). For other
    /// parameters the tangent is probed with a 25% increase (or with 1 when the value is zero),
    /// taken as linear, and solved for; for example, rate 2 with R 1 ft at 90° and no tangent
    /// offset gives 0.5. Every
    /// value that fails is restored.
    /// </summary>
    static bool TryParameters(Document document, FamilyInstance fitting,
        IEnumerable<Parameter> parameters, double oldRadius, double tanHalf)
    {
        foreach (Parameter parameter in parameters)
        {
            double current = parameter.AsDouble();
            bool radius = MepReader.IsBendRadius(parameter);
            try
            {
                double? before = Measure(document, fitting);
                // Nothing has been changed yet, so skipping ahead without restoring is harmless.
                if (before == null)
                    continue;
                if (radius)
                {
                    // For a radius parameter, the tangent must change by the radius change times
                    // tan(θ/2). From 1 ft to 1.5 ft at 90° (tan 45° = 1), it must grow by 0.5 ft,
                    // within one millimetre.
                    if (Math.Abs(current - oldRadius) <= RadiusTolerance) return true;
                    if (parameter.Set(oldRadius))
                    {
                        double? after = Measure(document, fitting);
                        if (after != null && Math.Abs(after.Value - before.Value
                            - (oldRadius - current) * tanHalf) <= RadiusTolerance)
                            return true;
                    }
                }
                else
                {
                    double probe = current > 1.0e-9 ? current * 1.25 : 1.0;
                    if (parameter.Set(probe))
                    {
                        double? probed = Measure(document, fitting);
                        // Rates are derived from one probe, for example value 30 probed at 37.5
                        // moving the tangent from 0.8 to 0.95 ft gives rate 0.02.
                        double rate = probed == null ? 0 : (probed.Value - before.Value) / (probe - current);
                        if (Math.Abs(rate) > 1.0e-9 && tanHalf > 1.0e-6)
                        {
                            // It solves for the value whose tangent equals oldRadius·tan(θ/2).
                            // With that rate and a 1 ft radius at 90°, the target is 1, and 30 +
                            // (1 − 0.8)/0.02 gives 40. A flat rate or a near-zero angle cannot be
                            // solved and is skipped.
                            double candidate = current + (oldRadius * tanHalf - before.Value) / rate;
                            if (candidate > 0 && parameter.Set(candidate))
                            {
                                double? after = Measure(document, fitting);
                                if (after != null
                                    && Math.Abs(after.Value - oldRadius * tanHalf) <= RadiusTolerance)
                                    return true;
                            }
                        }
                    }
                }
            }
            catch (ApplicationException) { }
            // A successful parameter returns earlier and keeps its value; only failed attempts are
            // restored here.
            try { parameter.Set(current); document.Regenerate(); }
            catch (ApplicationException) { }
        }
        return false;
    }

    /// <summary>
    /// Looks for an existing type of the fitting's family named after the old radius and keeps it
    /// if it gives the right radius. Otherwise it duplicates the current type under the first free
    /// name and tunes the copy's parameters. On failure the fitting returns to its original type
    /// and the copy is deleted.
    /// </summary>
    static bool TryOwnType(Document document, FamilyInstance fitting, double oldRadius, double tanHalf)
    {
        FamilySymbol original = fitting.Symbol;
        if (!Candidates(original.Parameters).Any()) return false;
        string baseName = original.Name + "_" + Clean(Names.Length(document, oldRadius));
        // Grouping by name keeps ToDictionary from throwing when two types share a name; the first
        // one is used.
        Dictionary<string, FamilySymbol> existing = original.Family.GetFamilySymbolIds()
            .Select(id => document.GetElement(id) as FamilySymbol).Where(symbol => symbol != null)
            .GroupBy(symbol => symbol!.Name, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First()!, StringComparer.Ordinal);
        string name = baseName;
        // Tries baseName, then baseName_2, baseName_3 and so on while those names exist. If
        // baseName and baseName_2 exist but neither matches, the loop ends with baseName_3 as the
        // name for the new type.
        for (int i = 2; existing.TryGetValue(name, out FamilySymbol? match); i++)
        {
            try
            {
                fitting.ChangeTypeId(match.Id);
                document.Regenerate();
                double? matchedRadius = CurrentRadius(fitting);
                if (matchedRadius != null && Math.Abs(matchedRadius.Value - oldRadius) <= RadiusTolerance)
                    return true;
                fitting.ChangeTypeId(original.Id);
                document.Regenerate();
            }
            catch (ApplicationException) { return false; }
            name = baseName + "_" + i;
        }
        FamilySymbol? created = null;
        try
        {
            created = original.Duplicate(name) as FamilySymbol;
            if (created == null)
                return false;
            fitting.ChangeTypeId(created.Id);
            if (TryParameters(document, fitting, Candidates(created.Parameters), oldRadius, tanHalf))
                return true;
        }
        catch (ApplicationException) { }
        try
        {
            fitting.ChangeTypeId(original.Id);
            if (created != null && created.IsValidObject)
                document.Delete(created.Id);
            document.Regenerate();
        }
        catch (ApplicationException) { }
        return false;
    }

    /// <summary>
    /// Removes every character in the literal set, so formatted length text can be used inside a
    /// type name.
    /// </summary>
    static string Clean(string text) => new(text.Where(ch => "\\:{}[]|;<>?`~".IndexOf(ch) < 0).ToArray());

    /// <summary>
    /// Keeps only writable, double-valued parameters that have a definition. Bend-radius parameters
    /// come first, then plain numbers whose name contains Angle or Half, so TryParameters tries a
    /// direct radius before indirect controls.
    /// </summary>
    static IEnumerable<Parameter> Candidates(ParameterSet parameters)
    {
        var radii = new List<Parameter>();
        var controls = new List<Parameter>();
        foreach (Parameter parameter in parameters)
        {
            if (parameter.IsReadOnly || parameter.StorageType != StorageType.Double || parameter.Definition == null)
                continue;
            string name = parameter.Definition.Name;
            if (MepReader.IsBendRadius(parameter))
                radii.Add(parameter);
            else if ((name.IndexOf("Angle", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Half", StringComparison.OrdinalIgnoreCase) >= 0)
                && parameter.Definition.GetDataType() == SpecTypeId.Number)
                controls.Add(parameter);
        }
        return radii.Concat(controls);
    }

    /// <summary>
    /// Regenerates first so connector positions reflect the latest parameter change; returns null
    /// unless the fitting has exactly two connectors.
    /// </summary>
    static double? Measure(Document document, FamilyInstance fitting)
    {
        document.Regenerate();
        var connectors = MepReader.FittingConnectors(fitting).ToList();
        if (connectors.Count != 2) return null;
        Transform a = connectors[0].CoordinateSystem, b = connectors[1].CoordinateSystem;
        return BendGeometry.TangentLength(MepReader.ToVec(a.Origin), MepReader.ToVec(a.BasisZ),
            MepReader.ToVec(b.Origin), MepReader.ToVec(b.BasisZ));
    }

    /// <summary>
    /// Picks the end connector closest to the point, which is how an old end is matched to the same
    /// end of the new curve.
    /// </summary>
    static Connector NearestEnd(MEPCurve curve, XYZ point)
    {
        return MepReader.EndConnectors(curve).OrderBy(c => c.Origin.DistanceTo(point)).First();
    }

    /// <summary>
    /// The text is always added, but each id is listed once even if it has several problems.
    /// </summary>
    static void Problem(ConvertResult result, ElementId id, string text)
    {
        result.Problems.Add(text);
        if (!result.ProblemIds.Contains(id))
            result.ProblemIds.Add(id);
    }

    /// <summary>
    /// Clears lastFailure before starting, so a later failure message belongs to this transaction.
    /// Each transaction gets its own FailureHandler, and failure messages are cleared after a
    /// rollback.
    /// </summary>
    static Transaction Start(Document document, string name)
    {
        lastFailure = null;
        var transaction = new Transaction(document, name);
        FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new FailureHandler());
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
        transaction.Start();
        return transaction;
    }
}
