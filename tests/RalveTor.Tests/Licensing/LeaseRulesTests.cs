/*
 * Checks each rule a stored lease must pass before the gate opens. Leases come from TestSigner, a
 * throw-away key that signs the standard payload. ManagerProbe reaches the manager's private
 * checks, with a scripted machine source and a fixed clock. Each case changes one input from a
 * valid baseline, so the expected result points at a single rule.
 */
using System.Security.Cryptography;
using System.Text;
using RalveTor.Licensing;
using RalveTor.Licensing.Core;
using RalveTor.Licensing.Json;
using RalveTor.Licensing.Storage;
using Xunit;

namespace RalveTor.Tests.Licensing;

/// <summary>The rules a stored lease passes before the gate opens: signature, payload, static and time checks.</summary>
public class LeaseRulesTests
{
    [Theory]
    [InlineData("unknown kid")]
    [InlineData("DER signature")]
    [InlineData("key off the curve")]
    public void Verify_RefusesWhatTheKeyRingDidNotSign(string fault)
    {
        using var signer = new TestSigner();
        // A DER-encoded signature is refused even with the right key, because the signer's default
        // is the fixed r||s form.
        SignedLease lease = fault == "DER signature"
            ? signer.Sign(TestSigner.Payload(), DSASignatureFormat.Rfc3279DerSequence)
            : signer.Sign(TestSigner.Payload());
        // The unknown kid case files the right key under another kid, and the off-curve case puts
        // a made-up point under the right kid.
        KeyRing ring = fault switch
        {
            "unknown kid" => signer.Ring("next-kid"),
            "key off the curve" => new KeyRing(new PublicKeyInfo(signer.Kid, new byte[32], Enumerable.Repeat((byte)7, 32).ToArray())),
            _ => signer.Ring(),
        };

        Assert.Null(LeaseSignature.Verify(lease, ring));
    }

    /// <summary>
    /// Timestamps with fractional seconds or a non-Z offset are refused, as is an empty activation
    /// id.
    /// </summary>
    [Theory]
    [InlineData("lv", null)]
    [InlineData("a", "")]
    [InlineData("kind", null)]
    [InlineData("machine", "not a hash")]
    [InlineData("issuedAt", "2025-03-01T12:00:00.5Z")]
    [InlineData("offlineUntil", "2025-03-02T12:00:00+01:00")]
    [InlineData("licenseEndsAt", null)]
    public void PayloadParse_RefusesAMissingOrMalformedRequiredField(string field, string? value)
    {
        JsonObject payload = TestSigner.Payload();
        (field == "machine" ? payload.GetObject("machine") : payload).Set(field == "machine" ? Strings.BaseBoardKey() : field, value!);

        Assert.Null(LeasePayload.Parse(Encoding.UTF8.GetBytes(payload.ToJson())));
    }

    [Fact]
    public void PayloadParse_FillsTheDefaults_AndRefusesBadUtf8()
    {
        LeasePayload parsed = LeasePayload.Parse(Encoding.UTF8.GetBytes(TestSigner.Payload().ToJson()));
        // Absent optional fields default to one seat, transferable, a 14400 s (4 hour) refresh, 7
        // warning days and not a trial.
        Assert.Equal((1L, true, 14400L, 7L, false), (parsed.SeatCount, parsed.Transferable,
            parsed.RefreshIntervalSeconds, parsed.RenewWarningDays, parsed.IsTrial));

        byte[] bad = Encoding.UTF8.GetBytes(TestSigner.Payload().Set("plan", "PLAN").ToJson());
        // The text index is used as a byte index, which holds only while everything before PLAN is
        // single-byte.
        int at = Encoding.UTF8.GetString(bad).IndexOf("PLAN", StringComparison.Ordinal);
        bad[at] = 0xC3; // starts a two-byte sequence that the next byte does not continue
        Assert.Null(LeasePayload.Parse(bad));
    }

    [Theory]
    [InlineData("valid", nameof(LeaseCheck.Valid))]
    [InlineData("no lease", nameof(LeaseCheck.NoLease))]
    [InlineData("version 2", nameof(LeaseCheck.UnsupportedVersion))]
    [InlineData("other machine", nameof(LeaseCheck.WrongMachine))]
    [InlineData("one component left", nameof(LeaseCheck.Valid))]
    [InlineData("no ledger", nameof(LeaseCheck.LedgerMissing))]
    [InlineData("marked releasing", nameof(LeaseCheck.Revoked))]
    public void StaticCheck_GivesTheFirstFailingRule(string situation, string expected)
    {
        using var signer = new TestSigner();
        // other machine changes all three components. one component left keeps only the base
        // board, with the guid missing and the disk changed, and it still passes.
        IMachineIdSource machine = situation switch
        {
            "other machine" => new ScriptedMachineSource(("guid-other", "board-other", TestSigner.Raw3, false)),
            "one component left" => new ScriptedMachineSource((null, TestSigner.Raw2, "0000", false)),
            _ => TestSigner.ThisMachine(),
        };
        var probe = new ManagerProbe(signer.Ring(), machine, new FixedClock(TestSigner.Issued));
        // version 2 re-signs the payload with lv set to 2, so only the version rule can fail.
        SignedLease? lease = situation == "no lease" ? null
            : signer.Sign(situation == "version 2" ? TestSigner.Payload().Set("lv", 2) : TestSigner.Payload());
        Ledger? ledger = situation == "no ledger" ? null : new Ledger();
        // act-0 is revoked in every ledger, and the lease's own act-1 is marked releasing only in
        // the marked releasing case. Unrelated marks therefore never block, while a releasing mark
        // on the lease reads as Revoked.
        ledger?.Mark("act-0", Ledger.Revoked, null);
        ledger?.Mark(situation == "marked releasing" ? "act-1" : "act-2", Ledger.Releasing, null);

        Assert.Equal(expected, probe.StaticCheck(lease, probe.VerifiedPayload(lease), ledger).ToString());
    }

    /// <summary>Lease issued at 0, offline until +1440 min; tolerance 5 min.</summary>
    [Theory]
    [InlineData(60, 0, 0, nameof(LeaseCheck.Valid))]
    [InlineData(-4, 0, -10, nameof(LeaseCheck.Valid))]
    [InlineData(-6, 0, -10, nameof(LeaseCheck.ClockInvalid))]
    [InlineData(-6, 120, -10, nameof(LeaseCheck.Valid))]
    [InlineData(60, 0, 66, nameof(LeaseCheck.ClockInvalid))]
    [InlineData(60, 0, 64, nameof(LeaseCheck.Valid))]
    [InlineData(1439, 0, 0, nameof(LeaseCheck.Valid))]
    [InlineData(1440, 0, 0, nameof(LeaseCheck.OfflineExpired))]
    [InlineData(1430, 600, 0, nameof(LeaseCheck.OfflineExpired))]
    public void TimeCheck_OnAFixedClockPlusSkew(int clockMinutes, int skewSeconds, int lastRunMinutes, string expected)
    {
        // Clock and last run are in minutes from issue, and the skew is in seconds added to the
        // clock; the key ring is empty because no signature is checked. -6 min plus 120 s is -4,
        // inside the 5 min tolerance. A clock 6 min behind the last run fails and one 4 min behind
        // passes. Minute 1440 is the offline end itself and is already expired, as is 1430 plus
        // 600 s.
        var probe = new ManagerProbe(new KeyRing(), TestSigner.ThisMachine(), new FixedClock(TestSigner.Issued.AddMinutes(clockMinutes)));
        LeasePayload payload = LeasePayload.Parse(Encoding.UTF8.GetBytes(TestSigner.Payload().ToJson()));
        var ledger = new Ledger { SkewSeconds = skewSeconds, LastRun = TestSigner.Issued.AddMinutes(lastRunMinutes) };

        Assert.Equal(expected, probe.CheckTime(payload, ledger).ToString());
    }

    [Theory]
    [InlineData("abcd efgh jkmn pqrs tuvw xyz2 3456", "ABCDEFGHJKMNPQRSTUVWXYZ23456")]
    [InlineData("ABCDEFGHJKMNPQRSTUVWXYZ2345", null)]
    [InlineData("ABCDEFGHJKMNPQRSTUVWXYZ23458", null)]
    public void LicenseCode_NormalizesTypedCodes_AndRefusesOthers(string typed, string? expected)
    {
        // Spaces are dropped and letters upper-cased. A code one character short, or the full code
        // with its last character changed, is refused.
        Assert.Equal(expected, LicenseCode.Normalize(typed));
    }
}
