/*
 * Defines the Guard messages that record element deletions and their undos, plus a folder-backed
 * queue that holds them until sent. Each message serializes to a JsonObject and back, and
 * GuardMessage.FromJson picks the concrete type by whether an undoId is present. GuardReportQueue
 * writes one file per message, named by its Id. Pending reads the files back, deletes unreadable,
 * mismatched, expired or surplus ones, and returns the rest in time order. The caller sends what
 * Pending returned, then calls Remove for each message it sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RalveTor.Licensing.Core;
using RalveTor.Licensing.Json;
using RalveTor.Licensing.Storage;

namespace RalveTor.Licensing.Guard
{
    /// <summary>
    /// One deleted element in a report.
    /// </summary>
    public sealed class GuardDeletedItem
    {
        public GuardDeletedItem(string name, string category, string elementId)
        {
            Name = name;
            Category = category;
            ElementId = elementId;
        }

        public string Name { get; }
        public string Category { get; }
        public string ElementId { get; }
    }

    /// <summary>
    /// A local Guard event queued for relay. Reports and undo notices are the
    /// two concrete kinds, each carrying its own Id and timestamp.
    /// </summary>
    public abstract class GuardMessage
    {
        public abstract string Id { get; }
        public abstract DateTime OccurredAt { get; }

        internal abstract JsonObject ToJson();

        internal static GuardMessage FromJson(JsonObject json)
        {
            // Any object without an undoId, including null, goes to the report parser, which
            // returns null for null or incomplete input.
            if (json == null || !json.Has("undoId"))
            {
                return GuardReport.FromJson(json);
            }

            return GuardUndo.FromJson(json);
        }
    }

    /// <summary>
    /// An undo of a reported transaction. It carries the id of the report it
    /// undoes.
    /// </summary>
    public sealed class GuardUndo : GuardMessage
    {
        /// <summary>
        /// Gives a new undo a fresh 32-hex-digit id from Guid format "N". The internal constructor
        /// keeps a stored id when a message is read back.
        /// </summary>
        public GuardUndo(string reportId, bool undone, DateTime occurredAtUtc)
            : this(Guid.NewGuid().ToString("N"), reportId, undone, occurredAtUtc)
        {
        }

        internal GuardUndo(string undoId, string reportId, bool undone, DateTime occurredAtUtc)
        {
            UndoId = undoId;
            ReportId = reportId;
            Undone = undone;
            // SpecifyKind relabels the value as UTC without shifting it, so a caller must pass a
            // time that is already UTC.
            When = DateTime.SpecifyKind(occurredAtUtc, DateTimeKind.Utc);
        }

        public string UndoId { get; }
        public string ReportId { get; }
        /// <summary>Whether the undo actually restored the model.</summary>
        public bool Undone { get; }
        private DateTime When { get; }
        public override string Id => UndoId;
        public override DateTime OccurredAt => When;

        internal override JsonObject ToJson()
        {
            return new JsonObject()
                .Set("undoId", UndoId)
                .Set("reportId", ReportId)
                .Set("undone", Undone)
                .Set("occurredAt", ApiTime.ToText(When));
        }

        internal static GuardUndo FromJson(JsonObject json)
        {
            string undoId = json?.GetString("undoId");
            string reportId = json?.GetString("reportId");
            bool? undone = json?.GetBool("undone");
            DateTime? when = ApiTime.Parse(json?.GetString("occurredAt"));
            // All four fields are required. A missing one, or an occurredAt not in ApiTime's
            // format, gives null, which the queue treats as a file to delete.
            return undoId != null && reportId != null && undone != null && when != null
                ? new GuardUndo(undoId, reportId, undone.Value, when.Value)
                : null;
        }
    }

    /// <summary>
    /// One suspicious edit that removed elements, with the project, users and
    /// the deleted elements it concerns.
    /// </summary>
    public sealed class GuardReport : GuardMessage
    {
        /// <summary>
        /// Limits applied on construction: at most 200 deleted items, and at most 260 characters
        /// per text field.
        /// </summary>
        internal const int MaxDeleted = 200;
        internal const int MaxText = 260;

        public GuardReport(
            DateTime occurredAtUtc,
            string projectTitle,
            string projectPath,
            string revitUser,
            string windowsUser,
            string operation,
            IEnumerable<GuardDeletedItem> deleted)
            : this(Guid.NewGuid().ToString("N"), occurredAtUtc, projectTitle, projectPath,
                revitUser, windowsUser, operation, deleted)
        {
        }

        internal GuardReport(
            string reportId,
            DateTime occurredAtUtc,
            string projectTitle,
            string projectPath,
            string revitUser,
            string windowsUser,
            string operation,
            IEnumerable<GuardDeletedItem> deleted)
        {
            ReportId = reportId;
            OccurredAt = DateTime.SpecifyKind(occurredAtUtc, DateTimeKind.Utc);
            // Title, item names and element ids are never null; the other text fields are null
            // when missing or empty.
            ProjectTitle = Cut(projectTitle) ?? string.Empty;
            ProjectPath = Cut(projectPath);
            RevitUser = Cut(revitUser);
            WindowsUser = Cut(windowsUser);
            Operation = Cut(operation);
            // Takes only the first 200 items and copies them into a list once, so the incoming
            // sequence is enumerated no further than that.
            Deleted = deleted.Take(MaxDeleted).Select(item => new GuardDeletedItem(
                Cut(item.Name) ?? string.Empty, Cut(item.Category),
                Cut(item.ElementId) ?? string.Empty)).ToList();
        }

        public string ReportId { get; }
        public override string Id => ReportId;
        public override DateTime OccurredAt { get; }
        public string ProjectTitle { get; }
        public string ProjectPath { get; }
        public string RevitUser { get; }
        public string WindowsUser { get; }
        public string Operation { get; }
        public IReadOnlyList<GuardDeletedItem> Deleted { get; }

        /// <summary>
        /// Empty text becomes null, and longer text keeps its first 260 characters; a 300-character
        /// path, for example, is stored as its first 260.
        /// </summary>
        private static string Cut(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            return text.Length <= MaxText ? text : text.Substring(0, MaxText);
        }

        internal override JsonObject ToJson()
        {
            // Each item is cast to object so the list is an IEnumerable<object>, which JsonText's
            // writer turns into an array.
            var deleted = Deleted.Select(item => (object)new JsonObject()
                .Set("name", item.Name)
                .Set("category", item.Category)
                .Set("elementId", item.ElementId)).ToList();

            return new JsonObject()
                .Set("reportId", ReportId)
                .Set("occurredAt", ApiTime.ToText(OccurredAt))
                .Set("project", new JsonObject()
                    .Set("title", ProjectTitle)
                    .Set("path", ProjectPath))
                .Set("user", new JsonObject()
                    .Set("revit", RevitUser)
                    .Set("windows", WindowsUser))
                .Set("operation", Operation)
                .Set("deleted", deleted);
        }

        internal static GuardReport FromJson(JsonObject json)
        {
            string reportId = json?.GetString("reportId");
            DateTime? at = ApiTime.Parse(json?.GetString("occurredAt"));
            if (json == null || reportId == null || at == null)
            {
                return null;
            }

            // Items without a name are dropped, and a missing elementId becomes an empty string.
            var deleted = json.GetObjectArray("deleted")
                .Where(item => item.GetString("name") != null)
                .Select(item => new GuardDeletedItem(
                    item.GetString("name"),
                    item.GetString("category"),
                    item.GetString("elementId") ?? string.Empty))
                .ToList();
            // A report with no named deleted items is rejected, so a parsed report lists at least
            // one element.
            if (deleted.Count == 0)
            {
                return null;
            }

            JsonObject project = json.GetObject("project");
            JsonObject user = json.GetObject("user");
            return new GuardReport(
                reportId,
                at.Value,
                project?.GetString("title") ?? string.Empty,
                project?.GetString("path"),
                user?.GetString("revit"),
                user?.GetString("windows"),
                json.GetString("operation"),
                deleted);
        }
    }

    /// <summary>
    /// Messages are a plain folder of small JSON files: one file per message,
    /// written atomically.
    /// </summary>
    internal sealed class GuardReportQueue
    {
        /// <summary>
        /// Allows at most 100 pending messages, each at most 90 days old; Pending enforces both
        /// limits by deleting files.
        /// </summary>
        internal const int MaxReports = 100;
        internal static readonly TimeSpan MaxAge = TimeSpan.FromDays(90);
        private const string Extension = ".json";

        public GuardReportQueue(string directory)
        {
            Directory = directory;
        }

        public string Directory { get; }

        /// <summary>
        /// Writes the message atomically under its own Id, so enqueuing the same Id again replaces
        /// that file. The Pending call then prunes the folder, and its returned list is discarded.
        /// </summary>
        public void Enqueue(GuardMessage message, DateTime utcNow)
        {
            AtomicFile.Write(PathOf(message.Id), Encoding.UTF8.GetBytes(message.ToJson().ToJson()));
            Pending(utcNow);
        }

        /// <summary>
        /// Pending messages oldest first. Removal is a separate call, so the
        /// caller removes exactly what it actually sent.
        /// </summary>
        public List<GuardMessage> Pending(DateTime utcNow)
        {
            var result = new List<GuardMessage>();
            // A missing folder means nothing is queued; the folder is not created here.
            if (!System.IO.Directory.Exists(Directory))
            {
                return result;
            }

            // Directory is fully qualified because the Directory property hides the System.IO
            // class inside this type.
            foreach (string path in System.IO.Directory.GetFiles(Directory, "*" + Extension))
            {
                byte[] bytes = AtomicFile.Read(path);
                // An unreadable file and text that is not a valid message object both give null.
                // The bytes are decoded as UTF-8.
                GuardMessage message = bytes == null
                    ? null
                    : GuardMessage.FromJson(JsonText.ParseObject(Encoding.UTF8.GetString(bytes)));
                // A file must carry the same id as its name.
                if (message == null
                    || !string.Equals(Path.GetFileNameWithoutExtension(path), message.Id, StringComparison.OrdinalIgnoreCase))
                {
                    AtomicFile.Delete(path);
                    continue;
                }

                // Messages older than MaxAge are deleted from disk; one exactly 90 days old is
                // kept.
                if (utcNow - message.OccurredAt > MaxAge)
                {
                    AtomicFile.Delete(path);
                    continue;
                }

                result.Add(message);
            }

            // Sorts oldest first. At the same time, a report sorts before an undo, and the id
            // breaks any remaining tie, so the order is the same on every call.
            result = result
                .OrderBy(report => report.OccurredAt)
                .ThenBy(report => report is GuardUndo ? 1 : 0)
                .ThenBy(report => report.Id, StringComparer.Ordinal)
                .ToList();
            // Surplus messages are deleted oldest first. With 103 valid files, the three earliest
            // are removed from disk and the newest 100 are returned.
            while (result.Count > MaxReports)
            {
                Remove(result[0].Id);
                result.RemoveAt(0);
            }

            return result;
        }

        /// <summary>
        /// Deletes the file for that id, using the same name PathOf gave it in Enqueue.
        /// </summary>
        public void Remove(string reportId)
        {
            AtomicFile.Delete(PathOf(reportId));
        }

        private string PathOf(string reportId)
        {
            return Path.Combine(Directory, reportId + Extension);
        }
    }
}
