/*
 * Tests the user and SMS client calls against a local fake web API by pointing Config.WebApiUrl at
 * it. Because login results land in Config's static state, each test starts and ends logged out,
 * and the original URL is put back afterwards. The tests check the stored tokens and user, the
 * exact request line and JSON body, and that blank fields are refused before anything is sent.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using pelsaTia.Client.ApiService;
using pelsaTia.Client.Common;
using Xunit;

namespace pelsaTia.Tests
{
    public class UserApiServiceTests : IDisposable
    {
        /// <summary>
        /// Captured when the instance is built, before any test changes the URL, so Dispose can
        /// write it back.
        /// </summary>
        private readonly string _savedUrl = Config.WebApiUrl;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test begins logged out.
        /// </summary>
        public UserApiServiceTests() => HttpClientHelperTests.ResetLogin();

        public void Dispose()
        {
            Config.WebApiUrl = _savedUrl;
            HttpClientHelperTests.ResetLogin();
        }

        [Fact]
        public async Task LoginStoresTokensUserAndAdminFlag()
        {
            string body = null;
            using (var api = new FakeWebApi(req =>
            {
                // Keeps the raw request body so the test can compare the exact JSON that was sent.
                body = new StreamReader(req.InputStream).ReadToEnd();
                return (200, "{\"Code\":200,\"Data\":{\"accessToken\":\"t1\",\"refreshToken\":\"r1\",\"isAdmin\":true," +
                    "\"user\":{\"UserName\":\"13800000000\",\"IsActive\":true,\"MaxConcurrent\":5}}}");
            }))
            {
                Config.WebApiUrl = api.Url;
                // The phone number has spaces on both sides; the body checked below shows it sent
                // trimmed.
                var res = await UserApiService.LoginAsync(" 13800000000 ", "pw");
                Assert.Equal(200, res.Code);
                Assert.Equal("t1", Config.Token);
                Assert.Equal("r1", Config.RefreshToken);
                Assert.True(Config.IsAdmin);
                Assert.Equal("13800000000", Config.LoginUser.UserName);
                Assert.Equal(5, Config.LoginUser.MaxConcurrent);
                // 密码只在请求体里，不进 URL
                Assert.Equal("POST /api/User/Login|", Assert.Single(api.Requests));
                // An exact string match, so the field names, their order and the fixed clientType
                // value all count.
                Assert.Equal("{\"phoneNumber\":\"13800000000\",\"password\":\"pw\",\"clientType\":\"Client\"}", body);
            }
        }

        [Fact]
        public async Task MissingFieldsAreRefusedBeforeAnyRequest()
        {
            // No fake API listens here, so these results can only come from the checks made before
            // any request.
            Config.WebApiUrl = "http://127.0.0.1:1";
            Assert.Equal("手机号不能为空", (await UserApiService.LoginAsync(" ", "pw")).Msg);
            Assert.Equal("验证码不能为空", (await UserApiService.RegisterAsync("13800000000", "pw", "")).Msg);
            Assert.Equal("原密码不能为空", (await UserApiService.ModifyPwdAsync("13800000000", "", "new")).Msg);
            var forgot = await UserApiService.ForgotPasswordAsync("13800000000", "", "123456");
            // The forgot-password refusal sets Code to 400 as well as the message.
            Assert.Equal(400, forgot.Code);
            Assert.Equal("新密码不能为空", forgot.Msg);
        }

        [Fact]
        public async Task SmsCodeIsRequestedAndEmptyPhoneRefused()
        {
            using (var api = new FakeWebApi(req => (200, "{\"Code\":200,\"Msg\":\"已发送\"}")))
            {
                Config.WebApiUrl = api.Url;
                var empty = await SmsApiService.SendSmsCodeAsync("");
                Assert.Equal(400, empty.Code);
                Assert.Empty(api.Requests);

                var res = await SmsApiService.SendSmsCodeAsync("13800000000");
                Assert.Equal(200, res.Code);
                Assert.Equal("POST /api/Sms/SendCode?phoneNumber=13800000000|", Assert.Single(api.Requests));
            }
        }
    }
}
