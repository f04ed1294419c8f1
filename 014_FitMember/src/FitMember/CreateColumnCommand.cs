/*
 * Column variant of MemberCommand: it reports true for Column and inherits all its behaviour.
 */
using Autodesk.Revit.Attributes;

namespace FitMember
{
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public sealed class CreateColumnCommand : MemberCommand
    {
        protected override bool Column { get { return true; } }
    }
}
