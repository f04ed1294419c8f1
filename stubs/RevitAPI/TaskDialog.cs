// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.

namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Retry = 16,
        Close = 32
    }

    public enum TaskDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
        Retry = 4,
        Yes = 6,
        No = 7,
        Close = 8,
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003,
        CommandLink4 = 1004
    }

    public enum TaskDialogCommandLinkId
    {
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003,
        CommandLink4 = 1004
    }

    /// <summary>
    /// A message dialog. The stand-in writes the dialog to the console and answers without
    /// waiting: the next answer queued if any, else <see cref="DefaultButton"/>, else the first common
    /// button, else Cancel when only command links are offered, else Close.
    /// </summary>
    public partial class TaskDialog
    {

        private readonly List<KeyValuePair<TaskDialogCommandLinkId, string>> links = new List<KeyValuePair<TaskDialogCommandLinkId, string>>();

        public TaskDialog(string title)
        {
            Title = title;
        }

        public string Title { get; }

        public string MainInstruction { get; set; }

        public string MainContent { get; set; }

        public string ExpandedContent { get; set; }

        public TaskDialogCommonButtons CommonButtons { get; set; }

        public TaskDialogResult DefaultButton { get; set; }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent)
        {
            links.RemoveAll(link => link.Key == id);
            links.Add(new KeyValuePair<TaskDialogCommandLinkId, string>(id, mainContent));
        }

        public TaskDialogResult Show()
        {
            TaskDialogResult result = DefaultAnswer();

            var text = new System.Text.StringBuilder();
            text.Append("[TaskDialog] ").AppendLine(Title);
            AppendLine(text, MainInstruction);
            AppendLine(text, MainContent);
            AppendLine(text, ExpandedContent);
            foreach (KeyValuePair<TaskDialogCommandLinkId, string> link in links)
            {
                text.Append("  > ").AppendLine(link.Value);
            }

            text.Append("  = ").Append(result);
            Console.WriteLine(text.ToString());

            return result;
        }

        private static void AppendLine(System.Text.StringBuilder text, string line)
        {
            if (!string.IsNullOrEmpty(line))
            {
                text.Append("  ").AppendLine(line);
            }
        }

        private TaskDialogResult DefaultAnswer()
        {
            if (DefaultButton != TaskDialogResult.None)
            {
                return DefaultButton;
            }

            (TaskDialogCommonButtons Button, TaskDialogResult Result)[] order =
            {
                (TaskDialogCommonButtons.Ok, TaskDialogResult.Ok),
                (TaskDialogCommonButtons.Yes, TaskDialogResult.Yes),
                (TaskDialogCommonButtons.No, TaskDialogResult.No),
                (TaskDialogCommonButtons.Cancel, TaskDialogResult.Cancel),
                (TaskDialogCommonButtons.Retry, TaskDialogResult.Retry),
                (TaskDialogCommonButtons.Close, TaskDialogResult.Close)
            };

            // For example, with CommonButtons = Yes | No (2 | 4 = 6) and no DefaultButton, Yes is
            // tested before No, so Show returns Yes.
            foreach ((TaskDialogCommonButtons button, TaskDialogResult answer) in order)
            {
                if ((CommonButtons & button) != 0)
                {
                    return answer;
                }
            }

            return links.Count > 0 ? TaskDialogResult.Cancel : TaskDialogResult.Close;
        }
    }
}
