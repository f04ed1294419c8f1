// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Structure.StructuralSections;

namespace Autodesk.Revit.DB
{
    /// <summary>A loaded family; its types are the family symbols that name it.</summary>
    public partial class Family : Element
    {
        public Family(Document document)
            : base(document)
        {
        }

        internal override void CheckName(string value) => CheckUniqueName(value, Document.Elements.OfType<Family>());

        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.Elements.OfType<FamilySymbol>().Where(symbol => symbol.FamilyId == Id).Select(symbol => symbol.Id));
    }

    /// <summary>A type of a family.</summary>
    public partial class FamilySymbol : ElementType
    {
        private StructuralSection structuralSection;

        public FamilySymbol(Document document, Family family)
            : base(document)
        {
            FamilyId = family?.Id ?? ElementId.InvalidElementId;
        }

        public Family Family
        {
            get => Document.GetElement(FamilyId) as Family;
            set => FamilyId = value?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>The family's name, unless set otherwise.</summary>
        public override string FamilyName
        {
            get => string.IsNullOrEmpty(base.FamilyName) ? Family?.Name ?? string.Empty : base.FamilyName;
            set => base.FamilyName = value;
        }

        /// <summary>
        /// Settable in this stub; in Revit IsActive is read-only and only Activate turns it on.
        /// </summary>
        public bool IsActive { get; set; }

        internal ElementId FamilyId { get; private set; }

        public void Activate()
        {
            Document.EnsureModifiable("Activate");
            if (!IsActive)
            {
                IsActive = true;
                Document.NoteModified(this, () => IsActive = false);
            }
        }

        public StructuralSection GetStructuralSection() => structuralSection;

        public void SetStructuralSection(StructuralSection section) => structuralSection = section;

        internal override Category InheritedCategory() => Family?.Category ?? base.InheritedCategory();
    }

    public enum FamilyInstanceReferenceType
    {
        Left,
        CenterLeftRight,
        Right,
        CenterFrontBack,
        Bottom,
        CenterElevation,
        Top,
        WeakReference
    }

    /// <summary>An instance of a family type, placed at a point or along a curve.</summary>
    public partial class FamilyInstance : Instance
    {

        public FamilyInstance(Document document, FamilySymbol symbol)
            : base(document)
        {
            SetTypeId(symbol?.Id);
            MEPModel = new MEPModel(this);
        }

        public FamilySymbol Symbol
        {
            get => Document.GetElement(GetTypeId()) as FamilySymbol;
            set => SetTypeId(value?.Id);
        }

        public Element Host
        {
            get => Document.GetElement(HostId);
            // Revit's Host is read-only; this stub lets it be set.
            set => HostId = value?.Id ?? ElementId.InvalidElementId;
        }

        public StructuralType StructuralType { get; set; } = StructuralType.NonStructural;

        /// <summary>The instance's connectors (fittings and equipment).</summary>
        public MEPModel MEPModel { get; private set; }

        internal ElementId HostId { get; private set; } = ElementId.InvalidElementId;

        internal bool[] JoinAllowedAtEnd { get; private set; } = { true, true };

        /// <summary>
        /// Always false in this stub, whereas Revit reports true when cuts or joins have changed
        /// the instance's geometry.
        /// </summary>
        public bool HasModifiedGeometry() => false;

        /// <summary>
        /// For the three centre planes, the planes through the instance origin normal to the transform's X (left/right),
        /// Y (front/back) and Z (elevation) axes.
        /// </summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType)
        {
            Transform transform = GetTransform();
            XYZ normal = referenceType switch
            {
                FamilyInstanceReferenceType.CenterLeftRight => transform.BasisX,
                FamilyInstanceReferenceType.CenterFrontBack => transform.BasisY,
                FamilyInstanceReferenceType.CenterElevation => transform.BasisZ,
                _ => null
            };
            // The other reference types give an empty list here, whereas Revit returns the
            // family's reference planes marked with that type.
            return normal == null
                ? new List<Reference>()
                : new List<Reference> { new Reference(this, Plane.CreateByNormalAndOrigin(normal, transform.Origin)) };
        }

        internal override Category InheritedCategory() => Symbol?.Category ?? base.InheritedCategory();

        internal override void AfterClone()
        {
            MEPModel = new MEPModel(this);
            JoinAllowedAtEnd = (bool[])JoinAllowedAtEnd.Clone();
        }
    }
}
