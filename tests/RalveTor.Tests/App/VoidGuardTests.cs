/*
 * VoidGuard is checked end to end: started on an application, it sees a deletion committed in an
 * opened document. It hands a GuardReport for that deletion to its static Report callback. When
 * the deleting transaction is later undone, it sends a GuardUndo that carries the same ReportId.
 * Report is a shared static, so Stop runs in finally whatever the outcome.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalveTor.App.Guards;
using RalveTor.Licensing.Guard;

namespace RalveTor.Tests.App;

public class VoidGuardTests
{
    [Fact]
    public void DeletingElementsReportsThemAndTheirUndo()
    {
        var document = new Document { Title = "Tower", PathName = "/projects/tower.rvt" };
        var wall = new Wall(document) { Name = "Core wall", Category = Category.GetCategory(document, BuiltInCategory.OST_Walls) };
        // The kept wall is never deleted, so the report must list exactly one item.
        var kept = new Wall(document) { Name = "Kept" };
        var messages = new List<GuardMessage>();
        var application = new UIControlledApplication();
        // Other tests commit in parallel: keep only this document's messages.
        VoidGuard.Report = message =>
        {
            // The callback can run on other tests' threads at the same time, so the list is only
            // touched under the lock.
            lock (messages)
            {
                // Undo messages are kept whatever their project, while reports are kept only for
                // "Tower".
                if (message is GuardUndo || ((GuardReport)message).ProjectTitle == "Tower")
                {
                    messages.Add(message);
                }
            }

            return true;
        };
        VoidGuard.Start(application);
        try
        {
            application.ControlledApplication.RaiseDocumentOpened(document);
            // The Id is read before the delete, since it is needed after the wall is gone.
            var wallId = wall.Id;
            using (var transaction = new Transaction(document, "Delete"))
            {
                transaction.Start();
                document.Delete(wallId);
                transaction.Commit();
            }

            var report = Assert.IsType<GuardReport>(Assert.Single(messages));
            Assert.Equal("Tower", report.ProjectTitle);
            Assert.Equal("Delete", report.Operation);
            var item = Assert.Single(report.Deleted);
            // The category comes out as its display name "Walls", and the element Id as its
            // string.
            Assert.Equal(("Core wall", "Walls", wallId.ToString()), (item.Name, item.Category, item.ElementId));

            // One undo of two steps, a later edit that deleted nothing and the reported one.
            application.ControlledApplication.RaiseDocumentChanged(new Autodesk.Revit.DB.Events.DocumentChangedEventArgs(
                document, UndoOperation.TransactionUndone, new[] { "Rename", "Delete" }, new[] { wallId }, null, null));

            // The undo arrives as the second message, after the report from the commit.
            var undo = Assert.IsType<GuardUndo>(messages[1]);
            Assert.Equal(report.ReportId, undo.ReportId);
        }
        finally
        {
            VoidGuard.Stop(application);
        }
    }
}
