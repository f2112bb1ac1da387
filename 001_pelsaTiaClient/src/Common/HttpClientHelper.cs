/*
 * Sends HTTP requests with a bearer token attached, turns each reply into a typed result, and
 * handles login-session failures. RequestAsync calls RequestRawAsync to get the raw body and
 * response. It then passes both to ParseBodyWithRefreshAsync, which deserializes the body, makes a
 * fallback ApiResult for empty or unparsable bodies, and, on a 401, calls TryRefreshTokenAsync and
 * replays the original request once. HandleKickedOut checks the final result: on session-ending
 * codes it clears the shared login state in Config and raises OnKickedOut; otherwise it raises
 * OnApiError for business errors. Token refreshes share one semaphore and a sequence counter, so
 * concurrent 401s lead to a single refresh call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using pelsaTia.Client.Models;

namespace pelsaTia.Client.Common
{
    /// <summary>
    /// All members are static, so the events, the refresh gate and the tokens in Config are shared
    /// by every caller in the process.
    /// </summary>
    public class HttpClientHelper
    {
        /// <summary>
        /// 是被挤下线了！
        /// 当请求返回 4010（账号/设备异常或需重新登录）或 4001（账号已禁用）时，
        /// 视为被挤下线：清空当前登录状态并触发事件。
        /// </summary>
        public static event Action<string> OnKickedOut;

        /// <summary>
        /// 全局接口错误事件（非 200 且有业务消息时触发，如上传失败、密码错误等）
        /// </summary>
        public static event Action<string> OnApiError;

        /// <summary>
        /// 检查返回结果，如果是 4010 / 4001 / (最终态)401 则清空登录态并触发被挤下线事件
        /// </summary>
        private static void HandleKickedOut<T>(T result, bool isFinal = true)
        {
            // Only results that are ApiResult, or derive from it, are inspected; any other T
            // passes through with no event.
            if (!(result is ApiResult apiResult)) return;

            // 当前未登录状态则不处理（例如登录接口本身返回 401）
            if (string.IsNullOrEmpty(Config.Token)) return;

            // Stays null unless the code is one of the session-ending cases, which decides whether
            // the state is cleared or only a general error is reported.
            string kickReason = null;
            if (apiResult.Code == 4010)
            {
                // The fallback text is used only when Msg is null; an empty Msg is passed on as it
                // is.
                kickReason = apiResult.Msg ?? "账号已在其他设备登录，请重新登录";
            }
            else if (apiResult.Code == 4001)
            {
                kickReason = apiResult.Msg ?? "账号已禁用，请联系管理员";
            }
            else if (apiResult.Code == 401 && isFinal)
            {
                // A plain 401 ends the session only when isFinal is true, meaning a refresh was
                // tried or its replay still failed. A 401 seen with refresh disabled falls through
                // to OnApiError instead.
                kickReason = "登录已过期，请重新登录";
            }

            if (kickReason != null)
            {
                // All four login fields are cleared before the event fires, so handlers already
                // see a logged-out state.
                Config.Token = null;
                Config.RefreshToken = null;
                Config.LoginUser = null;
                Config.IsAdmin = false;
                OnKickedOut?.Invoke(kickReason);
                return;
            }

            // 通用业务错误：触发全局 Toast
            if (apiResult.Code != 200 && !string.IsNullOrEmpty(apiResult.Msg))
            {
                // Only reached when nothing kicked the user out; a code other than 200 with an
                // empty Msg raises no event.
                OnApiError?.Invoke(apiResult.Msg);
            }
        }

        /// <summary>
        /// 401 时尝试用 RefreshToken 换新 AccessToken
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim _refreshGate = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Goes up by one after each successful refresh; waiters compare it with the value they
        /// read before queuing to see whether a refresh already happened.
        /// </summary>
        private static int _refreshSeq;

        /// <summary>
        /// Returns true when a fresh access token is in Config, either from this call or from a
        /// refresh another caller finished while this one waited.
        /// </summary>
        private static async Task<bool> TryRefreshTokenAsync()
        {
            // With no refresh token there is nothing to exchange, so this returns without taking
            // the gate.
            if (string.IsNullOrWhiteSpace(Config.RefreshToken)) return false;

            bool acquired = false;
            try
            {
                // 排队前记下刷新序号：等到闸门时若别的请求已刷新成功，直接用新令牌重放，不再刷新一次
                var seq = System.Threading.Volatile.Read(ref _refreshSeq);
                // Example: requests A and B both read seq 0. A enters, refreshes and raises the
                // counter to 1. B then enters, sees 1 ≠ 0 and returns true without calling the
                // server again.
                await _refreshGate.WaitAsync().ConfigureAwait(false);
                // Marks the gate as held, so the finally block releases it only if WaitAsync
                // finished.
                acquired = true;
                if (System.Threading.Volatile.Read(ref _refreshSeq) != seq) return true;
                try
                {
                    var url = Config.WebApiUrl + "/api/User/RefreshToken";
                    // Uses its own client and skips ApplyAuthHeaders, so the expired bearer token
                    // is not sent; the refresh token goes in the JSON body.
                    using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                    {
                        var body = Newtonsoft.Json.JsonConvert.SerializeObject(new { RefreshToken = Config.RefreshToken });
                        using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                        using (var resp = await client.PostAsync(url, content).ConfigureAwait(false))
                        {
                            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (string.IsNullOrWhiteSpace(json)) return false;
                            ApiResult parsed;
                            try { parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<ApiResult>(json); } catch { return false; }
                            // Anything other than Code 200 with a non-null Data counts as a failed
                            // refresh.
                            if (parsed == null || parsed.Code != 200 || parsed.Data == null) return false;
                            var jo = JObject.FromObject(parsed.Data);
                            // Accepts camelCase or PascalCase keys, since Data is read as a loose
                            // JObject.
                            var newToken = jo["accessToken"] ?? jo["AccessToken"];
                            var newRefresh = jo["refreshToken"] ?? jo["RefreshToken"];
                            // 提取管理员标记
                            var userObj = jo["user"] ?? jo["User"];
                            var adminObj = jo["isAdmin"] ?? jo["IsAdmin"];
                            if (adminObj != null && adminObj.Type != JTokenType.Null)
                            {
                                // A JSON boolean true turns into the string "True", and the string
                                // "true" is also accepted; any other value sets IsAdmin to false.
                                // This runs before the token check, so IsAdmin can change even
                                // when the refresh then fails.
                                Config.IsAdmin = adminObj.ToString() == "True" || adminObj.ToString() == "true";
                            }

                            // Both tokens must be present for the refresh to succeed; if either
                            // key is missing, Config keeps its old tokens.
                            if (newToken == null || newRefresh == null) return false;
                            Config.Token = newToken.Type == JTokenType.Null ? null : newToken.ToString();
                            Config.RefreshToken = newRefresh.Type == JTokenType.Null ? null : newRefresh.ToString();
                            if (userObj != null && userObj.Type != JTokenType.Null)
                            {
                                // A user object that fails to map is ignored, and the previous
                                // LoginUser stays.
                                try { var u = userObj.ToObject<User>(); if (u != null) Config.LoginUser = u; } catch { }
                            }
                            // The counter goes up only after the new tokens are stored, so a
                            // waiter that sees the change replays with the new token.
                            System.Threading.Interlocked.Increment(ref _refreshSeq);
                            return true;
                        }
                    }
                }
                catch
                {
                    // Timeouts, network errors or a bad URL while refreshing all count as a failed
                    // refresh, not as an exception.
                    return false;
                }
            }
            finally
            {
                if (acquired) _refreshGate.Release();
            }
        }

        /// <summary>
        /// Every path ends in a non-null-typed T when possible, and the original request is
        /// replayed at most once: the replay body is parsed here directly rather than by a
        /// recursive call.
        /// </summary>
        private static async Task<T> ParseBodyWithRefreshAsync<T>(string url, HttpMethod httpMethod, string postData, Dictionary<string, string> headers, string contentType, string body, HttpResponseMessage response, bool disableRefresh, int timeOut = 300) where T : class
        {
            T result;
            if (string.IsNullOrWhiteSpace(body))
            {
                // An empty body gets the HTTP status as its code. A null response, which comes
                // only from the exception path, gives code 500.
                var apiError = new ApiResult
                {
                    Code = response != null ? (int)response.StatusCode : 500,
                    Msg = response?.ReasonPhrase ?? "请求失败",
                    Data = null
                };
                // If T cannot take an ApiResult directly, the error is sent through JSON so that a
                // T with matching Code/Msg/Data properties still gets the values.
                result = apiError as T;
                if (result == null)
                {
                    var apiJson = Newtonsoft.Json.JsonConvert.SerializeObject(apiError);
                    result = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(apiJson);
                }
                // HTTP 401 继续往下走刷新与重放（未禁用刷新时），其余直接返回
                if (apiError.Code != 401 || disableRefresh) return result;
            }
            else try
            {
                // HTTP error statuses are not checked here; a server error with a JSON body is
                // parsed like a success, and its Code field decides what happens.
                result = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(body);
            }
            catch (Exception parseEx)
            {
                // The raw text is kept in Data so callers can still see the body that failed to
                // parse.
                var apiError = new ApiResult
                {
                    Code = 500,
                    Msg = "响应格式异常：" + parseEx.Message,
                    Data = body
                };
                result = apiError as T;
                if (result == null)
                {
                    var apiJson = Newtonsoft.Json.JsonConvert.SerializeObject(apiError);
                    result = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(apiJson);
                }
            }

            // 自动刷新：只要 Code==401 就用 RefreshToken 换取新 AccessToken，重放一次原请求
            if (!disableRefresh)
            {
                // The refresh is driven by the parsed Code, so a 401 in the JSON body triggers it
                // as well as an empty HTTP 401 reply.
                if (result is ApiResult parsed && parsed.Code == 401)
                {
                    if (await TryRefreshTokenAsync().ConfigureAwait(false))
                    {
                        // The replay rebuilds the request from the saved url, method, data and
                        // headers, and ApplyAuthHeaders picks up the new Config.Token unless the
                        // caller passed its own Authorization header.
                        var retry = await RequestRawAsync(url, httpMethod, postData, headers, contentType, true, timeOut).ConfigureAwait(false);
                        var retryBody = retry?.Body ?? "";
                        var retryResponse = retry?.Response;
                        if (string.IsNullOrWhiteSpace(retryBody))
                        {
                            var apiError = new ApiResult
                            {
                                Code = retryResponse != null ? (int)retryResponse.StatusCode : 500,
                                Msg = retryResponse?.ReasonPhrase ?? "请求失败",
                                Data = null
                            };
                            result = apiError as T;
                            if (result == null)
                            {
                                var apiJson = Newtonsoft.Json.JsonConvert.SerializeObject(apiError);
                                result = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(apiJson);
                            }
                        }
                        else
                        {
                            try
                            {
                                result = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(retryBody);
                            }
                            catch (Exception parseEx)
                            {
                                var apiError = new ApiResult
                                {
                                    Code = 500,
                                    Msg = "重放响应格式异常：" + parseEx.Message,
                                    Data = retryBody
                                };
                                result = apiError as T;
                                if (result == null)
                                {
                                    var apiJson = Newtonsoft.Json.JsonConvert.SerializeObject(apiError);
                                    result = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(apiJson);
                                }
                            }
                        }
                        // A 401 from the replay is treated as final, so it ends the session
                        // instead of starting another refresh.
                        HandleKickedOut(result, true);
                        return result;
                    }
                    // 刷新失败，返回原401结果
                    HandleKickedOut(result, true);
                    return result;
                }
            }

            // isFinal is false here, so a 401 that reaches this point (only when refresh is
            // disabled) is reported as a general error and does not log the user out.
            HandleKickedOut(result, false);
            return result;
        }

        // 通用异步请求方法
        public static async Task<T> RequestAsync<T>(string url, HttpMethod httpMethod, string postData = null,
            Dictionary<string, string> headers = null, string contentType = "application/json", int timeOut = 300, bool disableRefresh = false) where T : class
        {
            var raw = await RequestRawAsync(url, httpMethod, postData, headers, contentType, disableRefresh, timeOut).ConfigureAwait(false);
            // A null raw result becomes an empty body with no response, which is then handled as a
            // 500 "request failed" result.
            return await ParseBodyWithRefreshAsync<T>(url, httpMethod, postData, headers, contentType, raw?.Body ?? "", raw?.Response, disableRefresh, timeOut).ConfigureAwait(false);
        }

        public static T Request<T>(string url, HttpMethod httpMethod, string postData = null, Dictionary<string, string> headers = null, string contentType = "application/json", int timeOut = 300) where T : class
        {
            // 使用 Task.Run + GetResult() 替代 Task.Result，消除死锁风险
            return Task.Run(() => RequestAsync<T>(url, httpMethod, postData, headers, contentType, timeOut, false)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 解析登录响应，提取并保存 AccessToken 和 RefreshToken 到 Config
        /// </summary>
        public static void ParseLoginResponse(ApiResult result)
        {
            // Without Data nothing in Config changes; the same is true for any field missing
            // below, so earlier values stay.
            if (result?.Data == null) return;

            var jo = JObject.FromObject(result.Data);
            var accessToken = jo["accessToken"] ?? jo["AccessToken"];
            var refreshToken = jo["refreshToken"] ?? jo["RefreshToken"];
            var userObj = jo["user"] ?? jo["User"];
            var adminObj = jo["isAdmin"] ?? jo["IsAdmin"];

            // 先提取 isAdmin（Data 层级）
            if (adminObj != null && adminObj.Type != JTokenType.Null)
            {
                // Reads isAdmin the same way as the refresh path: JSON true or the string "true"
                // sets it, and any other non-null value clears it.
                Config.IsAdmin = adminObj.ToString() == "True" || adminObj.ToString() == "true";
            }

            if (accessToken != null && accessToken.Type != JTokenType.Null)
            {
                Config.Token = accessToken.ToString();
            }
            if (refreshToken != null && refreshToken.Type != JTokenType.Null)
            {
                Config.RefreshToken = refreshToken.ToString();
            }

            // user 可能在 Data.user 或直接用 Data
            if (userObj == null) userObj = jo;
            if (userObj != null && userObj.Type != JTokenType.Null)
            {
                try
                {
                    var u = userObj.ToObject<User>();
                    // An empty UserName means Data did not hold a user, which keeps a token-only
                    // payload from replacing LoginUser with a blank object.
                    if (u != null && !string.IsNullOrEmpty(u.UserName))
                    {
                        Config.LoginUser = u;
                    }
                }
                catch { }
            }
        }

        private static void ApplyAuthHeaders(HttpClient client, Dictionary<string, string> headers)
        {
            bool hasAuthHeader = false;
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // The check ignores case, so a caller's "authorization" header also stops the
                    // automatic token from being added.
                    if (string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                    {
                        hasAuthHeader = true;
                    }
                    client.DefaultRequestHeaders.Add(header.Key, header.Value);
                }
            }
            // 全局自动注入 JWT（未由调用方传入时）
            if (!hasAuthHeader && !string.IsNullOrWhiteSpace(Config.Token))
            {
                // Reads Config.Token each time a client is built, which is how a replay after
                // refresh picks up the new token.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Config.Token);
            }
        }

        private class RawResult
        {
            public string Body { get; set; }
            public HttpResponseMessage Response { get; set; }
        }

        private static async Task<RawResult> RequestRawAsync(string url, HttpMethod httpMethod, string postData,
            Dictionary<string, string> headers, string contentType, bool disableRefresh, int timeOut = 300)
        {
            try
            {
                postData = postData ?? "";
                using (var client = new HttpClient())
                {
                    // A timeout of zero or less means 60 seconds; for example, timeOut 0 gives a
                    // 60-second limit, and the default of 300 is used as it is.
                    int timeoutSec = timeOut > 0 ? timeOut : 60;
                    client.Timeout = TimeSpan.FromSeconds(timeoutSec);
                    ApplyAuthHeaders(client, headers);
                    var request = new HttpRequestMessage { Method = httpMethod, RequestUri = new Uri(url) };

                    // GET requests never carry a body, and an empty postData sends no content at
                    // all, so no Content-Type header is set.
                    if (httpMethod != HttpMethod.Get && !string.IsNullOrEmpty(postData))
                    {
                        request.Content = new StringContent(postData)
                        {
                            Headers = { ContentType = new MediaTypeHeaderValue(contentType) }
                        };
                    }
                    // HttpResponseMessage 必须 using 以关闭 HTTP 流，否则 keep-alive 连接池泄漏
                    using (var response = await client.SendAsync(request).ConfigureAwait(false))
                    {
                        // The body is read inside the using block, before the response is
                        // disposed; callers later read only the status and reason phrase from the
                        // response.
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return new RawResult { Body = body, Response = response };
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a JSON ApiResult body with code 500 and the exception
                // message, so the parser handles them like a server reply. With a null response,
                // this leads to OnApiError rather than a refresh.
                var apiError = new ApiResult
                {
                    Code = 500,
                    Msg = ex.Message,
                    Data = null
                };
                var apiJson = Newtonsoft.Json.JsonConvert.SerializeObject(apiError);
                return new RawResult { Body = apiJson, Response = null };
            }
        }
    }
}
