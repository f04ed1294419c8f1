// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using System.Collections.Concurrent;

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

    /// <summary>One dialog as it was shown, kept in <see cref="TaskDialog.Shown"/>.</summary>
    public sealed partial class ShownTaskDialog
    {
        internal ShownTaskDialog(string title, string mainInstruction, string mainContent, string expandedContent,
            IReadOnlyList<string> commandLinks, TaskDialogResult result)
        {
            Title = title;
            MainInstruction = mainInstruction;
            MainContent = mainContent;
            ExpandedContent = expandedContent;
            CommandLinks = commandLinks;
            Result = result;
        }

        public string Title { get; }

        public string MainInstruction { get; }

        public string MainContent { get; }

        public string ExpandedContent { get; }

        public IReadOnlyList<string> CommandLinks { get; }

        public TaskDialogResult Result { get; }
    }

    /// <summary>
    /// A message dialog. The stand-in writes the dialog to the console, records it in
    /// <see cref="Shown"/> and answers without waiting: the next answer queued with
    /// <see cref="QueueAnswer"/> if any, else <see cref="DefaultButton"/>, else the first common
    /// button, else Cancel when only command links are offered, else Close.
    /// </summary>
    public partial class TaskDialog
    {
        private static readonly object Gate = new object();
        private static readonly List<ShownTaskDialog> ShownList = new List<ShownTaskDialog>();
        private static readonly ConcurrentQueue<TaskDialogResult> Answers = new ConcurrentQueue<TaskDialogResult>();

        private readonly List<KeyValuePair<TaskDialogCommandLinkId, string>> links = new List<KeyValuePair<TaskDialogCommandLinkId, string>>();

        public TaskDialog(string title)
        {
            Title = title;
        }

        /// <summary>Every dialog shown so far in this process, in order (a copy).</summary>
        public static IReadOnlyList<ShownTaskDialog> Shown
        {
            get
            {
                lock (Gate)
                {
                    return ShownList.ToList();
                }
            }
        }

        public string Title { get; }

        public string MainInstruction { get; set; }

        public string MainContent { get; set; }

        public string ExpandedContent { get; set; }

        public TaskDialogCommonButtons CommonButtons { get; set; }

        public TaskDialogResult DefaultButton { get; set; }

        /// <summary>Queues the answer the next shown dialog returns (stand-in hook).</summary>
        public static void QueueAnswer(TaskDialogResult answer)
        {
            Answers.Enqueue(answer);
        }

        /// <summary>Forgets the dialogs shown and the answers queued (stand-in hook).</summary>
        public static void ClearShown()
        {
            lock (Gate)
            {
                ShownList.Clear();
            }

            while (Answers.TryDequeue(out _))
            {
            }
        }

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
            TaskDialogResult result = Answers.TryDequeue(out TaskDialogResult queued) ? queued : DefaultAnswer();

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

            var shown = new ShownTaskDialog(Title, MainInstruction, MainContent, ExpandedContent,
                links.Select(link => link.Value).ToList(), result);
            lock (Gate)
            {
                ShownList.Add(shown);
            }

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
