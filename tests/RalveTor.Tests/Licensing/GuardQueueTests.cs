/*
 * Checks that reading pending guard messages deletes the queue files it cannot use and returns the
 * rest.
 */
using RalveTor.Licensing.Guard;
using RalveTor.Licensing.Json;
using Xunit;

namespace RalveTor.Tests.Licensing;

/// <summary>What the guard queue drops when it reads its folder.</summary>
public class GuardQueueTests
{
    private static readonly DateTime Now = TestSigner.Issued;

    /// <summary>
    /// Builds a report that holds one default deleted item unless items are given; the null
    /// arguments fill fields these tests never read.
    /// </summary>
    private static GuardReport Report(string id, DateTime at, params GuardDeletedItem[] deleted)
        => new(id, at, "Tower", null!, null!, null!, "Delete", deleted.Length > 0 ? deleted : new[] { new GuardDeletedItem("Wall", null!, "1") });

    [Fact]
    public void Pending_DeletesUnreadable_Misnamed_Unnamed_AndStaleFiles()
    {
        using var dir = new TempDir();
        var queue = new GuardReportQueue(dir.Paths().GuardQueueDirectory);
        // A report 89 days old is kept and one 91 days old is dropped, so the age limit lies
        // between them.
        queue.Enqueue(Report("kept", Now.AddDays(-89)), Now.AddDays(-89));
        queue.Enqueue(Report("stale", Now.AddDays(-91)), Now.AddDays(-91));
        File.WriteAllText(Path.Combine(queue.Directory, "broken.json"), "{\"reportId\":");
        // A valid report whose id does not match its file name.
        File.WriteAllText(Path.Combine(queue.Directory, "moved.json"), Report("other", Now).ToJson().ToJson());
        // Its only deleted item has a category but no name.
        JsonObject unnamed = Report("unnamed", Now).ToJson().Set("deleted", new List<object> { new JsonObject().Set("category", "Walls") });
        File.WriteAllText(Path.Combine(queue.Directory, "unnamed.json"), unnamed.ToJson());

        Assert.Equal(new[] { "kept" }, queue.Pending(Now).Select(m => m.Id));
        // Pending also deletes every rejected file, leaving only kept.json in the folder.
        Assert.Equal(new[] { "kept.json" }, Directory.GetFiles(queue.Directory).Select(Path.GetFileName));
    }
}
