/*
 * Persists the license code, signed lease, local state and ledger for one user. Code, lease and
 * local state are single files under the license directory. The ledger is kept twice: encrypted in
 * a registry value under the current user and in one of two files (common application data or
 * roaming). The registry copy records which file pairs with it. Reads reconcile the two copies
 * through Ledger.Merge, and ChangeStamp gives callers a cheap string for detecting changes to any
 * stored piece.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Text;
using RalveTor.Licensing.Core;
using RalveTor.Licensing.Json;
using Microsoft.Win32;

namespace RalveTor.Licensing.Storage
{
    /// <summary>
    /// Groups every location the store touches; the three license-directory files are derived from
    /// LicenseDirectory.
    /// </summary>
    internal sealed class StoragePaths
    {
        public StoragePaths(string licenseDirectory, string registryKeyPath,
            string programDataFile, string appDataFile, string mutexName)
        {
            LicenseDirectory = licenseDirectory;
            RegistryKeyPath = registryKeyPath;
            ProgramDataFile = programDataFile;
            AppDataFile = appDataFile;
            MutexName = mutexName;
        }

        public string LicenseDirectory { get; }
        public string CodeFile { get { return Path.Combine(LicenseDirectory, "code.dat"); } }
        public string LeaseFile { get { return Path.Combine(LicenseDirectory, "lease.dat"); } }
        public string LocalStateFile { get { return Path.Combine(LicenseDirectory, "localstate.json"); } }
        public string RegistryKeyPath { get; }
        public string ProgramDataFile { get; }
        public string AppDataFile { get; }
        public string MutexName { get; }
        /// <summary>
        /// Sits beside the license directory: for X\License it is X\guardqueue\pending.
        /// </summary>
        public string GuardQueueDirectory
        {
            get
            {
                var addinRoot = Path.GetDirectoryName(LicenseDirectory) ?? LicenseDirectory;
                return Path.Combine(addinRoot, "guardqueue", "pending");
            }
        }

        /// <summary>
        /// The suffix is appended to every folder, registry key and mutex name, so different
        /// suffixes use disjoint storage. The user's SID, or the user name when there is none,
        /// makes the common-data file and the Global mutex name distinct per user.
        /// </summary>
        public static StoragePaths CreateDefault(string suffix)
        {
            var key = "RalveTorLicense" + suffix;
            var identity = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
            var machine = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return new StoragePaths(
                Path.Combine(machine, key, "License"),
                @"Software\RalveTor\" + key + @"\License",
                Path.Combine(common, key, "license", identity + "-License.Ledger.bin"),
                Path.Combine(roaming, key, "license", "License.Ledger.bin"),
                "Global\\" + key + "Store" + identity);
        }
    }

    /// <summary>
    /// Flags and error bookkeeping saved as localstate.json; the error fields are plain strings
    /// passed through unchanged.
    /// </summary>
    internal sealed class LocalState
    {
        public bool ReleaseOnClose { get; set; }
        public bool ReleasedByUser { get; set; }
        public string LastErrorCode { get; set; }
        public string LastErrorMachine { get; set; }
        public string LastErrorTime { get; set; }
        public string LastReminderDate { get; set; }
        public string PendingErrorCode { get; set; }
        public string PendingErrorAt { get; set; }

        /// <summary>
        /// ClearError also clears the pending error, while ClearPending leaves the last recorded
        /// error in place.
        /// </summary>
        public void ClearError() { LastErrorCode = LastErrorMachine = LastErrorTime = null; ClearPending(); }
        public void ClearPending() { PendingErrorCode = PendingErrorAt = null; }

        public JsonObject ToJson()
        {
            return new JsonObject()
                .Set("releaseOnClose", ReleaseOnClose)
                .Set("releasedByUser", ReleasedByUser)
                .Set("lastErrorCode", LastErrorCode)
                .Set("lastErrorMachine", LastErrorMachine)
                .Set("lastErrorTime", LastErrorTime)
                .Set("lastReminderDate", LastReminderDate)
                .Set("pendingErrorCode", PendingErrorCode)
                .Set("pendingErrorAt", PendingErrorAt);
        }

        /// <summary>
        /// A null object yields defaults: both flags false and every string null.
        /// </summary>
        public static LocalState FromJson(JsonObject json)
        {
            var state = new LocalState();
            if (json != null)
            {
                state.ReleaseOnClose = json.GetBool("releaseOnClose") ?? false;
                state.ReleasedByUser = json.GetBool("releasedByUser") ?? false;
                state.LastErrorCode = json.GetString("lastErrorCode");
                state.LastErrorMachine = json.GetString("lastErrorMachine");
                state.LastErrorTime = json.GetString("lastErrorTime");
                state.LastReminderDate = json.GetString("lastReminderDate");
                state.PendingErrorCode = json.GetString("pendingErrorCode");
                state.PendingErrorAt = json.GetString("pendingErrorAt");
            }
            return state;
        }
    }

    internal sealed class LicenseStore
    {
        private const string LedgerValueName = "Ledger";

        private readonly StoragePaths _paths;

        public LicenseStore(StoragePaths paths) { _paths = paths; }
        public StoragePaths Paths { get { return _paths; } }

        /// <summary>
        /// Returns null when the file is missing or unreadable or when Dpapi.Unprotect yields null.
        /// Otherwise the decrypted UTF-8 text goes through LicenseCode.Normalize.
        /// </summary>
        public string ReadCode()
        {
            var encrypted = AtomicFile.Read(_paths.CodeFile);
            var raw = encrypted == null ? null : Dpapi.Unprotect(encrypted);
            return raw == null ? null : LicenseCode.Normalize(Encoding.UTF8.GetString(raw));
        }

        public void WriteCode(string code)
        {
            AtomicFile.Write(_paths.CodeFile, Dpapi.Protect(Encoding.UTF8.GetBytes(code)));
        }

        public void DeleteCode() {  AtomicFile.Delete(_paths.CodeFile); }

        /// <summary>
        /// The lease is stored as plain UTF-8 JSON, unlike the code and the ledger, which pass
        /// through Dpapi.
        /// </summary>
        public SignedLease ReadLease()
        {
            var raw = AtomicFile.Read(_paths.LeaseFile);
            return raw == null ? null : SignedLease.Parse(Encoding.UTF8.GetString(raw));
        }

        public void WriteLease(SignedLease lease)
        {
            AtomicFile.Write(_paths.LeaseFile, Encoding.UTF8.GetBytes(lease.ToJson().ToJson()));
        }

        public void DeleteLease() {  AtomicFile.Delete(_paths.LeaseFile); }

        public LocalState ReadLocalState()
        {
            var raw = AtomicFile.Read(_paths.LocalStateFile);
            return LocalState.FromJson(raw == null ? null : JsonText.ParseObject(Encoding.UTF8.GetString(raw)));
        }

        public void WriteLocalState(LocalState state)
        {
            AtomicFile.Write(_paths.LocalStateFile, Encoding.UTF8.GetBytes(state.ToJson().ToJson()));
        }

        /// <summary>
        /// Missing files contribute 0 ticks from DateTime.MinValue, so creating or deleting any of
        /// them changes the stamp. The registry ledger copy is summarized by RegistryStamp instead
        /// of a write time.
        /// </summary>
        public string ChangeStamp()
        {
            return AtomicFile.LastWriteUtc(_paths.LeaseFile).Ticks + ":"
                 + AtomicFile.LastWriteUtc(_paths.CodeFile).Ticks + ":"
                 + AtomicFile.LastWriteUtc(_paths.LocalStateFile).Ticks + ":"
                 + AtomicFile.LastWriteUtc(_paths.ProgramDataFile).Ticks + ":"
                 + AtomicFile.LastWriteUtc(_paths.AppDataFile).Ticks + ":"
                 + RegistryStamp();
        }

        private string RegistryStamp()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(_paths.RegistryKeyPath))
                {
                    var blob = key?.GetValue(LedgerValueName) as byte[];
                    // Length plus the last 16 bytes in Base64; for example, a 300-byte value gives
                    // "300:" followed by 24 Base64 characters. Values shorter than 16 bytes count
                    // as absent.
                    return blob == null || blob.Length < 16 ? "absent" : blob.Length + ":" + Convert.ToBase64String(blob, blob.Length - 16, 16);
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is SecurityException)
            {
                return "denied";
            }
        }

        /// <summary>
        /// Both copies must deserialize: a missing registry copy, or a missing file at the location
        /// it names, returns null so that ReadOrCreateLedger can fall back. If the copies differ,
        /// Merge picks the higher revision, but the location always comes from the registry copy.
        /// For example, a registry copy at revision 7 and a file at 6 gives the registry ledger
        /// plus the file's revoked entries.
        /// </summary>
        public Ledger ReadLedger()
        {
            var registry = ReadRegistryCopy();
            if (registry == null) { return null; }
            var file = ReadFileCopy(registry.Copy2Location == Ledger.AppData ? _paths.AppDataFile : _paths.ProgramDataFile);
            if (file == null) { return null; }
            if (registry.ContentEquals(file)) { return registry; }
            var merged = Ledger.Merge(registry, file);
            merged.Copy2Location = registry.Copy2Location;
            return merged;
        }

        public Ledger ReadOrCreateLedger()
        {
            var merged = ReadLedger();
            if (merged != null) { return merged; }
            // Fallback when the pair is incomplete: whichever copies deserialize are folded
            // together in registry, common-data, roaming order, with each Merge keeping the higher
            // revision. If none deserialize, a fresh ledger starts at revision 0 in programdata.
            var sources = new[] { ReadRegistryCopy(), ReadFileCopy(_paths.ProgramDataFile), ReadFileCopy(_paths.AppDataFile) };
            Ledger combined = null;
            foreach (var source in sources)
            {
                if (source == null) { continue; }
                combined = combined == null ? source : Ledger.Merge(combined, source);
            }
            return combined ?? new Ledger();
        }

        /// <summary>
        /// Increments the caller's ledger revision first so that this write outranks the copies it
        /// was merged from. The common-data file is tried first. If that fails with an I/O or
        /// access error, the ledger switches to roaming, and later writes stay there because
        /// Copy2Location is saved with it. The registry is written last, so its Copy2Location names
        /// the file just written; a roaming or registry failure propagates.
        /// </summary>
        public void WriteLedger(Ledger ledger)
        {
            ledger.Revision++;
            if (ledger.Copy2Location == Ledger.ProgramData && !TryWriteFileCopy(_paths.ProgramDataFile, ledger))
            {
                ledger.Copy2Location = Ledger.AppData;
            }
            if (ledger.Copy2Location == Ledger.AppData)
            {
                WriteFileCopy(_paths.AppDataFile, ledger);
            }
            using (var key = Registry.CurrentUser.CreateSubKey(_paths.RegistryKeyPath))
            {
                key.SetValue(LedgerValueName, Serialize(ledger), RegistryValueKind.Binary);
            }
        }

        /// <summary>
        /// Access errors read as an absent copy; a missing key or value also yields null through
        /// Deserialize.
        /// </summary>
        private Ledger ReadRegistryCopy()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(_paths.RegistryKeyPath))
                {
                    return Deserialize(key?.GetValue(LedgerValueName) as byte[]);
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is SecurityException)
            {
                return null;
            }
        }

        private static Ledger ReadFileCopy(string path)
        {
            return Deserialize(AtomicFile.Read(path));
        }

        /// <summary>
        /// Only I/O and access errors become false; any other exception propagates.
        /// </summary>
        private static bool TryWriteFileCopy(string path, Ledger ledger)
        {
            try { WriteFileCopy(path, ledger); return true; }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static void WriteFileCopy(string path, Ledger ledger)
        {
            AtomicFile.Write(path, Serialize(ledger));
        }

        private static byte[] Serialize(Ledger ledger)
        {
            return Dpapi.Protect(Encoding.UTF8.GetBytes(ledger.ToJson().ToJson()));
        }

        /// <summary>
        /// Null at any stage (no bytes, Unprotect returning null, or FromJson rejecting the
        /// content) gives null, which callers treat as a missing copy.
        /// </summary>
        private static Ledger Deserialize(byte[] encrypted)
        {
            var raw = encrypted == null ? null : Dpapi.Unprotect(encrypted);
            return raw == null ? null : Ledger.FromJson(JsonText.ParseObject(Encoding.UTF8.GetString(raw)));
        }
    }
}
