using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace AlignConnect.Core
{
    // Collects the text of every failure that is not a warning and rolls the transaction
    // back when any occurs, instead of showing a modal prompt.
    internal sealed class FailureCollector : IFailuresPreprocessor
    {
        public List<string> Errors { get; } = new List<string>();

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            bool hasError = false;
            foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
            {
                // Warnings are let through; any other severity rolls back the whole transaction.
                if (failure.GetSeverity() == FailureSeverity.Warning)
                    continue;
                hasError = true;
                string message = failure.GetDescriptionText();
                // Blank and repeated descriptions are dropped so each message is reported once.
                if (!string.IsNullOrWhiteSpace(message) && !Errors.Contains(message))
                    Errors.Add(message);
            }

            return hasError ? FailureProcessingResult.ProceedWithRollBack
                            : FailureProcessingResult.Continue;
        }
    }
}
