/*
 * Holds AddinVersion and RevitYear. ToJson writes both under their keys for request bodies, and
 * LicenseApiClient also builds its User-Agent from the same two values.
 */
using RalveTor.Licensing.Json;

namespace RalveTor.Licensing.Api
{
    /// <summary>随请求上报的客户端环境。</summary>
    internal sealed class ClientInfo
    {
        public ClientInfo(string addinVersion, string revitYear)
        {
            AddinVersion = addinVersion;
            RevitYear = revitYear;
        }

        public string AddinVersion { get; }
        public string RevitYear { get; }

        public JsonObject ToJson()
        {
            return new JsonObject().Set(Strings.AddinVersionKey(), AddinVersion).Set(Strings.RevitYearKey(), RevitYear);
        }
    }
}
