/*
 * Checks a fitted two-point axis, then creates one conduit along it inside a Revit transaction and
 * sets the conduit's diameter to the fit's catalog value. Bad input and failures do not throw to
 * the caller. They return a null id and a message in failureReason.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CreatePipe.Models;

namespace CreateConduit.Services;

internal sealed class ConduitCreator
{
    private const string Title = "Create Conduit";
    private readonly Document _document;
    private readonly ElementId _typeId;
    private readonly ElementId _levelId;

    public ConduitCreator(Document document, ElementId typeId, ElementId levelId)
    {
        _document = document;
        _typeId = typeId;
        _levelId = levelId;
    }

    public ElementId? Create(PipeFitResult fitResult, out string? failureReason)
    {
        failureReason = null;
        // Only a successful fit with exactly two axis end points goes on; a null result, a failed
        // fit or any other point count is rejected before a transaction opens.
        if (fitResult == null || !fitResult.Success || fitResult.AxisEndPoints.Count != 2)
        {
            failureReason = "No conduit fitting was returned.";
            return null;
        }

        var start = fitResult.AxisEndPoints[0];
        var end = fitResult.AxisEndPoints[1];
        // A segment no longer than the application's short-curve tolerance is refused here, so it
        // yields a message rather than reaching Conduit.Create.
        if (start == null || end == null || start.DistanceTo(end) <= _document.Application.ShortCurveTolerance)
        {
            failureReason = "The conduit fitting did not return a valid axis.";
            return null;
        }

        using var transaction = new Transaction(_document, Title);
        try
        {
            transaction.Start();
            var conduit = Conduit.Create(_document, _typeId, start, end, _levelId);
            var diameterParameter = conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
            // A missing or read-only diameter parameter is raised as an exception so the catch
            // rolls the new conduit back.
            if (diameterParameter == null || diameterParameter.IsReadOnly)
            {
                throw new InvalidOperationException("The conduit diameter is read-only.");
            }

            // CatalogDiameter is written exactly as given, with no unit conversion in this method.
            diameterParameter.Set(fitResult.CatalogDiameter);
            _document.Regenerate();
            // Any commit status other than Committed becomes an exception, so the caller sees it
            // through failureReason.
            var commitStatus = transaction.Commit();
            if (commitStatus != TransactionStatus.Committed)
            {
                throw new InvalidOperationException($"Transaction ended with status {commitStatus}.");
            }
            return conduit.Id;
        }
        catch (Exception ex)
        {
            // Rollback happens only while the transaction is still Started; after a commit attempt
            // it has already ended.
            if (transaction.GetStatus() == TransactionStatus.Started)
            {
                transaction.RollBack();
            }
            failureReason = ex.Message;
            return null;
        }
    }
}
