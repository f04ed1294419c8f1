// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
namespace Autodesk.Revit.Exceptions
{
    /// <summary>Base of the exceptions the host throws into add-in code.</summary>
    public partial class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message)
            : base(message)
        {
        }
    }

    /// <summary>Thrown when the user cancels a pick or an operation.</summary>
    public partial class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException()
            : base("The user aborted the pick operation.")
        {
        }
    }

    /// <summary>Thrown when an argument is not acceptable to the host.</summary>
    public partial class ArgumentException : ApplicationException
    {
        public ArgumentException(string message)
            : base(message)
        {
        }
    }

    /// <summary>Thrown when the host cannot do the operation in the current state.</summary>
    public partial class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message)
            : base(message)
        {
        }
    }
}
