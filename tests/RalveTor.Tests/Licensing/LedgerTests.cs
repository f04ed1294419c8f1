/*
 * Checks the ledger's marks and how they merge, purge and round-trip through JSON, which together
 * keep a released or revoked activation from passing the gate again. Every ledger is built in
 * memory, and Deadline is the offline deadline attached to the marks.
 */
using RalveTor.Licensing.Core;
using RalveTor.Licensing.Json;
using RalveTor.Licensing.Storage;
using Xunit;

namespace RalveTor.Tests.Licensing;

/// <summary>Ledger marks: what keeps a released or revoked lease from passing the gate again.</summary>
public class LedgerTests
{
    private static readonly DateTime Deadline = new(2025, 3, 2, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Mark_KeepsRevokedAndItsDeadline_ClearReleasingDropsOnlyReleasing()
    {
        var ledger = new Ledger();
        ledger.Mark("a", Ledger.Revoked, Deadline);
        // Revoked outranks a later releasing mark, and ClearReleasing then leaves a stays revoked.
        ledger.Mark("a", Ledger.Releasing, null);
        ledger.ClearReleasing("a");
        ledger.Mark("b", Ledger.Releasing, Deadline);
        // b is expected to become revoked while keeping the deadline from its releasing mark,
        // since the revoked mark brings none.
        ledger.Mark("b", Ledger.Revoked, null);
        ledger.Mark("c", Ledger.Releasing, Deadline);
        // A releasing mark on its own is wiped by ClearReleasing.
        ledger.ClearReleasing("c");

        Assert.Equal((Ledger.Revoked, Ledger.Revoked), (ledger.StateOf("a"), ledger.StateOf("b")));
        Assert.Equal(Deadline, ledger.Entries.Single(e => e.ActivationId == "b").OfflineUntil);
        Assert.Null(ledger.StateOf("c"));
    }

    [Fact]
    public void Purge_DropsOnlyRevokedEntriesThirtyDaysPastTheirDeadline()
    {
        var ledger = new Ledger();
        ledger.Mark("old", Ledger.Revoked, Deadline);
        ledger.Mark("recent", Ledger.Revoked, Deadline.AddDays(1));
        ledger.Mark("forever", Ledger.Revoked, null);
        ledger.Mark("releasing", Ledger.Releasing, Deadline);

        // This is one second past 30 days after Deadline. old is purged; recent still has a day
        // left, forever has no deadline, and the releasing entry stays although its deadline has
        // passed.
        ledger.Purge(Deadline.AddDays(30).AddSeconds(1));

        // Order sorts the ids so the check ignores entry order.
        Assert.Equal(new[] { "forever", "recent", "releasing" }, ledger.Entries.Select(e => e.ActivationId).Order());
    }

    [Fact]
    public void Merge_KeepsTheHigherRevision_AndPullsRevokedMarksAndTheLaterLastRun()
    {
        var older = new Ledger { Revision = 3, LastRun = Deadline.AddDays(1) };
        older.Mark("revoked-elsewhere", Ledger.Revoked, Deadline);
        older.Mark("releasing-elsewhere", Ledger.Releasing, Deadline);
        var newer = new Ledger { Revision = 4, LastRun = Deadline, SkewSeconds = 9 };

        // Merge is expected to return the higher revision object itself. It must copy in the other
        // ledger's revoked marks but not its releasing ones, take the later LastRun, and keep its
        // own skew.
        Ledger merged = Ledger.Merge(older, newer);

        Assert.Same(newer, merged);
        Assert.Equal(Ledger.Revoked, merged.StateOf("revoked-elsewhere"));
        Assert.Null(merged.StateOf("releasing-elsewhere"));
        Assert.Equal((Deadline.AddDays(1), 9L), (merged.LastRun, merged.SkewSeconds));
    }

    [Fact]
    public void Json_RoundTripsTheMarks_AndSkipsUnknownEntries()
    {
        var ledger = new Ledger { Revision = 7, Copy2Location = Ledger.AppData, SkewSeconds = -30, LastRun = Deadline };
        ledger.Mark("b", Ledger.Releasing, null);
        ledger.Mark("a", Ledger.Revoked, Deadline);
        JsonObject json = JsonText.ParseObject(ledger.ToJson().ToJson());
        // Two extra entries are appended, one with an unknown state and one with an empty id; both
        // must be skipped so the read-back equals the original.
        json.Set("entries", new List<object>(json.GetObjectArray("entries"))
        {
            new JsonObject().Set("activationId", "c").Set("state", "paused"),
            new JsonObject().Set("activationId", "").Set("state", Ledger.Revoked),
        });

        Ledger back = Ledger.FromJson(JsonText.ParseObject(json.ToJson()));

        Assert.True(back.ContentEquals(ledger));
    }

    [Theory]
    [InlineData("schema", 2L)]
    [InlineData("schema", null)]
    [InlineData("copy2Location", "registry")]
    public void FromJson_RefusesAnUnknownSchemaOrLocation(string field, object? value)
    {
        // lastRun is set so that only the field under test can cause the refusal; a null value
        // writes JSON null, which stands for a missing schema.
        JsonObject json = new Ledger().ToJson().Set("lastRun", ApiTime.ToText(Deadline)).Set(field, value!);

        Assert.Null(Ledger.FromJson(json));
    }
}
