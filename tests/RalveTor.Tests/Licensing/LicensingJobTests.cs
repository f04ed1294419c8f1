/*
 * Runs two licensing jobs end to end through real storage in a temporary folder. In the first, a
 * signed lease is written, read back and checked, then forged and checked again. In the second,
 * guard messages are queued, read back in order and removed by id.
 */
using System.Text;
using RalveTor.Licensing;
using RalveTor.Licensing.Core;
using RalveTor.Licensing.Guard;
using RalveTor.Licensing.Json;
using RalveTor.Licensing.Storage;
using Xunit;

namespace RalveTor.Tests.Licensing;

/// <summary>The licensing jobs behind the gate, each through the classes the program joins.</summary>
public class LicensingJobTests
{
    [Fact]
    public void StoredLease_SignedWithTheKey_IsAccepted_AndATamperedOneRefused()
    {
        using var dir = new TempDir();
        using var signer = new TestSigner();
        var store = new LicenseStore(dir.Paths());
        // One hour after issue, with the last run at issue, lies well inside the one-day offline
        // window, so both checks must pass.
        var probe = new ManagerProbe(signer.Ring(), TestSigner.ThisMachine(), new FixedClock(TestSigner.Issued.AddHours(1)));
        var ledger = new Ledger { LastRun = TestSigner.Issued };

        // The lease goes through the store's file and back, so the checks cover what was stored,
        // not the object in memory.
        store.WriteLease(signer.Sign(TestSigner.Payload()));
        SignedLease stored = store.ReadLease();
        LeasePayload? payload = probe.VerifiedPayload(stored);
        Assert.Equal("act-1", payload?.ActivationId);
        Assert.Equal(LeaseCheck.Valid, probe.StaticCheck(stored, payload, ledger));
        Assert.Equal(LeaseCheck.Valid, probe.CheckTime(payload!, ledger));

        // Stretch the offline window in the stored file and keep the signature.
        JsonObject forged = TestSigner.Payload().Set("offlineUntil", ApiTime.ToText(TestSigner.Issued.AddYears(5)));
        // The kid and signature are kept over a payload that stretches the window five years. The
        // signature no longer matches, so no payload is verified and StaticCheck returns Invalid.
        File.WriteAllText(dir.Paths().LeaseFile, new JsonObject().Set("kid", stored.Kid)
            .Set("payload", Base64Url.Encode(Encoding.UTF8.GetBytes(forged.ToJson()))).Set("sig", stored.Sig).ToJson());
        SignedLease tampered = store.ReadLease();
        Assert.Null(probe.VerifiedPayload(tampered));
        Assert.Equal(LeaseCheck.Invalid, probe.StaticCheck(tampered, null, ledger));
    }

    [Fact]
    public void GuardMessages_RoundTripThroughTheQueue_InOrder()
    {
        using var dir = new TempDir();
        var queue = new GuardReportQueue(dir.Paths().GuardQueueDirectory);
        DateTime at = TestSigner.Issued;
        // These messages carry nulls in optional places, a missing path and a missing category,
        // which must survive the round trip.
        var early = new GuardReport("m-early", at.AddMinutes(-1), "Tower", @"C:\p\Tower.rvt", "anna", "ANNA-PC", "Delete",
            new[] { new GuardDeletedItem("Wall 1", "Walls", "101") });
        var report = new GuardReport("z-report", at, "Tower", null!, "anna", "ANNA-PC", "Delete",
            new[] { new GuardDeletedItem("Door 7", null!, "207"), new GuardDeletedItem("Door 8", "Doors", "208") });
        // Same second as its report, and first by id: the undo must still follow the report.
        var undo = new GuardUndo("a-undo", "z-report", true, at);

        // All three are enqueued at the same time, in reverse of the expected order.
        queue.Enqueue(undo, at);
        queue.Enqueue(report, at);
        queue.Enqueue(early, at);
        List<GuardMessage> pending = queue.Pending(at);

        // Messages come back ordered by time, with the undo placed after the report it names.
        Assert.Equal(new[] { "m-early", "z-report", "a-undo" }, pending.Select(m => m.Id));
        var back = Assert.IsType<GuardReport>(pending[1]);
        // The report's JSON after reading must equal its JSON before, nulls included.
        Assert.Equal(report.ToJson().ToJson(), back.ToJson().ToJson());
        var backUndo = Assert.IsType<GuardUndo>(pending[2]);
        Assert.Equal(("z-report", true), (backUndo.ReportId, backUndo.Undone));

        // Remove deletes one message by id and leaves the others pending.
        queue.Remove("m-early");
        Assert.Equal(new[] { "z-report", "a-undo" }, queue.Pending(at).Select(m => m.Id));
    }
}
