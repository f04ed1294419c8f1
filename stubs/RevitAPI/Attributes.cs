// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
        ReadOnly
    }

    public enum RegenerationOption
    {
        Manual
    }

    /// <summary>Marks how the host opens transactions for an external command.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed partial class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
        }
    }

    /// <summary>Marks the regeneration option of an external command or application.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed partial class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option)
        {
        }
    }
}
