// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An element of a document. Constructing one over a document adds it to the document with
    /// the next id. Its parameters, geometry and bounding box are what tests give it
    /// (<see cref="AddParameter"/>, <see cref="SetGeometry"/>, <see cref="SetBoundingBox"/>).
    /// </summary>
    public partial class Element
    {
        private List<Parameter> parameters = new List<Parameter>();
        private string name = string.Empty;
        private Category category;
        private Location location;
        private ElementId typeId = ElementId.InvalidElementId;
        private BoundingBoxXYZ boundingBox;
        private GeometryElement geometry;

        /// <summary>
        /// Constructing an element adds it to the document at once, with no transaction and no
        /// checks; in Revit, Element has no public constructor and elements come from creation
        /// methods that need an open transaction.
        /// </summary>
        public Element(Document document)
        {
            Document = document ?? throw new System.ArgumentNullException(nameof(document));
            Id = document.Add(this);
        }

        public ElementId Id { get; private set; }

        public Document Document { get; }

        public bool IsValidObject { get; internal set; } = true;

        public virtual string Name
        {
            get => name;
            // Needs no open transaction here and is not journaled outside one; Revit throws when
            // an element's name is changed outside a transaction.
            set
            {
                string old = name;
                if (value != old)
                {
                    CheckName(value ?? string.Empty);
                }

                name = value ?? string.Empty;
                Document.NoteModified(this, () => name = old);
            }
        }

        public Category Category
        {
            get => category ?? InheritedCategory();
            // Settable in this stub; Revit's Element.Category is read-only.
            set => category = value;
        }

        public Location Location
        {
            get => location;
            // Settable here; in Revit, Element.Location is read-only and an element is moved
            // through the Location object it returns.
            set
            {
                Location old = location;
                location = value;
                if (value != null)
                {
                    value.Owner = this;
                }

                Document.NoteModified(this, () => location = old);
            }
        }

        /// <summary>
        /// LevelId, GroupId and OwnerViewId have setters in this stub; in Revit they are read-only.
        /// </summary>
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;

        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        public bool Pinned { get; set; }

        public ParameterSet Parameters => new ParameterSet(parameters);

        /// <summary>Adds a parameter to the element (stand-in hook) and returns it.</summary>
        public Parameter AddParameter(Parameter parameter)
        {
            parameter.Element = this;
            parameters.Add(parameter);
            return parameter;
        }

        /// <summary>Sets the type without a transaction (stand-in hook for test set-up).</summary>
        public void SetTypeId(ElementId id) => typeId = id ?? ElementId.InvalidElementId;

        /// <summary>Sets what get_Geometry returns (stand-in hook).</summary>
        public void SetGeometry(GeometryElement geometryElement) => geometry = geometryElement;

        /// <summary>Sets what get_BoundingBox returns (stand-in hook).</summary>
        public void SetBoundingBox(BoundingBoxXYZ box) => boundingBox = box;

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            parameters.FirstOrDefault(parameter => parameter.Definition.BuiltInParameter == parameterId && parameterId != BuiltInParameter.INVALID);

        public Parameter LookupParameter(string name) =>
            parameters.FirstOrDefault(parameter => parameter.Definition.Name == name);

        public ElementId GetTypeId() => typeId;

        public ElementId ChangeTypeId(ElementId typeId)
        {
            Document.EnsureModifiable("ChangeTypeId");
            if (!IsValidType(typeId))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type " + typeId + " is not valid for this element.");
            }

            ElementId old = this.typeId;
            this.typeId = typeId;
            Document.NoteModified(this, () => this.typeId = old);
            return ElementId.InvalidElementId;
        }

        /// <summary>Whether the id names a type of the same kind as the element's current type.</summary>
        public bool IsValidType(ElementId typeId)
        {
            if (!(Document.GetElement(typeId) is ElementType candidate))
            {
                return false;
            }

            Element current = Document.GetElement(this.typeId);
            return current == null || current.GetType() == candidate.GetType();
        }

        /// <summary>The elements that would be deleted with this one (not itself), through the filter if one is given.</summary>
        public ICollection<ElementId> GetDependentElements(ElementFilter filter)
        {
            var found = new List<ElementId>();
            var seen = new HashSet<ElementId> { Id };
            var pending = new Queue<Element>(Document.DependentsOf(this));
            while (pending.Count > 0)
            {
                Element element = pending.Dequeue();
                if (!seen.Add(element.Id))
                {
                    continue;
                }

                if (filter == null || filter.Passes(element))
                {
                    found.Add(element.Id);
                }

                foreach (Element next in Document.DependentsOf(element))
                {
                    pending.Enqueue(next);
                }
            }

            return found;
        }

        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference?.GeometryObject;

        public bool IsHidden(View view) => view != null && view.HiddenIds.Contains(Id);

        /// <summary>
        /// The box set with <see cref="SetBoundingBox"/>, else one around the element's geometry, else
        /// around its location; null when there is none of these.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            // The view argument is ignored, so every view and null give the same box; Revit
            // computes the box for the element as shown in the given view.
            if (boundingBox != null)
            {
                return boundingBox;
            }

            List<XYZ> points = GeometryPoints(get_Geometry(new Options())).ToList();
            if (points.Count == 0)
            {
                points.AddRange(LocationPoints());
            }

            if (points.Count == 0)
            {
                return null;
            }

            Outline outline = Outline.OfPoints(points);
            return new BoundingBoxXYZ { Min = outline.MinimumPoint, Max = outline.MaximumPoint };
        }

        /// <summary>
        /// The options are ignored and the same geometry is returned for any detail level or view;
        /// Revit builds the geometry from the options.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) => geometry;

        public override string ToString() => GetType().Name + " " + Id + (string.IsNullOrEmpty(Name) ? string.Empty : " '" + Name + "'");

        internal virtual Category InheritedCategory() => Category.GetCategory(Document, DefaultCategory);

        /// <summary>Refuses a name the host would refuse (views, types and families need valid, unused names).</summary>
        internal virtual void CheckName(string value)
        {
        }

        internal void CheckUniqueName(string value, IEnumerable<Element> rivals)
        {
            if (!NamingUtils.IsValidName(value) || rivals.Any(other => other != this && other.Name == value))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + value + "\" is not valid or is already in use.");
            }
        }

        internal virtual BuiltInCategory DefaultCategory => BuiltInCategory.INVALID;

        internal IEnumerable<XYZ> LocationPoints()
        {
            switch (location)
            {
                case LocationPoint point when point.Point != null:
                    yield return point.Point;
                    break;
                case LocationCurve curve when curve.Curve != null && curve.Curve.IsBound:
                    foreach (XYZ item in curve.Curve.Tessellate())
                    {
                        yield return item;
                    }

                    break;
            }
        }

        /// <summary>A copy of this element added to the document under a new id.</summary>
        internal Element CloneElement()
        {
            var copy = (Element)MemberwiseClone();
            copy.parameters = new List<Parameter>();
            foreach (Parameter parameter in parameters)
            {
                var duplicate = (Parameter)parameter.CloneParameter();
                copy.AddParameter(duplicate);
            }

            copy.IsValidObject = true;
            copy.AfterClone();
            copy.Id = Document.Add(copy);
            return copy;
        }

        internal virtual void AfterClone()
        {
        }

        private static IEnumerable<XYZ> GeometryPoints(IEnumerable<GeometryObject> items)
        {
            if (items == null)
            {
                yield break;
            }

            foreach (GeometryObject item in items)
            {
                IEnumerable<XYZ> points = item switch
                {
                    Curve curve when curve.IsBound => curve.Tessellate(),
                    Solid solid => solid.Edges.Cast<Edge>().SelectMany(edge => edge.Tessellate())
                        .Concat(solid.Faces.Items.OfType<PlanarFace>().SelectMany(face => face.GetEdgesAsCurveLoops().SelectMany(loop => loop.Points()))),
                    PlanarFace face => face.GetEdgesAsCurveLoops().SelectMany(loop => loop.Points()),
                    Mesh mesh => Enumerable.Range(0, mesh.NumTriangles).SelectMany(index =>
                        new[] { mesh.get_Triangle(index).get_Vertex(0), mesh.get_Triangle(index).get_Vertex(1), mesh.get_Triangle(index).get_Vertex(2) }),
                    GeometryInstance instance => GeometryPoints(instance.GetInstanceGeometry()),
                    GeometryElement element => GeometryPoints(element),
                    _ => Enumerable.Empty<XYZ>()
                };
                foreach (XYZ point in points)
                {
                    yield return point;
                }
            }
        }
    }

    /// <summary>Where an element is: a point or a curve.</summary>
    public abstract partial class Location
    {
        internal Element Owner { get; set; }

        /// <summary>Moves the location by a vector.</summary>
        public bool Move(XYZ translation)
        {
            Owner?.Document.EnsureModifiable("Move");
            return Apply(Transform.CreateTranslation(translation));
        }

        internal bool Rotate(Line axis, double angle)
        {
            // Internal in this stub, and unlike Move it makes no transaction check; Revit's
            // Location.Rotate is public and, like other changes, needs an open transaction.
            return Apply(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Start));
        }

        internal abstract bool Apply(Transform transform);
    }

    /// <summary>A location at a point, with a rotation about the vertical.</summary>
    public partial class LocationPoint : Location
    {
        private XYZ point;

        public LocationPoint(XYZ point, double rotation = 0)
        {
            this.point = point;
            Rotation = rotation;
        }

        public XYZ Point
        {
            get => point;
            // This setter, and the LocationCurve.Curve setter below, make no transaction check,
            // unlike Revit, where changing a location outside a transaction throws.
            set
            {
                XYZ old = point;
                point = value;
                Owner?.Document.NoteModified(Owner, () => point = old);
            }
        }

        /// <summary>
        /// Settable here; Revit's LocationPoint.Rotation is read-only and changes only by rotating
        /// the element.
        /// </summary>
        public double Rotation { get; set; }

        internal override bool Apply(Transform transform)
        {
            XYZ oldPoint = point;
            double oldRotation = Rotation;
            point = transform.OfPoint(point);
            XYZ turned = transform.OfVector(XYZ.BasisX);
            if (Math.Abs(transform.BasisZ.Z) > 1 - 1e-9)
            {
                Rotation += Math.Atan2(turned.Y, turned.X);
            }

            Owner?.Document.NoteModified(Owner, () =>
            {
                point = oldPoint;
                Rotation = oldRotation;
            });
            return true;
        }
    }

    /// <summary>A location along a curve.</summary>
    public partial class LocationCurve : Location
    {
        private Curve curve;

        public LocationCurve(Curve curve)
        {
            this.curve = curve;
        }

        public Curve Curve
        {
            get => curve;
            set
            {
                Curve old = curve;
                curve = value;
                Owner?.Document.NoteModified(Owner, () => curve = old);
            }
        }

        internal override bool Apply(Transform transform)
        {
            Curve old = curve;
            curve = curve.CreateTransformed(transform);
            Owner?.Document.NoteModified(Owner, () => curve = old);
            return true;
        }
    }

    /// <summary>
    /// A reference to an element or to a piece of its geometry (a face), or to one of its
    /// reference planes.
    /// </summary>
    public partial class Reference
    {
        public Reference(Element element)
            : this(element, null, null)
        {
        }

        /// <summary>
        /// Revit's Reference has only the constructor that takes an element; references to faces
        /// and planes come from geometry and other API calls, so this and the next constructor
        /// exist only in the stub.
        /// </summary>
        public Reference(Element element, GeometryObject geometryObject, XYZ globalPoint)
        {
            ElementId = element?.Id ?? throw new System.ArgumentNullException(nameof(element));
            GeometryObject = geometryObject;
            GlobalPoint = globalPoint;
        }

        /// <summary>A reference to a plane of the element (e.g. a family's centre plane).</summary>
        public Reference(Element element, Plane plane)
            : this(element, null, plane?.Origin)
        {
            Plane = plane;
        }

        public ElementId ElementId { get; }

        public XYZ GlobalPoint { get; }

        internal GeometryObject GeometryObject { get; }

        internal Plane Plane { get; }
    }

    /// <summary>A type of elements.</summary>
    public partial class ElementType : Element
    {
        private string familyName;

        public ElementType(Document document)
            : base(document)
        {
            AddParameter(new Parameter(BuiltInParameter.SYMBOL_NAME_PARAM, StorageType.String, new ForgeTypeId(), element => element?.Name));
        }

        public virtual string FamilyName
        {
            get => familyName ?? string.Empty;
            // Settable in this stub; Revit's ElementType.FamilyName is read-only.
            set => familyName = value;
        }

        /// <summary>
        /// Settable here; read-only in Revit.
        /// </summary>
        public bool CanBeCopied { get; set; } = true;

        internal override void CheckName(string value) =>
            CheckUniqueName(value, Document.Elements.OfType<ElementType>().Where(type => type.GetType() == GetType() && type.FamilyName == FamilyName));

        /// <summary>A copy of this type under a new name, which no other type of its kind may have.</summary>
        public ElementType Duplicate(string name)
        {
            Document.EnsureModifiable("Duplicate");
            if (!CanBeCopied)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("This type cannot be copied.");
            }

            if (name == Name)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name " + name + " is already used.");
            }

            CheckName(name);

            var copy = (ElementType)CloneElement();
            copy.Name = name;
            return copy;
        }
    }

    /// <summary>An element that hosts others (walls, floors, roofs, MEP curves).</summary>
    public partial class HostObject : Element
    {
        public HostObject(Document document)
            : base(document)
        {
        }
    }

    /// <summary>A type of host elements, with a layered structure.</summary>
    public partial class HostObjAttributes : ElementType
    {
        private CompoundStructure structure;

        public HostObjAttributes(Document document)
            : base(document)
        {
        }

        public CompoundStructure GetCompoundStructure() => structure?.Copy();

        public void SetCompoundStructure(CompoundStructure structure)
        {
            Document.EnsureModifiable("SetCompoundStructure");
            CompoundStructure old = this.structure;
            this.structure = structure?.Copy();
            Document.NoteModified(this, () => this.structure = old);
        }

        /// <summary>Sets the structure without a transaction (stand-in hook for test set-up).</summary>
        public void SetCompoundStructureForSetup(CompoundStructure structure) => this.structure = structure?.Copy();
    }

    /// <summary>
    /// Only four values here; Revit's MaterialFunctionAssignment also has Insulation, Membrane,
    /// Substrate and StructuralDeck.
    /// </summary>
    public enum MaterialFunctionAssignment
    {
        None,
        Structure,
        Finish1,
        Finish2
    }

    /// <summary>A layer of a compound structure.</summary>
    public partial class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width;
            Function = function;
            MaterialId = materialId ?? ElementId.InvalidElementId;
        }

        public double Width { get; set; }

        public MaterialFunctionAssignment Function { get; set; }

        public ElementId MaterialId { get; set; }
    }

    /// <summary>The layers of a wall, floor or roof type.</summary>
    public partial class CompoundStructure
    {
        private readonly List<CompoundStructureLayer> layers;

        public CompoundStructure(IEnumerable<CompoundStructureLayer> layers)
        {
            this.layers = layers?.Select(layer => new CompoundStructureLayer(layer.Width, layer.Function, layer.MaterialId)).ToList()
                ?? new List<CompoundStructureLayer>();
        }

        public int LayerCount => layers.Count;

        /// <summary>Whether the layers run the full height (set false for tests of sloped or split layers).</summary>
        public bool VerticallyHomogeneous { get; set; } = true;

        public static double GetMinimumLayerThickness() => 1.0 / 256.0 / 12.0;

        public bool IsVerticallyHomogeneous() => VerticallyHomogeneous;

        public IList<CompoundStructureLayer> GetLayers() =>
            layers.Select(layer => new CompoundStructureLayer(layer.Width, layer.Function, layer.MaterialId)).ToList();

        public double GetWidth() => layers.Sum(layer => layer.Width);

        public double GetLayerWidth(int layerIdx) => Layer(layerIdx).Width;

        public void SetLayerWidth(int layerIdx, double width)
        {
            if (width < 0 || (width > 0 && width < GetMinimumLayerThickness()))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The width " + width + " is below the minimum layer thickness.");
            }

            Layer(layerIdx).Width = width;
        }

        internal CompoundStructure Copy() => new CompoundStructure(layers) { VerticallyHomogeneous = VerticallyHomogeneous };

        private CompoundStructureLayer Layer(int index)
        {
            if (index < 0 || index >= layers.Count)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("There is no layer " + index + ".");
            }

            return layers[index];
        }
    }

    /// <summary>
    /// Revit's WallFunction also has Foundation, Retaining, Soffit and Coreshaft.
    /// </summary>
    public enum WallFunction
    {
        Interior,
        Exterior
    }

    /// <summary>
    /// Revit's WallKind also has Stacked.
    /// </summary>
    public enum WallKind
    {
        Unknown,
        Basic,
        Curtain
    }

    /// <summary>
    /// Revit's WallCrossSection also has SingleSlanted and Tapered.
    /// </summary>
    public enum WallCrossSection
    {
        Vertical
    }

    /// <summary>A type of walls.</summary>
    public partial class WallType : HostObjAttributes
    {
        public WallType(Document document)
            : base(document)
        {
        }

        public WallFunction Function { get; set; } = WallFunction.Exterior;

        /// <summary>
        /// Settable in this stub; Revit's WallType.Kind is read-only.
        /// </summary>
        public WallKind Kind { get; set; } = WallKind.Basic;
    }

    /// <summary>A wall along its location curve.</summary>
    public partial class Wall : HostObject
    {
        private XYZ orientation;

        public Wall(Document document)
            : base(document)
        {
        }

        public WallType WallType => Document.GetElement(GetTypeId()) as WallType;

        /// <summary>The exterior side's normal: as set, else the curve direction turned a quarter clockwise in plan.</summary>
        public XYZ Orientation
        {
            get
            {
                if (orientation != null)
                {
                    return orientation;
                }

                if (Location is LocationCurve { Curve: { IsBound: true } curve })
                {
                    XYZ direction = curve.ComputeDerivatives(0.5, true).BasisX;
                    return new XYZ(direction.Y, -direction.X, 0).Normalize();
                }

                return XYZ.BasisY;
            }

            // The setter exists only in this stub; Revit's Wall.Orientation is read-only and
            // changes when the wall is flipped.
            set => orientation = value;
        }

        public WallCrossSection CrossSection { get; set; } = WallCrossSection.Vertical;

        /// <summary>
        /// IsStackedWall and IsStackedWallMember are settable here; in Revit both are read-only.
        /// </summary>
        public bool IsStackedWall { get; set; }

        public bool IsStackedWallMember { get; set; }

        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Walls;
    }

    /// <summary>A floor.</summary>
    public partial class Floor : HostObject
    {
        private SlabShapeEditor editor;

        public Floor(Document document)
            : base(document)
        {
        }

        public SlabShapeEditor GetSlabShapeEditor() => editor ??= new SlabShapeEditor(this);

        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Floors;

        internal override void AfterClone() => editor = null;
    }

    /// <summary>A roof.</summary>
    public partial class RoofBase : HostObject
    {
        private SlabShapeEditor editor;

        public RoofBase(Document document)
            : base(document)
        {
        }

        public SlabShapeEditor GetSlabShapeEditor() => editor ??= new SlabShapeEditor(this);

        internal override BuiltInCategory DefaultCategory => BuiltInCategory.OST_Roofs;

        internal override void AfterClone() => editor = null;
    }

    /// <summary>A solid of terrain.</summary>
    public partial class Toposolid : HostObject
    {
        private SlabShapeEditor editor;

        public Toposolid(Document document)
            : base(document)
        {
        }

        public SlabShapeEditor GetSlabShapeEditor() => editor ??= new SlabShapeEditor(this);

        internal override void AfterClone() => editor = null;
    }

    /// <summary>
    /// Revit's CurveElementType has further values, such as RoomSeparation and AreaSeparation.
    /// </summary>
    public enum CurveElementType
    {
        Invalid,
        ModelCurve,
        DetailCurve
    }

    /// <summary>A model or detail line.</summary>
    public partial class CurveElement : Element
    {
        public CurveElement(Document document, Curve curve, CurveElementType curveElementType)
            : base(document)
        {
            Location = new LocationCurve(curve);
            CurveElementType = curveElementType;
        }

        public Curve GeometryCurve
        {
            get => (Location as LocationCurve)?.Curve;
            set => ((LocationCurve)Location).Curve = value;
        }

        /// <summary>
        /// Settable here; read-only in Revit.
        /// </summary>
        public CurveElementType CurveElementType { get; set; }
    }

    /// <summary>A level.</summary>
    public partial class Level : Element
    {
        private double? projectElevation;

        public Level(Document document, double elevation)
            : base(document)
        {
            Elevation = elevation;
        }

        public double Elevation { get; set; }

        /// <summary>The elevation from the project base point: as set, else the elevation.</summary>
        public double ProjectElevation
        {
            // The setter exists only in this stub; Revit's Level.ProjectElevation is read-only.
            get => projectElevation ?? Elevation;
            set => projectElevation = value;
        }
    }

    /// <summary>A grid line.</summary>
    public partial class Grid : Element
    {
        public Grid(Document document, Curve curve)
            : base(document)
        {
            Curve = curve;
        }

        /// <summary>
        /// Settable in this stub; Revit's Grid.Curve is read-only.
        /// </summary>
        public Curve Curve { get; set; }

        public bool IsCurved => !(Curve is Line);
    }

    /// <summary>An opening cut in a host.</summary>
    public partial class Opening : Element
    {
        public Opening(Document document, Element host)
            : base(document)
        {
            HostId = host?.Id ?? ElementId.InvalidElementId;
        }

        public Element Host => Document.GetElement(HostId);

        internal ElementId HostId { get; }
    }

    /// <summary>A room, area or space.</summary>
    public partial class SpatialElement : Element
    {
        public SpatialElement(Document document)
            : base(document)
        {
        }
    }

    /// <summary>An element placed by a transform.</summary>
    public partial class Instance : Element
    {
        private Transform transform;

        public Instance(Document document)
            : base(document)
        {
        }

        /// <summary>The transform set with <see cref="SetTransform"/>, else one built from the location.</summary>
        public Transform GetTransform() => transform != null ? new Transform(transform) : LocationTransform();

        /// <summary>Sets the instance transform (stand-in hook).</summary>
        public void SetTransform(Transform value) => transform = value == null ? null : new Transform(value);

        internal virtual Transform LocationTransform()
        {
            switch (Location)
            {
                case LocationPoint point when point.Point != null:
                    Transform placed = Transform.CreateRotationAtPoint(XYZ.BasisZ, point.Rotation, XYZ.Zero);
                    placed.Origin = point.Point;
                    return placed;
                case LocationCurve { Curve: Line line } when line.IsBound:
                    XYZ x = line.Direction;
                    XYZ z = Math.Abs(x.Z) > 1 - 1e-9 ? XYZ.BasisX.Negate() : (XYZ.BasisZ - x * x.Z).Normalize();
                    return new Transform { Origin = line.GetEndPoint(0), BasisX = x, BasisY = z.CrossProduct(x), BasisZ = z };
                default:
                    return Transform.Identity;
            }
        }
    }

    /// <summary>An imported CAD file.</summary>
    public partial class ImportInstance : Instance
    {
        public ImportInstance(Document document)
            : base(document)
        {
        }
    }

    /// <summary>A linked model.</summary>
    public partial class RevitLinkInstance : Instance
    {
        public RevitLinkInstance(Document document)
            : base(document)
        {
        }
    }

    /// <summary>A work plane.</summary>
    public partial class SketchPlane : Element
    {
        private readonly Plane plane;

        public SketchPlane(Document document, Plane plane)
            : base(document)
        {
            this.plane = plane;
        }

        public static SketchPlane Create(Document document, Plane plane)
        {
            document.EnsureModifiable("SketchPlane.Create");
            return new SketchPlane(document, plane ?? throw new Autodesk.Revit.Exceptions.ArgumentException("plane is null."));
        }

        /// <summary>A work plane on a planar face or a reference plane.</summary>
        public static SketchPlane Create(Document document, Reference planarReference)
        {
            document.EnsureModifiable("SketchPlane.Create");
            Plane plane = planarReference?.Plane;
            if (plane == null && planarReference?.GeometryObject is PlanarFace face)
            {
                plane = Plane.CreateByNormalAndOrigin(face.FaceNormal, face.Origin);
            }

            if (plane == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not planar.");
            }

            return new SketchPlane(document, plane);
        }

        public Plane GetPlane() => plane;
    }

    /// <summary>A region of a view filled with a pattern.</summary>
    public partial class FilledRegion : Element
    {
        private readonly List<CurveLoop> boundaries;

        public FilledRegion(Document document, ElementId viewId, IEnumerable<CurveLoop> boundaries)
            : base(document)
        {
            OwnerViewId = viewId ?? ElementId.InvalidElementId;
            this.boundaries = boundaries?.ToList() ?? new List<CurveLoop>();
            AddParameter(new Parameter(BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double, SpecTypeId.Area, element => ((FilledRegion)element).Area()));
        }

        public bool IsMasking { get; set; }

        public IList<CurveLoop> GetBoundaries() => new List<CurveLoop>(boundaries);

        private object Area()
        {
            if (boundaries.Count == 0)
            {
                return 0.0;
            }

            double outer = GeometryCreationUtilities.NewellVector(boundaries[0].Points()).GetLength() / 2;
            double holes = boundaries.Skip(1).Sum(loop => GeometryCreationUtilities.NewellVector(loop.Points()).GetLength() / 2);
            return outer - holes;
        }
    }
}
