/*
 * Starts the rename tool. After a licence check it takes the first selected project element that
 * has a type, or else lets the user click one, and opens a modeless window for it. The window does
 * not edit the model directly: it hands a RenameRequest to RenameHandler and raises an
 * ExternalEvent, and Revit then calls the handler, which runs the FamilyEditor and passes the
 * result back through Completed. A static field keeps at most one window open.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RenameFamily.UI;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace RenameFamily
{
    [Transaction(TransactionMode.Manual)]
    public sealed class RenameFamilyCommand : IExternalCommand
    {
        /// <summary>
        /// The window currently shown, if any; a new run closes it first.
        /// </summary>
        private static RenameFamilyWindow openWindow;

        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            if (!RalveTor.Licensing.LicenseGate.Ensure(commandData))
            {
                return Result.Cancelled;
            }

            return Run(commandData);
        }

        /// <summary>
        /// The work after the licence gate, apart from Execute so that the window's types load
        /// only once the gate has passed.
        /// </summary>
        private static Result Run(ExternalCommandData commandData)
        {
            // Closing the previous window also disposes its external event through its Closed
            // handler.
            openWindow?.Close();
            var document = commandData.Application.ActiveUIDocument;
            // Family documents are refused because the tool edits families loaded into a project.
            if (document?.Document == null || document.Document.IsFamilyDocument)
            {
                new TaskDialog("Rename Family"){MainInstruction = "Open a project first to rename a loaded family type.", CommonButtons = TaskDialogCommonButtons.Close}.Show();
                return Result.Cancelled;
            }

            var project = document.Document;
            // Selected elements without a type are skipped; if none qualifies, the user is asked
            // to pick one.
            var element = document.Selection.GetElementIds().Select(id => project.GetElement(id))
                .FirstOrDefault(e => e != null && FamilyEditor.HasType(e));
            if (element == null)
            {
                try
                {
                    element = project.GetElement(document.Selection.PickObject(ObjectType.Element, new HasTypeFilter(),
                        "Select a loaded family element."));
                }
                catch (OperationCanceledException)
                {
                    return Result.Cancelled;
                }
            }

            var editor = new FamilyEditor(element);
            var snapshot = editor.Read();
            var handler = new RenameHandler(editor);
            var externalEvent = ExternalEvent.Create(handler);
            var window = new RenameFamilyWindow(commandData.Application.MainWindowHandle, handler, externalEvent,
                snapshot);
            // The event is disposed with its window, and the static field is cleared only if it
            // still refers to this window rather than one opened later.
            window.Closed += (sender, e) =>
            {
                externalEvent.Dispose();
                if (openWindow == window)
                {
                    openWindow = null;
                }
            };
            openWindow = window;
            window.Show();
            return Result.Succeeded;
        }

        private sealed class HasTypeFilter : ISelectionFilter
        {
            public bool AllowElement(Autodesk.Revit.DB.Element element)
            {
                return FamilyEditor.HasType(element);
            }

            /// <summary>
            /// References are never allowed, so only whole elements can be picked.
            /// </summary>
            public bool AllowReference(Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.XYZ position)
            {
                return false;
            }
        }
    }

    internal sealed class RenameHandler : IExternalEventHandler
    {
        private readonly FamilyEditor editor;

        public RenameHandler(FamilyEditor editor)
        {
            this.editor = editor;
        }

        public RenameRequest Request { get; set; }
        public Action<RenameResult> Completed { get; set; }

        /// <summary>
        /// Takes and clears the pending request, so a later raise without a new request only
        /// re-reads the element. The view is refreshed only after a request ran without error.
        /// </summary>
        public void Execute(UIApplication app)
        {
            var request = Request;
            Request = null;
            var result = editor.Run(request);
            if (request != null && result.Error == null)
            {
                app.ActiveUIDocument?.RefreshActiveView();
            }

            Completed?.Invoke(result);
        }

        public string GetName()
        {
            return "Rename Family";
        }
    }
}
