/*
 * Beam variant of MemberCommand: it reports false for Column and inherits all its behaviour.
 */
using Autodesk.Revit.Attributes;

namespace FitMember
{
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public sealed class CreateBeamCommand : MemberCommand
    {
        protected override bool Column { get { return false; } }
    }
}
