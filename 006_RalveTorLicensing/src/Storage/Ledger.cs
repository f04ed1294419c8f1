/*
 * Keeps per-activation markers ("revoked" or "releasing") plus a revision counter, skew, last-run
 * time and a location string for the second copy. Mark never replaces a revoked state with
 * another. Merge carries revoked entries from the losing copy into the winner, and Purge drops
 * only revoked entries thirty days past their deadline. ToJson and FromJson define schema 1;
 * FromJson rejects an unknown schema or location and drops entries with unknown states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalveTor.Licensing.Core;
using RalveTor.Licensing.Json;

namespace RalveTor.Licensing.Storage
{
    internal sealed class Ledger
    {
        public const string Revoked = "revoked";
        public const string Releasing = "releasing";
        public const string ProgramData = "programdata";
        public const string AppData = "appdata";

        private readonly Dictionary<string, LedgerEntry> _entries =
            new Dictionary<string, LedgerEntry>(StringComparer.Ordinal);

        public long Revision { get; set; }
        public string Copy2Location { get; set; } = ProgramData;
        public long SkewSeconds { get; set; }
        public DateTime LastRun { get; set; } = DateTime.MinValue;
        public IEnumerable<LedgerEntry> Entries { get { return _entries.Values; } }

        public string StateOf(string activationId)
        {
            LedgerEntry entry;
            return _entries.TryGetValue(activationId, out entry) ? entry.State : null;
        }

        /// <summary>
        /// Marking a revoked entry as anything but revoked is ignored. A null offlineUntil keeps
        /// the existing entry's deadline rather than clearing it.
        /// </summary>
        public void Mark(string activationId, string state, DateTime? offlineUntil)
        {
            LedgerEntry existing;
            if (_entries.TryGetValue(activationId, out existing) && existing.State == Revoked && state != Revoked)
            {
                return;
            }
            _entries[activationId] = new LedgerEntry(
                activationId, state, offlineUntil ?? (existing == null ? (DateTime?)null : existing.OfflineUntil));
        }

        public void Unmark(string activationId) {  _entries.Remove(activationId); }

        public void ClearReleasing(string activationId)
        {
            if (StateOf(activationId) == Releasing) {  _entries.Remove(activationId); }
        }

        /// <summary>
        /// A revoked entry with offlineUntil at day 0 is removed once adjustedNow passes day 30.
        /// Revoked entries without a deadline and releasing entries are never purged here.
        /// </summary>
        public void Purge(DateTime adjustedNow)
        {
            var expired = new List<string>();
            foreach (var entry in _entries.Values)
            {
                if (entry.State == Revoked && entry.OfflineUntil.HasValue
                    && entry.OfflineUntil.Value.AddDays(30) < adjustedNow)
                {
                    expired.Add(entry.ActivationId);
                }
            }
            foreach (var activationId in expired) {  _entries.Remove(activationId); }
        }

        /// <summary>
        /// The higher revision wins outright and is itself mutated and returned. The other ledger
        /// adds only its revoked entries and a later LastRun; its releasing entries, skew and
        /// location are not carried over.
        /// </summary>
        public static Ledger Merge(Ledger a, Ledger b)
        {
            var primary = a.Revision >= b.Revision ? a : b;      // deterministic tie: a wins
            var secondary = ReferenceEquals(primary, a) ? b : a;
            // ToList snapshots the entries, because when a and b are the same instance, Mark would
            // otherwise change the dictionary being enumerated.
            foreach (var entry in secondary.Entries.ToList())
            {
                if (entry.State == Revoked) { primary.Mark(entry.ActivationId, Revoked, entry.OfflineUntil); }
            }
            if (secondary.LastRun > primary.LastRun) { primary.LastRun = secondary.LastRun; }
            return primary;
        }

        /// <summary>
        /// Compares serialized text; ToJson sorts entries so that dictionary order cannot make
        /// equal ledgers differ.
        /// </summary>
        public bool ContentEquals(Ledger other)
        {
            return ToJson().ToJson() == other.ToJson().ToJson();
        }

        public JsonObject ToJson()
        {
            var entries = new List<JsonObject>();
            foreach (var entry in _entries.Values.OrderBy(e => e.ActivationId, StringComparer.Ordinal))
            {
                var obj = new JsonObject().Set("activationId", entry.ActivationId).Set("state", entry.State);
                if (entry.OfflineUntil.HasValue) { obj.Set("offlineUntil", ApiTime.ToText(entry.OfflineUntil.Value)); }
                entries.Add(obj);
            }
            return new JsonObject()
                .Set("schema", 1L)
                .Set("revision", Revision)
                .Set("copy2Location", Copy2Location)
                .Set("skew", SkewSeconds)
                .Set("lastRun", ApiTime.ToText(LastRun))
                .Set("entries", entries);
        }

        public static Ledger FromJson(JsonObject json)
        {
            // A missing schema also fails, since a null long? does not equal 1.
            if (json == null || json.GetLong("schema") != 1) { return null; }
            var location = json.GetString("copy2Location");
            if (location != ProgramData && location != AppData) { return null; }
            var ledger = new Ledger
            {
                Revision = json.GetLong("revision") ?? 0,
                Copy2Location = location,
                SkewSeconds = json.GetLong("skew") ?? 0,
                LastRun = ApiTime.Parse(json.GetString("lastRun")) ?? DateTime.MinValue,
            };
            foreach (var entry in json.GetObjectArray("entries"))
            {
                var id = entry.GetString("activationId");
                var state = entry.GetString("state");
                // Entries with an empty id, or with a state other than revoked or releasing, are
                // skipped rather than failing the whole ledger.
                if (string.IsNullOrEmpty(id) || (state != Revoked && state != Releasing)) { continue; }
                ledger._entries[id] = new LedgerEntry(id, state, ApiTime.Parse(entry.GetString("offlineUntil")));
            }
            return ledger;
        }
    }

    /// <summary>
    /// Immutable; Mark replaces whole entries instead of editing them.
    /// </summary>
    internal sealed class LedgerEntry
    {
        public const string RevokedState = Ledger.Revoked;
        public const string ReleasingState = Ledger.Releasing;

        public LedgerEntry(string activationId, string state, DateTime? offlineUntil)
        {
            ActivationId = activationId;
            State = state;
            OfflineUntil = offlineUntil;
        }

        public string ActivationId { get; }
        public string State { get; }
        public DateTime? OfflineUntil { get; }
    }
}
