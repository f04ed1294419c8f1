// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using Autodesk.Revit.DB.Structure.StructuralSections;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType
    {
        NonStructural,
        Beam,
        Column
    }

    /// <summary>Joins at the ends of framing members.</summary>
    public static partial class StructuralFramingUtils
    {
        public static void DisallowJoinAtEnd(FamilyInstance familyInstance, int end)
        {
            familyInstance.Document.EnsureModifiable("DisallowJoinAtEnd");
            SetJoin(familyInstance, end, false);
        }

        private static void SetJoin(FamilyInstance instance, int end, bool allowed)
        {
            bool old = instance.JoinAllowedAtEnd[Check(end)];
            instance.JoinAllowedAtEnd[end] = allowed;
            instance.Document.NoteModified(instance, () => instance.JoinAllowedAtEnd[end] = old);
        }

        private static int Check(int end) =>
            end == 0 || end == 1 ? end : throw new Autodesk.Revit.Exceptions.ArgumentException("The end must be 0 or 1.");
    }
}

namespace Autodesk.Revit.DB.Structure.StructuralSections
{
    /// <summary>
    /// The shape of a structural section. The code casts the host's numbers to this type, so the
    /// stand-in names no shapes: a value is the host's number.
    /// </summary>
    public enum StructuralSectionShape
    {
        NotDefined = 0
    }

    /// <summary>The structural section of a framing or column type.</summary>
    public partial class StructuralSection
    {
        public StructuralSection(StructuralSectionShape shape)
        {
            StructuralSectionShape = shape;
        }

        public StructuralSectionShape StructuralSectionShape { get; }
    }
}
