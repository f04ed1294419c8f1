/*
 * Creates one Revit pipe along the two axis endpoints of a successful fit and sets its diameter to
 * the fit's catalog diameter, all inside a single transaction. Bad input and any exception come
 * back as a failure reason in the result instead of propagating, and a started transaction is
 * rolled back first.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using CreatePipe.Models;

namespace CreatePipe.Services;

internal class PipeCreator
{
    private readonly Document _document;
    private readonly PipeCreationSettings _settings;

    public PipeCreator(Document document, PipeCreationSettings settings)
    {
        _document = document;
        _settings = settings;
    }

    public PipeCreationResult Create(PipeFitResult fitResult)
    {
        var result = new PipeCreationResult();

        // A null fit, a failed fit or anything other than exactly two endpoints is rejected before
        // a transaction is opened.
        if (fitResult == null || !fitResult.Success || fitResult.AxisEndPoints.Count != 2)
        {
            result.FailureReason = Localization.CreatorInvalidInput;
            return result;
        }

        var start = fitResult.AxisEndPoints[0];
        var end = fitResult.AxisEndPoints[1];

        // Pipes no longer than Revit's short-curve tolerance are rejected up front rather than
        // left for Pipe.Create to fail on.
        if (start == null || end == null || start.DistanceTo(end) <= _document.Application.ShortCurveTolerance)
        {
            result.FailureReason = Localization.CreatorZeroLength;
            return result;
        }

        using (var transaction = new Transaction(_document, Localization.TxCreatePipe))
        {
            try
            {
                transaction.Start();

                var pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(
                    _document,
                    _settings.SystemTypeId,
                    _settings.PipeTypeId,
                    _settings.LevelId,
                    start,
                    end);

                var diameterParam = pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                // Throwing here sends control to the catch block, which rolls back the pipe that
                // was just created.
                if (diameterParam == null || diameterParam.IsReadOnly)
                    throw new InvalidOperationException(Localization.CreatorDiameterLocked);

                diameterParam.Set(fitResult.CatalogDiameter);

                // Regenerates so the diameter change is applied before the commit.
                _document.Regenerate();
                var commitStatus = transaction.Commit();
                if (commitStatus != TransactionStatus.Committed)
                    throw new InvalidOperationException($"Transaction ended with status {commitStatus}.");

                result.PipeIds.Add(pipe.Id);
                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                // Rolls back only a transaction that is still open; a commit that returned another
                // status is left as it is.
                if (transaction.GetStatus() == TransactionStatus.Started)
                    transaction.RollBack();

                result.PipeIds.Clear();
                result.FailureReason = ex.Message;
                return result;
            }
        }
    }
}
