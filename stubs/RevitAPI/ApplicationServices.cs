// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>The host application as a document sees it.</summary>
    public partial class Application
    {
        public Application()
        {
        }

        /// <summary>The signed-in user name; settable for tests.</summary>
        public string Username { get; set; } = Environment.UserName;

        /// <summary>Curves shorter than this (in feet) are refused by the host.</summary>
        public double ShortCurveTolerance { get; set; } = 0.0026;
    }

    /// <summary>
    /// The application as an external application sees it at start-up. The stand-in host is
    /// process-wide: every instance is registered, and a committed transaction in any stand-in
    /// <see cref="Document"/> raises <see cref="DocumentChanged"/> on all live instances. An
    /// instance with DocumentChanged handlers is held until they are removed, so a subscriber
    /// never misses an event because its application was collected.
    /// </summary>
    public partial class ControlledApplication
    {
        private static readonly object Gate = new object();
        private static readonly List<WeakReference<ControlledApplication>> Live = new List<WeakReference<ControlledApplication>>();
        private static readonly HashSet<ControlledApplication> Subscribed = new HashSet<ControlledApplication>();

        private EventHandler<DocumentChangedEventArgs> documentChanged;

        public ControlledApplication()
        {
            lock (Gate)
            {
                Live.RemoveAll(r => !r.TryGetTarget(out _));
                Live.Add(new WeakReference<ControlledApplication>(this));
            }
        }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        {
            add
            {
                lock (Gate)
                {
                    documentChanged += value;
                    Subscribed.Add(this);
                }
            }

            remove
            {
                lock (Gate)
                {
                    documentChanged -= value;
                    if (documentChanged == null)
                    {
                        Subscribed.Remove(this);
                    }
                }
            }
        }

        public event EventHandler<DocumentOpenedEventArgs> DocumentOpened;

        /// <summary>Raises <see cref="DocumentOpened"/> on this instance, as the host does when a document opens.</summary>
        public void RaiseDocumentOpened(Document document)
        {
            DocumentOpened?.Invoke(this, new DocumentOpenedEventArgs(document));
        }

        /// <summary>Raises <see cref="DocumentChanged"/> on this instance with the given arguments (e.g. an undo).</summary>
        public void RaiseDocumentChanged(DocumentChangedEventArgs args)
        {
            EventHandler<DocumentChangedEventArgs> handlers;
            lock (Gate)
            {
                handlers = documentChanged;
            }

            handlers?.Invoke(this, args);
        }

        /// <summary>Raises <see cref="DocumentChanged"/> on every live instance.</summary>
        internal static void RaiseDocumentChangedOnAll(DocumentChangedEventArgs args)
        {
            var targets = new List<ControlledApplication>();
            lock (Gate)
            {
                Live.RemoveAll(r => !r.TryGetTarget(out _));
                foreach (WeakReference<ControlledApplication> reference in Live)
                {
                    if (reference.TryGetTarget(out ControlledApplication application))
                    {
                        targets.Add(application);
                    }
                }

                foreach (ControlledApplication application in Subscribed)
                {
                    if (!targets.Contains(application))
                    {
                        targets.Add(application);
                    }
                }
            }

            foreach (ControlledApplication application in targets)
            {
                application.RaiseDocumentChanged(args);
            }
        }
    }
}
