/*
 * Provides the verification side of signed licence leases, plus the small encoding helpers those
 * leases rely on. A lease text is parsed into a SignedLease shell. LeaseSignature.Verify then
 * looks up the shell's kid in a KeyRing, base64url-decodes the payload and signature, and checks
 * an ECDSA P-256 / SHA-256 signature; only the verified bytes go on to LeasePayload.Parse.
 * Timestamps inside the payload use ApiTime's fixed UTC text form. LicenseCode separately
 * normalizes typed licence codes and masks them for display, while Sha256Hex produces and
 * recognizes lowercase hex digests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RalveTor.Licensing.Json;
using RalveTor.Licensing.Storage;

namespace RalveTor.Licensing.Core
{
    internal static class Base64Url
    {
        /// <summary>
        /// Produces standard base64 with the padding stripped and the two URL-unsafe characters
        /// swapped. For example, bytes 01 02 03 give "AQID", and the single byte 01 gives "AQ"
        /// rather than "AQ==".
        /// </summary>
        public static string Encode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Returns null rather than throwing in every failure case: null input, any character
        /// outside A-Z, a-z, 0-9, '-' and '_', an impossible length, or anything the framework
        /// decoder rejects. Callers therefore only test for null. Since '=' is outside the allowed
        /// set, padded input is rejected too.
        /// </summary>
        public static byte[] Decode(string text)
        {
            if (text == null)
            {
                return null;
            }

            if (text.Any(character => !((character >= 'A' && character <= 'Z')
                || (character >= 'a' && character <= 'z')
                || (character >= '0' && character <= '9')
                || character == '-' || character == '_')))
            {
                return null;
            }

            string value = text.Replace('-', '+').Replace('_', '/');
            // Restores the padding that Encode stripped: a remainder of 2 needs "==", 3 needs "=",
            // and 0 needs none. For example, "AQ" (length 2) becomes "AQ==" and decodes to one
            // byte. A remainder of 1 cannot come from any byte count, so it is rejected.
            switch (value.Length % 4)
            {
                case 2:
                    value += "==";
                    break;
                case 3:
                    value += "=";
                    break;
                case 1:
                    return null;
            }

            try
            {
                return Convert.FromBase64String(value);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    internal static class ApiTime
    {
        /// <summary>
        /// Fixed-width layout with a literal Z and no fractional seconds. Any sub-second part is
        /// dropped on output, and text carrying fractions or an offset fails to parse.
        /// </summary>
        private const string Format = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        /// <summary>Timestamps exchanged with the API: always UTC, fixed width.</summary>
        public static string ToText(DateTime utc)
        {
            // A value whose Kind is Utc is formatted unchanged; Local and Unspecified values are
            // treated as local time and converted first.
            return utc.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null for null or for any text not exactly in Format. The two styles yield a
        /// DateTime of Kind Utc without shifting the clock value.
        /// </summary>
        public static DateTime? Parse(string text)
        {
            return text != null
                ? DateTime.TryParseExact(text, Format, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
                    ? (DateTime?)parsed
                    : null
                : null;
        }
    }

    internal static class Sha256Hex
    {
        /// <summary>
        /// Hashes the UTF-8 bytes of the text and writes each of the 32 hash bytes as two lowercase
        /// hex digits. The result is 64 characters, exactly the shape IsHash accepts.
        /// </summary>
        public static string Of(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var builder = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                }

                return builder.ToString();
            }
        }

        public static bool IsHash(string text)
        {
            // Lowercase only: an uppercase digest of the right length returns false.
            return text != null && text.Length == 64 && text.All(character =>
                (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'));
        }
    }

    internal sealed class SystemClock : IClock
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }

    /// <summary>One verification key. The kid names it; keeping a ring means an
    /// old lease still verifies through a key rotation until it expires.</summary>
    internal sealed class PublicKeyInfo
    {
        public PublicKeyInfo(string kid, byte[] x, byte[] y)
        {
            Kid = kid;
            X = x;
            Y = y;
        }

        public string Kid { get; }
        public byte[] X { get; }
        public byte[] Y { get; }

        /// <summary>
        /// Returns null instead of throwing when the kid is missing, or when either coordinate
        /// fails to decode or is not exactly 32 bytes. 32 bytes is the coordinate size of the P-256
        /// point that Verify builds from X and Y.
        /// </summary>
        public static PublicKeyInfo FromBase64Url(string kid, string x, string y)
        {
            byte[] xBytes = Base64Url.Decode(x);
            byte[] yBytes = Base64Url.Decode(y);
            return string.IsNullOrEmpty(kid) || xBytes == null || yBytes == null
                || xBytes.Length != 32 || yBytes.Length != 32
                ? null
                : new PublicKeyInfo(kid, xBytes, yBytes);
        }
    }

    internal sealed class KeyRing
    {
        /// <summary>
        /// The ordinal comparer makes kid lookup exact and case-sensitive.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, PublicKeyInfo> _keys =
            new System.Collections.Generic.Dictionary<string, PublicKeyInfo>(StringComparer.Ordinal);

        /// <summary>
        /// A later key with the same kid replaces an earlier one.
        /// </summary>
        public KeyRing(params PublicKeyInfo[] keys)
        {
            foreach (PublicKeyInfo key in keys)
            {
                _keys[key.Kid] = key;
            }
        }

        public int Count => _keys.Count;

        public PublicKeyInfo Find(string kid)
        {
            // A null kid returns null rather than reaching the dictionary, which would throw on a
            // null key.
            return kid != null && _keys.TryGetValue(kid, out PublicKeyInfo key) ? key : null;
        }

        public static KeyRing CreateRelease()
        {
            // Builds the release ring from a single key given as a kid and two base64url
            // coordinates.
            return new KeyRing(PublicKeyInfo.FromBase64Url("RELEASE_KEY_ID", "RELEASE_KEY_X", "RELEASE_KEY_Y"));
        }
    }

    /// <summary>The on-disk lease shell. Only the payload bytes are ever signed;
    /// the shell just says which key to use and carries those bytes verbatim.</summary>
    internal sealed class SignedLease
    {
        private SignedLease(string kid, string payload, string sig)
        {
            Kid = kid;
            Payload = payload;
            Sig = sig;
        }

        public string Kid { get; }
        public string Payload { get; }
        public string Sig { get; }

        /// <summary>
        /// Tolerates a null object, and returns null unless kid, payload and sig are all present
        /// and non-empty, so no partial shell is ever built. The strings are kept exactly as read;
        /// only Verify decodes them.
        /// </summary>
        public static SignedLease FromJson(JsonObject json)
        {
            string kid = json?.GetString("kid");
            string payload = json?.GetString("payload");
            string sig = json?.GetString("sig");
            return string.IsNullOrEmpty(kid) || string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(sig)
                ? null
                : new SignedLease(kid, payload, sig);
        }

        /// <summary>
        /// Malformed text yields null, because JsonText.ParseObject returns null and FromJson
        /// accepts a null object.
        /// </summary>
        public static SignedLease Parse(string text)
        {
            return FromJson(JsonText.ParseObject(text));
        }

        public JsonObject ToJson()
        {
            // Writes back the same three strings unchanged. A shell read with Parse and written
            // here therefore keeps the exact payload text its signature covers.
            return new JsonObject().Set("kid", Kid).Set("payload", Payload).Set("sig", Sig);
        }
    }

    internal sealed class LeasePayload
    {
        public const int SupportedVersion = 1;

        public long Version { get; private set; }
        public string ActivationId { get; private set; } = string.Empty;
        public string LicenseId { get; private set; } = string.Empty;
        public string Kind { get; private set; } = string.Empty;
        public string Plan { get; private set; } = string.Empty;
        public long SeatCount { get; private set; }
        public bool Transferable { get; private set; }
        public MachineId Machine { get; private set; } = new MachineId(string.Empty, string.Empty, string.Empty, string.Empty);
        public DateTime IssuedAt { get; private set; }
        public DateTime OfflineUntil { get; private set; }
        public DateTime LicenseEndsAt { get; private set; }
        public long RefreshIntervalSeconds { get; private set; }
        public long RenewWarningDays { get; private set; }

        public bool IsTrial => string.Equals(Kind, "trial", StringComparison.Ordinal);

        /// <summary>
        /// Returns null for bytes that are not strict UTF-8, that are not a single JSON object, or
        /// that lack a numeric lv. A payload of another version comes back with only Version set
        /// and every other property at its default. This lets a caller tell an unsupported version
        /// apart from a corrupt payload.
        /// </summary>
        public static LeasePayload Parse(byte[] utf8)
        {
            JsonObject json;
            try
            {
                // The throwing UTF-8 decoder raises DecoderFallbackException, a subclass of
                // ArgumentException, on invalid byte sequences; the catch turns that into null.
                json = JsonText.ParseObject(new UTF8Encoding(false, true).GetString(utf8));
            }
            catch (ArgumentException)
            {
                return null;
            }

            long? version = json?.GetLong("lv");
            if (json == null || version == null)
            {
                return null;
            }

            var result = new LeasePayload { Version = version.Value };
            if (result.Version != SupportedVersion)
            {
                return result;
            }

            string activation = json.GetString("a");
            string kind = json.GetString("kind");
            MachineId machine = MachineId.FromJson(json.GetObject("machine"));
            DateTime? issuedAt = ApiTime.Parse(json.GetString("issuedAt"));
            DateTime? offlineUntil = ApiTime.Parse(json.GetString("offlineUntil"));
            DateTime? licenseEndsAt = ApiTime.Parse(json.GetString("licenseEndsAt"));
            // These fields are required for version 1. A missing activation or kind, a timestamp
            // ApiTime.Parse cannot read, or a machine object MachineId.FromJson returns null for
            // all make the whole payload null.
            if (string.IsNullOrEmpty(activation) || string.IsNullOrEmpty(kind)
                || machine == null || issuedAt == null || offlineUntil == null || licenseEndsAt == null)
            {
                return null;
            }

            result.ActivationId = activation;
            // Optional fields fall back to defaults: an empty license and plan, one seat,
            // transferable, a refresh interval of 4 * 3600 = 14400 seconds, and a renew warning of
            // 7 days.
            result.LicenseId = json.GetString("license") ?? string.Empty;
            result.Kind = kind;
            result.Plan = json.GetString("plan") ?? string.Empty;
            result.SeatCount = json.GetLong("seats") ?? 1;
            result.Transferable = json.GetBool("transferable") ?? true;
            result.Machine = machine;
            result.IssuedAt = issuedAt.Value;
            result.OfflineUntil = offlineUntil.Value;
            result.LicenseEndsAt = licenseEndsAt.Value;
            result.RefreshIntervalSeconds = json.GetLong("refreshInterval") ?? 4 * 3600;
            result.RenewWarningDays = json.GetLong("renewWarning") ?? 7;
            return result;
        }
    }

    internal static class LeaseSignature
    {
        /// <summary>Returns the payload bytes only on a valid signature, so a
        /// caller can never see the payload of a forged or tampered lease.</summary>
        public static byte[] Verify(SignedLease lease, KeyRing keys)
        {
            // A lease with an unknown kid, or a payload or signature that is not valid base64url,
            // returns null. The signature must be 64 bytes: r and s of 32 bytes each, the
            // fixed-size form ECDsa.VerifyData expects by default.
            PublicKeyInfo key = keys.Find(lease.Kid);
            byte[] payload = Base64Url.Decode(lease.Payload);
            byte[] sig = Base64Url.Decode(lease.Sig);
            if (key == null || payload == null || sig == null || sig.Length != 64)
            {
                return null;
            }

            try
            {
                // Builds a public-only P-256 key from the stored coordinates. If the coordinates
                // are not a valid point, the resulting CryptographicException is caught and turned
                // into null.
                var parameters = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = key.X, Y = key.Y },
                };
                using (ECDsa ecdsa = ECDsa.Create(parameters))
                {
                    // The signature covers the decoded payload bytes hashed with SHA-256, not the
                    // base64url text.
                    return ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256) ? payload : null;
                }
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }

    internal static class LicenseCode
    {
        /// <summary>
        /// Matches exactly 28 characters drawn from uppercase A-Z and the digits 2 through 7;
        /// Normalize uppercases before testing.
        /// </summary>
        private static readonly Regex Pattern = new Regex("^[A-Z2-7]{28}$", RegexOptions.CultureInvariant);

        /// <summary>Strips whitespace, uppercases and maps O to 0 and I/L to 1;
        /// returns null unless the result matches the code pattern.</summary>
        public static string Normalize(string input)
        {
            if (input == null)
            {
                return null;
            }

            // Drops whitespace anywhere, so a code typed in groups such as "abcd efgh ..." is
            // joined before matching. A result of any other length fails the pattern and returns
            // null.
            var builder = new StringBuilder(input.Length);
            foreach (char raw in input)
            {
                if (char.IsWhiteSpace(raw))
                {
                    continue;
                }

                char character = char.ToUpperInvariant(raw);
                if (character == 'O')
                {
                    character = '0';
                }
                else if (character == 'I' || character == 'L')
                {
                    character = '1';
                }

                builder.Append(character);
            }

            string normalized = builder.ToString();
            return Pattern.IsMatch(normalized) ? normalized : null;
        }

        /// <summary>Product prefix plus the last five characters of the code.</summary>
        public static string Mask(string code)
        {
            // Only a 28-character code is shown: Substring(23) keeps characters 23 to 27, the last
            // five. Any other length gives the fixed placeholder.
            return code.Length != 28 ? LicensingDefaults.ProductCode + "-????-?????" : LicensingDefaults.ProductCode + "-"
                + code.Substring(23);
        }
    }
}
