using System;
using System.Net.Http;
using System.Threading.Tasks;
using pelsaTia.Client.Common;

namespace pelsaTia.Client.ApiService
{
    public static class SmsApiService
    {
        /// <summary>
        /// 发送短信验证码（注册、找回密码共用）
        /// </summary>
        public static async Task<ApiResult?> SendSmsCodeAsync(string phoneNumber)
        {
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return new ApiResult { Code = 400, Msg = "手机号不能为空" };

            string url = $"{Config.WebApiUrl}/api/Sms/SendCode?phoneNumber={Uri.EscapeDataString(phoneNumber.Trim())}";
            return await HttpClientHelper.RequestAsync<ApiResult>(url, HttpMethod.Post);
        }
    }
}
