/*
 * Shows a modal task dialog with a title, a main instruction, optional body text and only a Close
 * button.
 */
using Autodesk.Revit.UI;

namespace AlignToFace
{
    /// <summary>Informational dialogs shown before a command has changed anything.</summary>
    internal static class Messages
    {
        public static void Show(string title, string instruction, string content)
        {
            new TaskDialog(title)
            {
                // A null content is replaced by an empty string, so callers may pass null for no
                // body.
                MainInstruction = instruction,
                MainContent = content ?? string.Empty,
                CommonButtons = TaskDialogCommonButtons.Close,
            }.Show();
        }
    }
}
