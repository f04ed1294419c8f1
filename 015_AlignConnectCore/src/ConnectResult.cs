using Autodesk.Revit.DB;

namespace AlignConnect.Core
{
    // The outcome of one connection: the placed elbow, or the error and its short reason.
    internal sealed class ConnectResult
    {
        public ElementId FittingId { get; set; }

        public string FittingTypeName { get; set; }

        public string Error { get; set; }

        public string Reason { get; set; }
    }
}
