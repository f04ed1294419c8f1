/*
 * Sends the licensing calls as JSON POSTs to paths resolved against one base URI and returns each
 * outcome as an ApiResponse, blocking the caller until it completes. Each public call builds its
 * body from the code, the hashed machine id with its name, sometimes an activation id, and the
 * client info, then goes through Post. Post applies a per-request timeout and maps
 * HttpRequestException, cancellation and IOException to NotReachable instead of throwing.
 * LatestAddinVersion is a separate GET that yields null on the same failures. One HttpClient is
 * reused across calls and released by Dispose.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalveTor.Licensing.Core;
using RalveTor.Licensing.Json;

namespace RalveTor.Licensing.Api
{
    /// <summary>
    /// 许可 API 客户端。统一 HTTP 配置、超时（默认 15s）、UA、序列化与错误分类，
    /// 网络异常（含超时）不抛到调用点。
    /// </summary>
    internal sealed class LicenseApiClient : IDisposable
    {
        /// <summary>
        /// Used by every call except LatestAddinVersion, which has its own 8-second limit, and
        /// Release when it is given an explicit timeout.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

        private readonly Uri _baseUri;
        private readonly HttpClient _http;
        private readonly ClientInfo _client;

        public LicenseApiClient(Uri baseUri, HttpMessageHandler handler, ClientInfo client)
        {
            _baseUri = baseUri;
            _client = client;
            // ORs TLS 1.2 into the process-wide ServicePointManager setting and keeps any
            // protocols already enabled, so the change affects other HTTP users in the process
            // too.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // With a supplied handler, disposeHandler is false, so Dispose leaves that handler to
            // its owner.
            _http = handler == null ? new HttpClient() : new HttpClient(handler, false);
            // 超时在每次请求用 CancellationTokenSource 施加；HttpClient 级禁用
            _http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(Strings.UserAgentPrefix() + client.AddinVersion + Strings.UserAgentSeparator() + client.RevitYear + Strings.UserAgentSuffix());
        }

        /// <summary>
        /// Activate adds the takeover flag; like Status, it sends no activation id.
        /// </summary>
        public ApiResponse Activate(string code, MachineId machine, bool takeover)
        {
            var body = new JsonObject()
                .Set(Strings.CodeKey(), code)
                .Set(Strings.MachineKey(), machine.ToJson(true))
                .Set(Strings.TakeoverKey(), takeover)
                .Set(Strings.ClientKey(), _client.ToJson());
            return Post(Strings.ActivatePath(), body, DefaultTimeout);
        }

        public ApiResponse Refresh(string code, MachineId machine, string activationId)
        {
            return Post(Strings.RefreshPath(), WithActivation(code, machine, activationId), DefaultTimeout);
        }

        /// <summary>
        /// A null timeout falls back to DefaultTimeout; a caller can pass a shorter one to bound
        /// how long Release blocks.
        /// </summary>
        public ApiResponse Release(string code, MachineId machine, string activationId, TimeSpan? timeout)
        {
            return Post(Strings.ReleasePath(), WithActivation(code, machine, activationId), timeout ?? DefaultTimeout);
        }

        /// <summary>
        /// The report object is nested under its own key next to the activation fields; GuardUndo
        /// does the same with the undo object.
        /// </summary>
        public ApiResponse GuardReport(string code, MachineId machine, string activationId, JsonObject report)
        {
            return Post(Strings.GuardReportPath(), WithActivation(code, machine, activationId).Set(Strings.ReportKey(), report), DefaultTimeout);
        }

        public ApiResponse GuardUndo(string code, MachineId machine, string activationId, JsonObject undo)
        {
            return Post(Strings.GuardUndoPath(), WithActivation(code, machine, activationId).Set(Strings.UndoKey(), undo), DefaultTimeout);
        }

        public ApiResponse Status(string code, MachineId machine)
        {
            var body = new JsonObject()
                .Set(Strings.CodeKey(), code)
                .Set(Strings.MachineKey(), machine.ToJson(true))
                .Set(Strings.ClientKey(), _client.ToJson());
            return Post(Strings.StatusPath(), body, DefaultTimeout);
        }

        /// <summary>
        /// 获取服务端返回的最新插件版本号。
        /// 网络异常 / 超时 / 响应非成功时返回 null。
        /// </summary>
        public string LatestAddinVersion()
        {
            var uri = new Uri(_baseUri, Strings.LatestVersionPath());
            try
            {
                // Task.Run together with ConfigureAwait(false) keeps the awaits off the caller's
                // synchronization context while GetResult blocks. GetResult rethrows the original
                // exception rather than an AggregateException, which lets the filter below match
                // it.
                return Task.Run(async () =>
                {
                    using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                    using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                    using (var response = await _http.SendAsync(request, cancel.Token).ConfigureAwait(false))
                    {
                        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var parsed = ApiResponse.FromBody((int)response.StatusCode, text);
                        // Reads the version only on success, where Body is set; an error code or a
                        // failed status gives null.
                        return parsed.IsSuccess ? parsed.Body.GetString(Strings.LatestAddinVersionKey()) : null;
                    }
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is IOException)
            {
                // Exception types outside the filter are not caught and propagate to the caller.
                return null;
            }
        }

        /// <summary>
        /// Builds a new object on every call, so the extra Set done by GuardReport or GuardUndo
        /// changes only that request's body.
        /// </summary>
        private JsonObject WithActivation(string code, MachineId machine, string activationId)
        {
            return new JsonObject()
                .Set(Strings.CodeKey(), code)
                .Set(Strings.MachineKey(), machine.ToJson(true))
                .Set(Strings.ActivationIdKey(), activationId)
                .Set(Strings.ClientKey(), _client.ToJson());
        }

        private ApiResponse Post(string path, JsonObject body, TimeSpan timeout)
        {
            var json = body.ToJson();
            var uri = new Uri(_baseUri, path);
            try
            {
                return Task.Run(async () =>
                {
                    using (var cancel = new CancellationTokenSource(timeout))
                    using (var request = new HttpRequestMessage(HttpMethod.Post, uri))
                    {
                        request.Content = new StringContent(json, Encoding.UTF8, Strings.JsonMediaType());
                        // With its default completion option, SendAsync buffers the whole response
                        // body, so the timeout token also covers receiving the body;
                        // ReadAsStringAsync then reads from that buffer.
                        using (var response = await _http.SendAsync(request, cancel.Token).ConfigureAwait(false))
                        {
                            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            return ApiResponse.FromBody((int)response.StatusCode, text);
                        }
                    }
                }).GetAwaiter().GetResult();
            }
            catch (HttpRequestException ex)
            {
                // Only a failure before the connection was made, as judged by IsConnectFailure,
                // marks the request as definitely not sent.
                return ApiResponse.NotReachable(IsConnectFailure(ex));
            }
            catch (OperationCanceledException)
            {
                // Timeouts surface here as cancellation; the request may already have reached the
                // server, so it is not marked as unsent.
                return ApiResponse.NotReachable(false);
            }
            catch (IOException)
            {
                return ApiResponse.NotReachable(false);
            }
        }

        /// <summary>
        /// 连接建立以前的失败（DNS 失败 / 拒绝连接 / 网络不可达）。
        /// 沿异常链逐层查找 WebException 或 SocketException，按其状态码判定「未发出」。
        /// </summary>
        private static bool IsConnectFailure(HttpRequestException ex)
        {
            // Walks the inner-exception chain and stops at the first WebException or
            // SocketException, which alone decides the result. For example, a WebException with
            // NameResolutionFailure yields true, while one with a Timeout status yields false
            // without looking deeper.
            for (var cur = (Exception)ex; cur != null; cur = cur.InnerException)
            {
                if (cur is WebException web)
                {
                    return web.Status == WebExceptionStatus.NameResolutionFailure
                        || web.Status == WebExceptionStatus.ConnectFailure
                        || web.Status == WebExceptionStatus.ProxyNameResolutionFailure;
                }
                if (cur is SocketException socket)
                {
                    return socket.SocketErrorCode == SocketError.HostNotFound
                        || socket.SocketErrorCode == SocketError.ConnectionRefused
                        || socket.SocketErrorCode == SocketError.NetworkUnreachable
                        || socket.SocketErrorCode == SocketError.HostUnreachable
                        || socket.SocketErrorCode == SocketError.NoData
                        || socket.SocketErrorCode == SocketError.TryAgain;
                }
            }
            // No WebException or SocketException was found in the chain, so whether the request
            // was sent stays unknown.
            return false;
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
