// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Fill patterns held as plain values: getting or setting a pattern's grids or a grid's
    /// segments copies the list, a FillPatternElement keeps its own copy of the pattern, and Create
    /// refuses a name already used by a pattern with the same target.
    /// </summary>
    public enum FillPatternTarget
    {
        Drafting,
        Model
    }

    public enum FillPatternHostOrientation
    {
        ToView,
        ToHost
    }

    /// <summary>One family of parallel lines of a fill pattern.</summary>
    public partial class FillGrid
    {
        private List<double> segments = new List<double>();

        public FillGrid()
        {
        }

        public double Angle { get; set; }

        public UV Origin { get; set; } = new UV(0, 0);

        public double Offset { get; set; }

        public double Shift { get; set; }

        public IList<double> GetSegments() => new List<double>(segments);

        public void SetSegments(IList<double> segments) => this.segments = segments?.ToList() ?? new List<double>();

        internal FillGrid Copy() => new FillGrid { Angle = Angle, Origin = Origin, Offset = Offset, Shift = Shift, segments = new List<double>(segments) };
    }

    /// <summary>A fill pattern: a name, a target and its grids. A solid fill has IsSolidFill set.</summary>
    public partial class FillPattern
    {
        private List<FillGrid> grids = new List<FillGrid>();

        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation hostOrientation)
        {
            Name = name;
            Target = target;
            HostOrientation = hostOrientation;
        }

        public string Name { get; set; }

        public FillPatternTarget Target { get; }

        public FillPatternHostOrientation HostOrientation { get; }

        public bool IsSolidFill { get; set; }

        public IList<FillGrid> GetFillGrids() => grids.Select(grid => grid.Copy()).ToList();

        public void SetFillGrids(IList<FillGrid> fillGrids) => grids = fillGrids?.Select(grid => grid.Copy()).ToList() ?? new List<FillGrid>();

        internal FillPattern Copy()
        {
            var copy = new FillPattern(Name, Target, HostOrientation) { IsSolidFill = IsSolidFill };
            copy.SetFillGrids(grids);
            return copy;
        }
    }

    /// <summary>A fill pattern kept in a document.</summary>
    public partial class FillPatternElement : Element
    {
        private readonly FillPattern pattern;

        public FillPatternElement(Document document, FillPattern pattern)
            : base(document)
        {
            this.pattern = pattern.Copy();
            Name = pattern.Name;
        }

        /// <summary>Adds a pattern to the document; its name must be new for its target.</summary>
        public static FillPatternElement Create(Document document, FillPattern fillPattern)
        {
            document.EnsureModifiable("FillPatternElement.Create");
            if (fillPattern == null || !NamingUtils.IsValidName(fillPattern.Name)
                || GetFillPatternElementByName(document, fillPattern.Target, fillPattern.Name) != null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The pattern name is not valid or already used.");
            }

            return new FillPatternElement(document, fillPattern);
        }

        public static FillPatternElement GetFillPatternElementByName(Document document, FillPatternTarget target, string name) =>
            document.Elements.OfType<FillPatternElement>().FirstOrDefault(element => element.pattern.Target == target && element.Name == name);

        public FillPattern GetFillPattern() => pattern.Copy();
    }
}
