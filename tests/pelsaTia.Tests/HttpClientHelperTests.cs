/*
 * Exercises HttpClientHelper against FakeWebApi, a local HttpListener that answers from a handler
 * and logs every request. An expired token must trigger one refresh and a replay, kick codes must
 * wipe the login and raise OnKickedOut, and other errors must raise OnApiError. Login state and
 * WebApiUrl live in static Config, so each test resets them in the constructor and restores them
 * in Dispose. Handlers on the static events are removed in finally blocks so they cannot fire in
 * other tests.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using pelsaTia.Client.Common;
using pelsaTia.Client.Models;
using Xunit;

namespace pelsaTia.Tests
{
    public class HttpClientHelperTests : IDisposable
    {
        /// <summary>
        /// Captured per test instance, since xUnit creates a new instance for each test and
        /// disposes it afterwards.
        /// </summary>
        private readonly string _savedUrl = Config.WebApiUrl;

        public HttpClientHelperTests() => ResetLogin();

        public void Dispose()
        {
            Config.WebApiUrl = _savedUrl;
            ResetLogin();
        }

        internal static void ResetLogin()
        {
            Config.Token = null; Config.RefreshToken = null; Config.LoginUser = null; Config.IsAdmin = false;
        }

        private static void LogIn()
        {
            Config.Token = "old"; Config.RefreshToken = "r1"; Config.LoginUser = new User { UserName = "13800000000" };
        }

        /// <summary>
        /// Expiry arrives either as HTTP 200 with Code 401 in the body or as HTTP 401 with an empty
        /// body; both must lead to the same refresh.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"Code\":401,\"Msg\":\"expired\"}")]
        [InlineData(401, "")]   // HTTP 401 且空包体
        public async Task Expired401IsRefreshedOnceAndReplayed(int expiredStatus, string expiredBody)
        {
            using (var api = new FakeWebApi(req =>
            {
                if (req.Url.AbsolutePath == "/api/User/RefreshToken")
                    return (200, "{\"Code\":200,\"Data\":{\"accessToken\":\"new\",\"refreshToken\":\"r2\"}}");
                // The original URL only succeeds once it carries the refreshed token, so a missing
                // replay, or a replay that reuses the old token, fails the test.
                return req.Headers["Authorization"] == "Bearer new"
                    ? (200, "{\"Code\":200,\"Msg\":\"ok\"}")
                    : (expiredStatus, expiredBody);
            }))
            {
                LogIn();
                // 刷新请求发往 Config.WebApiUrl
                Config.WebApiUrl = api.Url;
                var res = await HttpClientHelper.RequestAsync<ApiResult>(api.Url + "/api/User/Get", HttpMethod.Get);
                Assert.Equal(200, res.Code);
                Assert.Equal("new", Config.Token);
                Assert.Equal("r2", Config.RefreshToken);
                // Exactly one refresh, sent with no Authorization header, must sit between the
                // failed call and the replay.
                Assert.Equal(new[] { "GET /api/User/Get|Bearer old", "POST /api/User/RefreshToken|", "GET /api/User/Get|Bearer new" }, api.Requests);
            }
        }

        /// <summary>
        /// Both codes must clear the stored login and report the server message through OnKickedOut
        /// only.
        /// </summary>
        [Theory]
        [InlineData(4010)]
        [InlineData(4001)]
        public async Task KickCodesClearLoginAndRaiseKickedOut(int code)
        {
            string kicked = null, apiError = null;
            Action<string> onKick = m => kicked = m, onError = m => apiError = m;
            HttpClientHelper.OnKickedOut += onKick;
            HttpClientHelper.OnApiError += onError;
            try
            {
                using (var api = new FakeWebApi(req => (200, "{\"Code\":" + code + ",\"Msg\":\"已在其他设备登录\"}")))
                {
                    LogIn();
                    var res = await HttpClientHelper.RequestAsync<ApiResult>(api.Url + "/api/User/GetUserStatus", HttpMethod.Post);
                    Assert.Equal(code, res.Code);
                    Assert.Equal("已在其他设备登录", kicked);
                    Assert.Null(apiError);
                    Assert.Null(Config.Token);
                    Assert.Null(Config.RefreshToken);
                    Assert.Null(Config.LoginUser);
                }
            }
            finally
            {
                HttpClientHelper.OnKickedOut -= onKick;
                HttpClientHelper.OnApiError -= onError;
            }
        }

        [Fact]
        public async Task OtherErrorWithMessageRaisesApiErrorAndEmptyBodyGivesHttpStatus()
        {
            var errors = new List<string>();
            Action<string> onError = m => errors.Add(m);
            HttpClientHelper.OnApiError += onError;
            try
            {
                // "/empty" returns 503 with no body; every other path returns a JSON error with
                // Code 400.
                using (var api = new FakeWebApi(req => req.Url.AbsolutePath == "/empty" ? (503, "") : (200, "{\"Code\":400,\"Msg\":\"密码错误\"}")))
                {
                    LogIn();
                    var res = await HttpClientHelper.RequestAsync<ApiResult>(api.Url + "/api/User/Login", HttpMethod.Post);
                    Assert.Equal(400, res.Code);
                    Assert.Equal(new[] { "密码错误" }, errors);
                    // An ordinary error must leave the token untouched.
                    Assert.Equal("old", Config.Token);

                    var empty = await HttpClientHelper.RequestAsync<ApiResult>(api.Url + "/empty", HttpMethod.Get);
                    // With an empty body, the result's Code comes from the HTTP status.
                    Assert.Equal(503, empty.Code);
                }
            }
            finally
            {
                HttpClientHelper.OnApiError -= onError;
            }
        }
    }

    /// <summary>
    /// 测试用 Web API：127.0.0.1 空闲端口上的 HttpListener，按 handler 应答并记录每个请求。
    /// </summary>
    internal sealed class FakeWebApi : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, (int status, string body)> _handler;
        public readonly List<string> Requests = new List<string>();   // "METHOD path?query|Authorization"
        public string Url { get; }

        public FakeWebApi(Func<HttpListenerRequest, (int status, string body)> handler)
        {
            _handler = handler;
            // A TcpListener on port 0 obtains a free port number, which is released and then
            // claimed by the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // Loop runs on the thread pool for as long as the listener is open.
            Task.Run(Loop);
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose closes the listener, which ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // Locked because entries are appended from a pool thread.
                lock (Requests)
                    Requests.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + "|" + ctx.Request.Headers["Authorization"]);
                var (status, body) = _handler(ctx.Request);
                ctx.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                // The content length is set before writing, so an empty body still yields a
                // complete zero-length response.
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
