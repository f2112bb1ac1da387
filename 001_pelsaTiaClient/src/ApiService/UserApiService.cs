/*
 * Wraps the user account endpoints of the web API. Each method checks its arguments locally and
 * sends nothing when one is blank. Otherwise it serializes a JSON body with trimmed values and
 * sends it through HttpClientHelper.RequestAsync to a URL built from Config.WebApiUrl. Login,
 * register, password change and token refresh hand a Code 200 reply to
 * HttpClientHelper.ParseLoginResponse, and a failed refresh clears the session fields in Config.
 * Calls that read user data convert the untyped Data of the shared ApiResult into a User through
 * Wrap, which turns missing or malformed replies into Code 500 results instead of exceptions.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using pelsaTia.Client.Common;
using pelsaTia.Client.Models;

namespace pelsaTia.Client.ApiService
{
    /// <summary>
    /// 公共接口返回
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ApiResult<T>
    {
        public int Code { get; set; }
        public string Msg { get; set; }
        /// <summary>
        /// Filled by Wrap, which leaves it null unless the reply Code is 200 and its Data converts
        /// to T.
        /// </summary>
        public T? Data { get; set; }
    }

    public static class UserApiService
    {
        public static async Task<ApiResult?> LoginAsync(string phoneNumber, string password)
        {
            // Local checks return a Code 400 result without touching the network, so callers
            // handle blank input and server errors the same way, through Code and Msg.
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return new ApiResult { Code = 400, Msg = "手机号不能为空" };
            if (string.IsNullOrWhiteSpace(password))
                return new ApiResult { Code = 400, Msg = "密码不能为空" };

            // 账号密码放在 JSON 请求体里，不进 URL（URL 会被服务器和代理记进日志）
            string url = $"{Config.WebApiUrl}/api/User/Login";
            string body = Newtonsoft.Json.JsonConvert.SerializeObject(new { phoneNumber = phoneNumber.Trim(), password = password.Trim(), clientType = "Client" });
            // RequestAsync may yield null; the null-conditional check below then skips
            // ParseLoginResponse, and the null is returned to the caller.
            var res = await HttpClientHelper.RequestAsync<ApiResult>(url, HttpMethod.Post, body);
            if (res?.Code == 200)
                HttpClientHelper.ParseLoginResponse(res);
            return res;
        }

        public static async Task<ApiResult?> RegisterAsync(string phoneNumber, string password, string code)
        {
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return new ApiResult { Code = 400, Msg = "手机号不能为空" };
            if (string.IsNullOrWhiteSpace(password))
                return new ApiResult { Code = 400, Msg = "密码不能为空" };
            if (string.IsNullOrWhiteSpace(code))
                return new ApiResult { Code = 400, Msg = "验证码不能为空" };

            string url = $"{Config.WebApiUrl}/api/User/Register";
            string body = Newtonsoft.Json.JsonConvert.SerializeObject(new { phoneNumber = phoneNumber.Trim(), password = password.Trim(), code = code.Trim() });
            var res = await HttpClientHelper.RequestAsync<ApiResult>(url, HttpMethod.Post, body);
            // A successful registration is handled like a login: the reply goes through the same
            // ParseLoginResponse step.
            if (res?.Code == 200)
                HttpClientHelper.ParseLoginResponse(res);
            return res;
        }

        public static async Task<ApiResult?> ForgotPasswordAsync(string phoneNumber, string newPassword, string verificationCode)
        {
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return new ApiResult { Code = 400, Msg = "手机号不能为空" };
            if (string.IsNullOrWhiteSpace(newPassword))
                return new ApiResult { Code = 400, Msg = "新密码不能为空" };
            if (string.IsNullOrWhiteSpace(verificationCode))
                return new ApiResult { Code = 400, Msg = "验证码不能为空" };

            string url = $"{Config.WebApiUrl}/api/User/ForgotPassword";
            string body = Newtonsoft.Json.JsonConvert.SerializeObject(new { phoneNumber = phoneNumber.Trim(), newPassword = newPassword.Trim(), verificationCode = verificationCode.Trim() });
            // Unlike login and register, the reply is returned as is and Config is not touched.
            return await HttpClientHelper.RequestAsync<ApiResult>(url, HttpMethod.Post, body);
        }

        public static async Task<ApiResult?> RefreshTokenAsync()
        {
            // Without a stored refresh token no request is sent, and a Code 401 result asks the
            // user to log in again.
            if (string.IsNullOrWhiteSpace(Config.RefreshToken))
                return new ApiResult { Code = 401, Msg = "登录已过期，请重新登录" };

            string url = $"{Config.WebApiUrl}/api/User/RefreshToken";
            string body = Newtonsoft.Json.JsonConvert.SerializeObject(new { RefreshToken = Config.RefreshToken });
            var res = await HttpClientHelper.RequestAsync<ApiResult>(url, HttpMethod.Post, body, null, "application/json", 30, true);
            if (res?.Code == 200)
                HttpClientHelper.ParseLoginResponse(res);
            else
            {
                // Any non-200 result, including a null reply, drops the access token, the refresh
                // token and the logged-in user, so later calls see a logged-out state.
                Config.Token = null; Config.RefreshToken = null; Config.LoginUser = null;
            }
            return res;
        }

        public static async Task<ApiResult<User>> GetUserAsync()
        {
            string url = $"{Config.WebApiUrl}/api/User/Get";
            var res = await HttpClientHelper.RequestAsync<ApiResult>(url, HttpMethod.Get);
            return Wrap<User>(res);
        }

        public static async Task<ApiResult<User>> GetUserStatusAsync()
        {
            string url = $"{Config.WebApiUrl}/api/User/GetUserStatus";
            var res = await HttpClientHelper.RequestAsync<ApiResult>(url, HttpMethod.Post);
            if (res?.Code == 200 && res.Data != null)
            {
                // Data is converted here first to update Config.LoginUser, then again inside Wrap
                // for the returned result; LoginUser keeps its old value when this conversion
                // yields null.
                var user = Newtonsoft.Json.Linq.JObject.FromObject(res.Data).ToObject<User>();
                if (user != null) Config.LoginUser = user;
            }
            return Wrap<User>(res);
        }

        public static async Task<ApiResult?> ModifyPwdAsync(string phoneNumber, string password, string newpassword)
        {
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return new ApiResult { Code = 400, Msg = "手机号不能为空" };
            if (string.IsNullOrWhiteSpace(password))
                return new ApiResult { Code = 400, Msg = "原密码不能为空" };
            if (string.IsNullOrWhiteSpace(newpassword))
                return new ApiResult { Code = 400, Msg = "新密码不能为空" };

            string url = $"{Config.WebApiUrl}/api/User/ModifyPwd";
            string body = Newtonsoft.Json.JsonConvert.SerializeObject(new { phoneNumber = phoneNumber.Trim(), password = password.Trim(), newpassword = newpassword.Trim() });
            var res = await HttpClientHelper.RequestAsync<ApiResult>(url, HttpMethod.Post, body);
            if (res?.Code == 200)
                HttpClientHelper.ParseLoginResponse(res);
            return res;
        }

        public static async Task LogoutAsync()
        {
            try
            {
                string url = $"{Config.WebApiUrl}/api/User/Logout";
                // A missing refresh token is sent as an empty string, and every exception is
                // swallowed, so logout never fails from the caller's side.
                string body = Newtonsoft.Json.JsonConvert.SerializeObject(new { RefreshToken = Config.RefreshToken ?? "" });
                await HttpClientHelper.RequestAsync<ApiResult>(url, HttpMethod.Post, body, null, "application/json", 20, true);
            }
            catch { }
        }

        /// <summary>
        /// Example: a reply with Code 401 gives Code 401, the same Msg and null Data. A Code 200
        /// reply whose Data cannot become T gives Code 500 with the exception text appended to Msg.
        /// A null reply gives Code 500 and null Data.
        /// </summary>
        private static ApiResult<T?> Wrap<T>(ApiResult? res) where T : class
        {
            if (res == null) return new ApiResult<T?> { Code = 500, Msg = "无响应", Data = null };
            var r = new ApiResult<T?> { Code = res.Code, Msg = res.Msg, Data = null };
            if (res.Code == 200 && res.Data != null)
            {
                try
                {
                    r.Data = Newtonsoft.Json.Linq.JObject.FromObject(res.Data).ToObject<T>();
                }
                catch (Exception ex) { r.Code = 500; r.Msg = "响应格式异常：" + ex.Message; }
            }
            return r;
        }
    }
}
