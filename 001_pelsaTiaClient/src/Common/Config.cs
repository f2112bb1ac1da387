/*
 * Holds process-wide static settings and session state: the API base URL, the admin flag, the
 * logged-in user, and the access and refresh tokens that UserApiService sets and clears.
 */
using pelsaTia.Client.Models;

namespace pelsaTia.Client.Common
{
    public class Config
    {
        public static string WebApiUrl { get; set; } = "https://www.remote-api.example:7210";

        public static bool IsAdmin { get; set; } = false;

        public static User? LoginUser { get; set; } = null;

        /// <summary>
        /// 访问token
        /// </summary>
        public static string? Token { get; set; } = null;
        /// <summary>
        /// 刷新token
        /// </summary>
        public static string? RefreshToken { get; set; } = null;
    }
}
