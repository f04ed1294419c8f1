// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined,
        FloorPlan,
        EngineeringPlan,
        AreaPlan,
        CeilingPlan,
        Elevation,
        Section,
        Detail,
        ThreeD,
        Schedule,
        DraftingView,
        DrawingSheet,
        Legend
    }

    public enum ViewFamily
    {
        Invalid,
        ThreeDimensional,
        FloorPlan,
        Section
    }

    public enum DisplayStyle
    {
        Undefined,
        Wireframe,
        Shading
    }

    public enum ViewDuplicateOption
    {
        Duplicate
    }

    public enum TemporaryViewMode
    {
        TemporaryHideIsolate
    }

    /// <summary>An RGB colour.</summary>
    public partial class Color
    {
        private readonly bool valid;

        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
            valid = true;
        }

        private Color()
        {
        }

        /// <summary>A colour that means "no colour" (IsValid false).</summary>
        internal static Color Invalid => new Color();

        public byte Red { get; }

        public byte Green { get; }

        public byte Blue { get; }

        public bool IsValid => valid;
    }

    /// <summary>An RGB colour with transparency, for DirectContext3D.</summary>
    public partial class ColorWithTransparency
    {
        /// <summary>
        /// This stub keeps none of the four values, while Revit's ColorWithTransparency stores them
        /// and gives them back through its getters.
        /// </summary>
        public ColorWithTransparency(uint red, uint green, uint blue, uint transparency)
        {
        }
    }

    /// <summary>The host's selection colour options (settable for tests).</summary>
    public partial class ColorOptions
    {
        private static readonly ColorOptions Current = new ColorOptions();

        private ColorOptions()
        {
        }

        public Color SelectionColor { get; set; } = new Color(0, 59, 189);

        public bool SelectionSemitransparent { get; set; } = true;

        public static ColorOptions GetColorOptions() => Current;
    }

    /// <summary>Graphic overrides of an element in a view.</summary>
    public partial class OverrideGraphicSettings
    {
        public OverrideGraphicSettings()
        {
        }

        public OverrideGraphicSettings(OverrideGraphicSettings other)
        {
            ProjectionLineColor = other.ProjectionLineColor;
            SurfaceForegroundPatternColor = other.SurfaceForegroundPatternColor;
            SurfaceForegroundPatternId = other.SurfaceForegroundPatternId;
            IsSurfaceForegroundPatternVisible = other.IsSurfaceForegroundPatternVisible;
            Transparency = other.Transparency;
        }

        public Color ProjectionLineColor { get; private set; } = Color.Invalid;

        public Color SurfaceForegroundPatternColor { get; private set; } = Color.Invalid;

        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;

        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;

        public int Transparency { get; private set; }

        public OverrideGraphicSettings SetProjectionLineColor(Color color)
        {
            ProjectionLineColor = color;
            return this;
        }

        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color)
        {
            SurfaceForegroundPatternColor = color;
            return this;
        }

        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId)
        {
            SurfaceForegroundPatternId = fillPatternId;
            return this;
        }

        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible)
        {
            IsSurfaceForegroundPatternVisible = visible;
            return this;
        }

        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency < 0 || transparency > 100)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The transparency must be 0 to 100.");
            }

            Transparency = transparency;
            return this;
        }
    }

    /// <summary>
    /// A view. Its direction vectors, level, scale and the like are settable for tests; what
    /// the host changes through API methods (hidden categories, overrides, section box...) needs a
    /// transaction.
    /// </summary>
    public partial class View : Element
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
        private readonly HashSet<ElementId> hiddenCategories = new HashSet<ElementId>();
        private SketchPlane sketchPlane;

        public View(Document document, ViewType viewType)
            : base(document)
        {
            ViewType = viewType;
        }

        public ViewType ViewType { get; set; }

        public bool IsTemplate { get; set; }

        public int Scale { get; set; } = 100;

        public XYZ Origin { get; set; } = XYZ.Zero;

        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;

        public XYZ UpDirection { get; set; } = XYZ.BasisY;

        public XYZ RightDirection { get; set; } = XYZ.BasisX;

        public Level GenLevel { get; set; }

        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;

        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.Wireframe;

        public SketchPlane SketchPlane
        {
            get => sketchPlane;
            // Unlike Revit, which throws when the sketch plane is changed outside a transaction,
            // this setter makes no transaction check and only records how to undo the change.
            set
            {
                SketchPlane old = sketchPlane;
                sketchPlane = value;
                Document.NoteModified(this, () => sketchPlane = old);
            }
        }

        internal HashSet<ElementId> HiddenIds { get; private set; } = new HashSet<ElementId>();

        internal override void CheckName(string value) =>
            CheckUniqueName(value, Document.Elements.OfType<View>().Where(view => view.ViewType == ViewType));

        public bool AreGraphicsOverridesAllowed() => !IsTemplate && ViewType != ViewType.Schedule && ViewType != ViewType.DrawingSheet;

        public bool CanCategoryBeHidden(ElementId categoryId) => Category.Of(categoryId) != null;

        public bool GetCategoryHidden(ElementId categoryId) => hiddenCategories.Contains(categoryId);

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            Document.EnsureModifiable("SetCategoryHidden");
            if (!CanCategoryBeHidden(categoryId))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The category " + categoryId + " cannot be hidden in this view.");
            }

            bool was = hiddenCategories.Contains(categoryId);
            if (hide)
            {
                hiddenCategories.Add(categoryId);
            }
            else
            {
                hiddenCategories.Remove(categoryId);
            }

            Document.NoteModified(this, () =>
            {
                if (was)
                {
                    hiddenCategories.Add(categoryId);
                }
                else
                {
                    hiddenCategories.Remove(categoryId);
                }
            });
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            overrides.TryGetValue(elementId, out OverrideGraphicSettings found) ? new OverrideGraphicSettings(found) : new OverrideGraphicSettings();

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            Document.EnsureModifiable("SetElementOverrides");
            if (!AreGraphicsOverridesAllowed())
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("This view does not allow graphic overrides.");
            }

            bool had = overrides.TryGetValue(elementId, out OverrideGraphicSettings old);
            overrides[elementId] = new OverrideGraphicSettings(overrideGraphicSettings);
            Document.NoteModified(this, () =>
            {
                if (had)
                {
                    overrides[elementId] = old;
                }
                else
                {
                    overrides.Remove(elementId);
                }
            });
        }

        public bool CanViewBeDuplicated(ViewDuplicateOption duplicateOption) =>
            !IsTemplate && ViewType != ViewType.Schedule && ViewType != ViewType.DrawingSheet;

        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            Document.EnsureModifiable("Duplicate");
            if (!CanViewBeDuplicated(duplicateOption))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("This view cannot be duplicated.");
            }

            var copy = (View)CloneElement();
            int index = 1;
            string baseName = Name + " Copy ";
            while (Document.Elements.OfType<View>().Any(view => view.Name == baseName + index))
            {
                index++;
            }

            copy.Name = baseName + index;
            return copy.Id;
        }

        /// <summary>Hides elements in the view for good (stand-in hook).</summary>
        public void HideElements(ICollection<ElementId> elementIds)
        {
            // This stub neither checks for an open transaction nor refuses elements that cannot be
            // hidden, and it records no undo. Revit throws in both cases and undoes the hiding
            // along with the rest of the transaction.
            foreach (ElementId id in elementIds)
            {
                HiddenIds.Add(id);
            }
        }

        /// <summary>
        /// A fixed false in this stub; Revit reports whether the view is actually in that temporary
        /// mode.
        /// </summary>
        public bool IsInTemporaryViewMode(TemporaryViewMode mode) => false;

        /// <summary>
        /// A fixed true for any id in this stub, where Revit answers from the view's temporary
        /// hide/isolate state.
        /// </summary>
        public bool IsElementVisibleInTemporaryViewMode(TemporaryViewMode mode, ElementId id) => true;

        internal bool Shows(Element element)
        {
            if (element == this || element is View || element is ElementType)
            {
                return false;
            }

            if (element.OwnerViewId != ElementId.InvalidElementId && element.OwnerViewId != Id)
            {
                return false;
            }

            if (HiddenIds.Contains(element.Id))
            {
                return false;
            }

            return element.Category == null || !hiddenCategories.Contains(element.Category.Id);
        }

        internal override void AfterClone()
        {
            HiddenIds = new HashSet<ElementId>(HiddenIds);
        }
    }

    /// <summary>A plan view.</summary>
    public partial class ViewPlan : View
    {
        public ViewPlan(Document document, ViewType viewType = ViewType.FloorPlan)
            : base(document, viewType)
        {
        }
    }

    /// <summary>A schedule.</summary>
    public partial class ViewSchedule : View
    {
        public ViewSchedule(Document document)
            : base(document, ViewType.Schedule)
        {
        }
    }

    /// <summary>A sheet.</summary>
    public partial class ViewSheet : View
    {
        public ViewSheet(Document document)
            : base(document, ViewType.DrawingSheet)
        {
        }
    }

    /// <summary>A type of views.</summary>
    public partial class ViewFamilyType : ElementType
    {
        public ViewFamilyType(Document document, ViewFamily viewFamily)
            : base(document)
        {
            ViewFamily = viewFamily;
        }

        public ViewFamily ViewFamily { get; set; }
    }

    /// <summary>The eye position and the up and forward directions of a 3D view.</summary>
    public partial class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }

        public XYZ UpDirection { get; }

        public XYZ ForwardDirection { get; }
    }

    /// <summary>
    /// A 3D view. Its orientation and the view's direction vectors are kept together: the view
    /// direction points back at the eye (minus forward), right is up × view direction.
    /// </summary>
    public partial class View3D : View
    {
        private BoundingBoxXYZ sectionBox;
        private bool sectionBoxActive;

        public View3D(Document document)
            : base(document, ViewType.ThreeD)
        {
            Orient(new ViewOrientation3D(
                new XYZ(100, -100, 100),
                new XYZ(-1, 1, 2).Normalize(),
                new XYZ(-1, 1, -1).Normalize()));
        }

        public bool IsLocked { get; set; }

        public bool IsPerspective { get; set; }

        public bool IsSectionBoxActive
        {
            get => sectionBoxActive;
            // Like the SketchPlane setter, this skips the open-transaction check Revit makes
            // before the view may change.
            set
            {
                bool old = sectionBoxActive;
                sectionBoxActive = value;
                Document.NoteModified(this, () => sectionBoxActive = old);
            }
        }

        /// <summary>A new isometric 3D view of a three-dimensional view family type.</summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            document.EnsureModifiable("View3D.CreateIsometric");
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional } type))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The id does not name a 3D view family type.");
            }

            int number = 1;
            while (document.Elements.OfType<View3D>().Any(other => other.Name == "3D View " + number))
            {
                number++;
            }

            var view = new View3D(document) { Name = "3D View " + number };
            view.SetTypeId(type.Id);
            return view;
        }

        public ViewOrientation3D GetOrientation() =>
            new ViewOrientation3D(Origin, UpDirection, ViewDirection.Negate());

        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            Document.EnsureModifiable("SetOrientation");
            if (IsLocked)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view is locked.");
            }

            ViewOrientation3D old = GetOrientation();
            Orient(newViewOrientation3D);
            Document.NoteModified(this, () => Orient(old));
        }

        /// <summary>The section box set last, else a 200 ft box around the origin.</summary>
        public BoundingBoxXYZ GetSectionBox()
        {
            BoundingBoxXYZ box = sectionBox ?? new BoundingBoxXYZ { Min = new XYZ(-100, -100, -100), Max = new XYZ(100, 100, 100) };
            return new BoundingBoxXYZ { Min = box.Min, Max = box.Max, Transform = new Transform(box.Transform) };
        }

        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ)
        {
            Document.EnsureModifiable("SetSectionBox");
            BoundingBoxXYZ old = sectionBox;
            bool wasActive = sectionBoxActive;
            sectionBox = new BoundingBoxXYZ { Min = boundingBoxXYZ.Min, Max = boundingBoxXYZ.Max, Transform = new Transform(boundingBoxXYZ.Transform) };
            sectionBoxActive = true;
            Document.NoteModified(this, () =>
            {
                sectionBox = old;
                sectionBoxActive = wasActive;
            });
        }

        private void Orient(ViewOrientation3D orientation)
        {
            Origin = orientation.EyePosition;
            ViewDirection = orientation.ForwardDirection.Negate().Normalize();
            UpDirection = orientation.UpDirection.Normalize();
            RightDirection = UpDirection.CrossProduct(ViewDirection).Normalize();
        }
    }
}
