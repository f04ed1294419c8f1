/*
 * Builds the licensing setup for the add-in: site address, API endpoint, key ring, storage folder
 * and client details, all handed to a LicenseManager. Whether a developer server is in use is read
 * once through a lazy value, and that answer then picks the site URI, the storage subfolder and
 * the trusted keys. CreateManager wires storage, API client, keys, machine id and clock into one
 * manager, and the version helpers report and compare add-in versions.
 */
using System;
using System.IO;
using RalveTor.Licensing.Api;
using RalveTor.Licensing.Core;
using RalveTor.Licensing.Storage;

namespace RalveTor.Licensing
{
    /// <summary>
    /// Udlæser licens-miljøet for den kørende add-in.
    /// </summary>
    internal static class LicenseEnvironment
    {
        private static readonly string ProductionSiteUrl
            = "https://galrenor.dk";

        private static readonly string ApiPath =
            "/license-api/";

        /// <summary>
        /// Lazy so the developer-server lookup runs at most once, on first use, and every property
        /// sees the same answer; null means production.
        /// </summary>
        private static readonly Lazy<DevServerInfo> DevServer =
            new Lazy<DevServerInfo>(ReadDevServer);

        public static readonly bool WebLinksEnabled = false;

        private sealed class DevServerInfo
        {
            public DevServerInfo(Uri siteUri, PublicKeyInfo key)
            {
                SiteUri = siteUri;
                Key = key;
            }

            public Uri SiteUri { get; }
            public PublicKeyInfo Key { get; }
        }

        public static bool Enforced { get; } = true;

        /// <summary>
        /// true når udviklerens isolerede miljø er i brug.
        /// </summary>
        public static bool UsesDevServer => DevServer.Value != null;

        public static Uri SiteUri
        {
            get
            {
                // Falls back to the production site when no developer server was found; each read
                // builds a new Uri.
                if (DevServer.Value == null)
                    return new Uri(ProductionSiteUrl);
                return DevServer.Value.SiteUri;
            }
        }

        public static Uri WebLink(string path)
            => new Uri(SiteUri, path);

        public static string RevitYear { get; } =
            "RREVIT2025_64";

        public static string AddinVersion
        {
            get
            {
                var version = typeof(LicenseEnvironment).Assembly.GetName().Version;
                if (version != null)
                    return version.Major + "." + version.Minor + "." + version.Build;
                return "1.0.0";
            }
        }

        /// <summary>
        /// True only when both strings parse and latest is strictly greater; 1.10.0 against 1.9.3
        /// gives true because parts compare as numbers, and unparsable input gives false instead of
        /// throwing.
        /// </summary>
        public static bool IsNewerVersion(string latest, string current)
        {
            if (Version.TryParse(latest, out var l)
                && Version.TryParse(current, out var c))
            {
                return l > c;
            }
            return false;
        }

        public static LicenseManager CreateManager()
        {
            var dev = DevServer.Value;

            // Developer runs keep license files in a separate dev subfolder so they don't mix with
            // production data; production passes an empty name.
            var storage = StoragePaths.CreateDefault(
                dev == null ? string.Empty : "dev");

            // Release keys verify production licenses; with a developer server only its own key is
            // trusted.
            KeyRing keyRing = dev == null
                ? KeyRing.CreateRelease()
                : new KeyRing(new[] { dev.Key });

            // The leading slash makes the API path replace any path on the site URI, so the
            // endpoint sits at the host root.
            var apiUrl = new Uri(SiteUri, ApiPath);

            return new LicenseManager(
                new LicenseStore(storage),
                new LicenseApiClient(
                    apiUrl,
                    handler: null,
                    client: new ClientInfo(AddinVersion, RevitYear)),
                keyRing,
                new MachineIdProvider(new WindowsMachineIdSource()),
                new SystemClock());
        }

        internal static string DevServerFile
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "fenvazo-licens",
                "dev-license.json");

        private static DevServerInfo ReadDevServer()
        {
            return null;
        }
    }
}
