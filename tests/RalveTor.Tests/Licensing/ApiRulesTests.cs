/*
 * Checks how ApiResponse.FromBody sorts a status and body into refusal, success or no contact, and
 * how MapError turns each refusal code into a LicenseOutcome. Error builds a refusal body that
 * carries a server time, an error code and an extra lease member.
 */
using RalveTor.Licensing;
using RalveTor.Licensing.Api;
using RalveTor.Licensing.Core;
using RalveTor.Licensing.Json;
using Xunit;

namespace RalveTor.Tests.Licensing;

/// <summary>How server answers are read and turned into outcomes: refusal, success or no contact.</summary>
public class ApiRulesTests
{
    private static string Error(string code) => new JsonObject()
        .Set(Strings.ServerTimeKey(), ApiTime.ToText(TestSigner.Issued))
        .Set(Strings.ErrorKey(), new JsonObject().Set(Strings.CodeKey(), code))
        .Set("lease", new JsonObject().Set("kid", "k"))
        .ToJson();

    /// <summary>
    /// An error body on 400 or 200 is a refusal, but the same body on 503 counts as no contact. An
    /// empty object is success on 200 and no contact on 404, and a body that is not JSON is no
    /// contact.
    /// </summary>
    [Theory]
    [InlineData(400, "error", "refused")]
    [InlineData(200, "error", "refused")]
    [InlineData(503, "error", "unreachable")]
    [InlineData(200, "not json", "unreachable")]
    [InlineData(404, "{}", "unreachable")]
    [InlineData(200, "{}", "success")]
    public void FromBody_TellsRefusal_SuccessAndNoContactApart(int status, string body, string kind)
    {
        ApiResponse response = ApiResponse.FromBody(status, body == "error" ? Error("license_revoked") : body);

        Assert.Equal(kind, response.Unreachable ? "unreachable" : response.IsSuccess ? "success" : "refused");
        // Every answer here came back with a status and a body, and none may be marked as never
        // sent.
        Assert.False(response.DefinitelyNotSent);
        Assert.Equal(kind == "success", response.Body != null);
        Assert.Equal(kind == "refused" ? "license_revoked" : null, response.ErrorCode);
        // Only refusals carry a server time, and the success body {} has none to read.
        Assert.Equal(kind == "refused", response.ServerTime.HasValue);
    }

    [Theory]
    [InlineData("invalid_code", LicenseOutcome.InvalidCode)]
    [InlineData("license_expired", LicenseOutcome.Expired)]
    [InlineData("license_revoked", LicenseOutcome.Revoked)]
    [InlineData("activation_conflict", LicenseOutcome.NeedsTakeover)]
    [InlineData("takeover_limit_reached", LicenseOutcome.TakeoverLimitReached)]
    [InlineData("trial_already_used_on_machine", LicenseOutcome.TrialMachineUsed)]
    [InlineData("trial_not_transferable", LicenseOutcome.TrialNotTransferable)]
    [InlineData("trial_rate_limit_exceeded", LicenseOutcome.RateLimited)]
    [InlineData("client_too_old", LicenseOutcome.ClientTooOld)]
    [InlineData("machine_id_invalid", LicenseOutcome.MachineIdInvalid)]
    [InlineData("guard_report_invalid", LicenseOutcome.UnknownError)]
    public void MapError_GivesEachRefusalItsOutcome(string code, LicenseOutcome expected)
    {
        // Every code arrives as a 400 refusal and is kept on the result; guard_report_invalid maps
        // to UnknownError.
        LicenseActionResult result = ManagerProbe.MapError(ApiResponse.FromBody(400, Error(code)));

        Assert.Equal((expected, code), (result.Outcome, result.ErrorCode));
    }
}
