/*
 * Turns a raw HTTP result into one of three outcomes: unreachable, a server error code with
 * optional details, or a successful body. The constructor is private, so instances come only from
 * NotReachable and FromBody; LicenseApiClient passes each received status code and body text
 * through FromBody.
 */
using System;
using RalveTor.Licensing.Core;
using RalveTor.Licensing.Json;

namespace RalveTor.Licensing.Api
{
    /// <summary>
    /// 解析后的响应。区分「根本没发出去（连不上）」与「发出去了没拿到响应 /
    /// 超时（不知道发没发）」。
    /// </summary>
    internal sealed class ApiResponse
    {
        private ApiResponse()
        {
        }

        public bool Unreachable { get; private set; }

        /// <summary>仅在 <see cref="Unreachable"/> 时有效：是否确定根本没发出去（DNS 失败 / 拒绝连接）。</summary>
        public bool DefinitelyNotSent { get; private set; }

        public string ErrorCode { get; private set; }
        public JsonObject ErrorDetails { get; private set; }
        public JsonObject Body { get; private set; }
        public DateTime? ServerTime { get; private set; }

        /// <summary>
        /// Of the two factories, only the last branch of FromBody can make this true, so a
        /// successful response always carries a non-null Body.
        /// </summary>
        public bool IsSuccess => !Unreachable && ErrorCode == null;

        public static ApiResponse NotReachable(bool definitelyNotSent)
        {
            return new ApiResponse { Unreachable = true, DefinitelyNotSent = definitelyNotSent };
        }

        public static ApiResponse FromBody(int httpStatus, string text)
        {
            var json = JsonText.ParseObject(text);
            // A 5xx status, or a body that does not parse as a JSON object, counts as unreachable
            // without DefinitelyNotSent, even when the body holds an error code. The request did
            // reach a server, so it cannot be marked as never sent.
            if (httpStatus >= 500 || json == null)
            {
                return NotReachable(false);
            }

            var serverTime = ApiTime.Parse(json.GetString(Strings.ServerTimeKey()));
            var error = json.GetObject(Strings.ErrorKey());
            var code = error?.GetString(Strings.CodeKey());
            // An error code takes precedence over the HTTP status. A 4xx whose error object has a
            // non-empty code becomes ErrorCode, while a 404 without one falls through to the
            // status check below and becomes unreachable.
            if (!string.IsNullOrEmpty(code))
            {
                return new ApiResponse { ErrorCode = code, ErrorDetails = error.GetObject(Strings.DetailsKey()), ServerTime = serverTime };
            }
            if (httpStatus < 200 || httpStatus >= 300)
            {
                return NotReachable(false);
            }
            return new ApiResponse { Body = json, ServerTime = serverTime };
        }
    }
}
