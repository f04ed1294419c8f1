using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace AlignConnect.Core
{
    // Moves two MEP curves as a plan says and joins their moving ends with an elbow.
    internal static class AlignConnector
    {
        // The largest of the diameter, width and height the curve has, in feet.
        public static double GetSectionSize(MEPCurve curve)
        {
            return new[]
            {
                BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM,
                BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM
            }.Max(id => curve.get_Parameter(id)?.AsDouble() ?? 0.0);
        }

        // The straight axis of the curve; null when it has none.
        public static Line GetAxis(MEPCurve curve)
        {
            return (curve.Location as LocationCurve)?.Curve as Line;
        }

        // One transaction: both lines are moved, the elbow is placed and, when a type is given,
        // switched to it. Host failures that are not warnings roll it back and come back as the error.
        public static ConnectResult Execute(Document doc, MEPCurve first, MEPCurve second, AlignPlan plan, ElementId elbowTypeId)
        {
            var failures = new FailureCollector();
            using (Transaction tx = new Transaction(doc, AlignConnect.Strings.T("tx.unify")))
            {
                tx.SetFailureHandlingOptions(tx.GetFailureHandlingOptions().SetFailuresPreprocessor(failures));
                tx.Start();
                FamilyInstance fitting;
                try
                {
                    Connector end1 = Move(first, plan.First);
                    Connector end2 = Move(second, plan.Second);
                    fitting = doc.Create.NewElbowFitting(end1, end2);
                    if (elbowTypeId != null && elbowTypeId != fitting.GetTypeId())
                        fitting.ChangeTypeId(elbowTypeId);
                }
                catch (Autodesk.Revit.Exceptions.ApplicationException ex)
                {
                    tx.RollBack();
                    return new ConnectResult { Error = ex.Message, Reason = ex.Message };
                }

                // A rolled-back commit without an error text leaves Error null for the caller's
                // generic message.
                if (tx.Commit() != TransactionStatus.Committed)
                    return new ConnectResult
                    {
                        Error = failures.Errors.Count == 0 ? null : string.Join(Environment.NewLine, failures.Errors),
                        Reason = failures.Errors.FirstOrDefault()
                    };
                return new ConnectResult { FittingId = fitting.Id, FittingTypeName = fitting.Symbol?.Name };
            }
        }

        // Puts the moving end where the plan says, keeping the curve's direction, and returns the
        // connector at that end.
        private static Connector Move(MEPCurve curve, PipeEndPlan end)
        {
            Connector connector = curve.ConnectorManager.Connectors.Cast<Connector>()
                .OrderBy(candidate => candidate.Origin.DistanceTo(end.Original))
                .First();
            if (end.Moves)
                ((LocationCurve)curve.Location).Curve = end.MovesStart
                    ? Line.CreateBound(end.Target, end.FixedEnd)
                    : Line.CreateBound(end.FixedEnd, end.Target);
            return connector;
        }
    }
}
