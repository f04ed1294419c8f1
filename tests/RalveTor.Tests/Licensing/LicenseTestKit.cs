using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using RalveTor.Licensing;
using RalveTor.Licensing.Api;
using RalveTor.Licensing.Core;
using RalveTor.Licensing.Json;
using RalveTor.Licensing.Storage;

namespace RalveTor.Tests.Licensing;

internal sealed class TempDir : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "ralvetor-lic-" + Guid.NewGuid().ToString("N"));

    public TempDir() => Directory.CreateDirectory(Root);

    /// <summary>Only the file paths under License are used; the ledger and mutex names are never reached.</summary>
    public StoragePaths Paths() => new(Path.Combine(Root, "License"), "", "", "", "");

    public void Dispose() => Directory.Delete(Root, true);
}

internal sealed record FixedClock(DateTime UtcNow) : IClock;

/// <summary>Answers each read with the next scripted result; the last one repeats.</summary>
internal sealed class ScriptedMachineSource : IMachineIdSource
{
    private readonly Queue<(string? Mg, string? Bb, string? Sd, bool Error)> _reads;

    public ScriptedMachineSource(params (string? Mg, string? Bb, string? Sd, bool Error)[] reads) => _reads = new(reads);

    public int Reads { get; private set; }
    public string MachineName => "TEST-PC";

    public void Read(out string machineGuid, out string baseBoardSerial, out string systemDiskSerial, out bool hadError)
    {
        var read = _reads.Count > 1 ? _reads.Dequeue() : _reads.Peek();
        Reads++;
        (machineGuid, baseBoardSerial, systemDiskSerial, hadError) = (read.Mg!, read.Bb!, read.Sd!, read.Error);
    }
}

/// <summary>A throw-away P-256 key pair that signs leases as the server does (ES256, r||s).</summary>
internal sealed class TestSigner : IDisposable
{
    public static readonly DateTime Issued = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    public const string Raw1 = "guid-1234-abcd", Raw2 = "board-5678", Raw3 = "disk-9012";

    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public string Kid => "test-kid";

    public static IMachineIdSource ThisMachine() => new ScriptedMachineSource((Raw1, Raw2, Raw3, false));

    public KeyRing Ring(string kid = "test-kid")
    {
        ECParameters p = _key.ExportParameters(false);
        return new KeyRing(new PublicKeyInfo(kid, p.Q.X!, p.Q.Y!));
    }

    /// <summary>A version 1 payload for this machine, issued at <see cref="Issued"/>, usable offline for a day.</summary>
    public static JsonObject Payload() => new JsonObject()
        .Set("lv", 1).Set("a", "act-1").Set("kind", "paid")
        .Set("machine", MachineIdHasher.Create(Raw1, Raw2, Raw3, "TEST-PC").ToJson(false))
        .Set("issuedAt", ApiTime.ToText(Issued))
        .Set("offlineUntil", ApiTime.ToText(Issued.AddDays(1)))
        .Set("licenseEndsAt", ApiTime.ToText(Issued.AddDays(300)));

    public SignedLease Sign(JsonObject payload, DSASignatureFormat format = DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(payload.ToJson());
        return SignedLease.FromJson(new JsonObject().Set("kid", Kid).Set("payload", Base64Url.Encode(bytes))
            .Set("sig", Base64Url.Encode(_key.SignData(bytes, HashAlgorithmName.SHA256, format))));
    }

    public void Dispose() => _key.Dispose();
}

/// <summary>
/// Reaches the manager's private steps. Its public paths first read the registry and DPAPI
/// (LicenseStore.ChangeStamp, ReadLedger), which fail on Linux, so the tests call the steps that
/// follow those reads, on a manager built from the real classes.
/// </summary>
internal sealed class ManagerProbe
{
    private const BindingFlags Private = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
    private readonly LicenseManager _manager;

    public ManagerProbe(KeyRing keys, IMachineIdSource source, IClock clock)
        => _manager = new LicenseManager(null!, null!, keys, new MachineIdProvider(source), clock);

    private static object? Call(object? target, string name, params object?[] args)
    {
        try { return typeof(LicenseManager).GetMethod(name, Private)!.Invoke(target, args); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    public LeasePayload? VerifiedPayload(SignedLease? lease) => (LeasePayload?)Call(_manager, "VerifiedPayload", lease);

    public LeaseCheck StaticCheck(SignedLease? lease, LeasePayload? payload, Ledger? ledger)
        => (LeaseCheck)Call(_manager, "StaticCheck", lease, payload, ledger)!;

    /// <summary>CheckTime on a snapshot that passed its static checks, at the clock plus the ledger's skew.</summary>
    public LeaseCheck CheckTime(LeasePayload payload, Ledger ledger)
    {
        Type type = typeof(LicenseManager).GetNestedType("Snapshot", BindingFlags.NonPublic)!;
        object snapshot = Activator.CreateInstance(type, true)!;
        type.GetField("Payload")!.SetValue(snapshot, payload);
        type.GetField("Ledger")!.SetValue(snapshot, ledger);
        type.GetField("StaticCheck")!.SetValue(snapshot, LeaseCheck.Valid);
        return (LeaseCheck)Call(null, "CheckTime", snapshot, Call(_manager, "AdjustedNow", ledger))!;
    }

    public static LicenseActionResult MapError(ApiResponse response) => (LicenseActionResult)Call(null, "MapError", response)!;
}
