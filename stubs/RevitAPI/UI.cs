// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Succeeded,
        Failed,
        Cancelled
    }

    /// <summary>A command that the host runs from a ribbon button.</summary>
    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    /// <summary>An application that the host starts and stops with itself.</summary>
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    /// <summary>Tells the host whether a command's button is enabled.</summary>
    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    /// <summary>Work that the host runs when an <see cref="ExternalEvent"/> is raised.</summary>
    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    /// <summary>
    /// The application as an external application sees it at start-up. Tabs and panels are kept
    /// in memory so that a test or host can read what the ribbon got.
    /// </summary>
    public partial class UIControlledApplication
    {
        private readonly List<string> tabNames = new List<string>();
        private readonly Dictionary<string, List<RibbonPanel>> panels = new Dictionary<string, List<RibbonPanel>>();

        public UIControlledApplication()
            : this(new ControlledApplication())
        {
        }

        public UIControlledApplication(ControlledApplication controlledApplication)
        {
            ControlledApplication = controlledApplication ?? new ControlledApplication();
        }

        public ControlledApplication ControlledApplication { get; }

        /// <summary>The names of the tabs created so far, in order.</summary>
        public IReadOnlyList<string> TabNames => tabNames;

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The tab name is empty.");
            }

            if (tabNames.Contains(tabName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("A tab named " + tabName + " already exists.");
            }

            tabNames.Add(tabName);
            panels[tabName] = new List<RibbonPanel>();
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (tabName == null || !panels.TryGetValue(tabName, out List<RibbonPanel> list))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("There is no tab named " + tabName + ".");
            }

            return new List<RibbonPanel>(list);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (tabName == null || !panels.TryGetValue(tabName, out List<RibbonPanel> list))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("There is no tab named " + tabName + ".");
            }

            if (string.IsNullOrWhiteSpace(panelName) || list.Any(panel => panel.Name == panelName))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The panel name " + panelName + " is empty or already used on tab " + tabName + ".");
            }

            var created = new RibbonPanel(tabName, panelName);
            list.Add(created);
            return created;
        }
    }

    /// <summary>What the host hands to an external command.</summary>
    public partial class ExternalCommandData
    {
        public ExternalCommandData()
        {
        }

        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; set; }
    }

    /// <summary>The running host as the user interface sees it.</summary>
    public partial class UIApplication
    {
        private Autodesk.Revit.ApplicationServices.Application application;

        public UIApplication()
        {
        }

        public UIApplication(Document document)
            : this(new UIDocument(document))
        {
        }

        public UIApplication(UIDocument activeUIDocument)
        {
            ActiveUIDocument = activeUIDocument;
        }

        public UIDocument ActiveUIDocument { get; set; }

        /// <summary>The application of the active document, or one of its own when there is none.</summary>
        public Autodesk.Revit.ApplicationServices.Application Application
        {
            get => application ?? ActiveUIDocument?.Document?.Application ?? (application = new Autodesk.Revit.ApplicationServices.Application());
            set => application = value;
        }

        /// <summary>The host's main window; zero here.</summary>
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
    }

    /// <summary>A document as the user interface sees it.</summary>
    public partial class UIDocument
    {
        private readonly List<UIView> openViews = new List<UIView>();

        public UIDocument(Document document)
        {
            Document = document ?? throw new System.ArgumentNullException(nameof(document));
            Selection = new Selection.Selection(document);
        }

        public Document Document { get; }

        public View ActiveView
        {
            get => Document.ActiveView;
            set => Document.ActiveView = value;
        }

        public Selection.Selection Selection { get; }

        /// <summary>The open views: the active view, and any opened with <see cref="OpenView"/>.</summary>
        public IList<UIView> GetOpenUIViews()
        {
            if (ActiveView != null)
            {
                OpenView(ActiveView);
            }

            return new List<UIView>(openViews);
        }

        /// <summary>Opens a view in a window (stand-in hook) and returns its UIView.</summary>
        public UIView OpenView(View view)
        {
            UIView open = openViews.FirstOrDefault(item => item.ViewId == view.Id);
            if (open == null)
            {
                open = new UIView(view);
                openViews.Add(open);
            }

            return open;
        }

        public void RefreshActiveView()
        {
        }
    }

    /// <summary>A window showing a view.</summary>
    public partial class UIView
    {
        private readonly View view;
        private IList<XYZ> zoomCorners;

        public UIView(View view)
        {
            this.view = view ?? throw new System.ArgumentNullException(nameof(view));
        }

        public ElementId ViewId => view.Id;

        /// <summary>
        /// The two corners of the window in model coordinates: those set with
        /// <see cref="SetZoomCorners"/>, else the view's bounding box, else a 100 ft square around the view origin.
        /// </summary>
        public IList<XYZ> GetZoomCorners()
        {
            if (zoomCorners != null)
            {
                return new List<XYZ>(zoomCorners);
            }

            BoundingBoxXYZ box = view.get_BoundingBox(null);
            if (box != null)
            {
                return new List<XYZ> { box.Transform.OfPoint(box.Min), box.Transform.OfPoint(box.Max) };
            }

            XYZ origin = view.Origin ?? XYZ.Zero;
            XYZ half = view.RightDirection.Multiply(50) + view.UpDirection.Multiply(50);
            return new List<XYZ> { origin - half, origin + half };
        }

        /// <summary>Sets what <see cref="GetZoomCorners"/> returns (stand-in hook).</summary>
        public void SetZoomCorners(XYZ first, XYZ second)
        {
            zoomCorners = new List<XYZ> { first, second };
        }

        public void ZoomToFit()
        {
        }

        /// <summary>Zooms the window to the rectangle between two corners in model coordinates.</summary>
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) => SetZoomCorners(viewCorner1, viewCorner2);
    }

    /// <summary>What became of a raised external event.</summary>
    public enum ExternalEventRequest
    {
        Accepted,
        Pending,
        Denied
    }

    /// <summary>
    /// An event that a modeless window raises so the host runs its handler in API context.
    /// The stand-in host runs raised handlers when <see cref="RunPending"/> is called.
    /// </summary>
    public partial class ExternalEvent : IDisposable
    {
        private static readonly object Gate = new object();
        private static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();

        private readonly IExternalEventHandler handler;
        private bool disposed;

        private ExternalEvent(IExternalEventHandler handler)
        {
            this.handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("handler is null.");
            }

            return new ExternalEvent(handler);
        }

        public ExternalEventRequest Raise()
        {
            lock (Gate)
            {
                if (disposed)
                {
                    return ExternalEventRequest.Denied;
                }

                if (Raised.Contains(this))
                {
                    return ExternalEventRequest.Pending;
                }

                Raised.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        /// <summary>Runs the handlers of all raised events once, as the host does when idle (stand-in hook). Returns how many ran.</summary>
        public static int RunPending(UIApplication application)
        {
            List<ExternalEvent> due;
            lock (Gate)
            {
                due = new List<ExternalEvent>(Raised);
                Raised.Clear();
            }

            foreach (ExternalEvent item in due)
            {
                item.handler.Execute(application);
            }

            return due.Count;
        }

        public void Dispose()
        {
            lock (Gate)
            {
                disposed = true;
                Raised.Remove(this);
            }
        }
    }
}
