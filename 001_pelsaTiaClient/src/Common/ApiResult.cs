namespace pelsaTia.Client.Common
{
    /// <summary>
    /// 公共接口返回
    /// </summary>
    public class ApiResult
    {
        /// <summary>
        /// 状态码 200成功，400错误 401无效token 403无权限 404不存在 500服务器异常
        /// </summary>
        public int Code { get; set; }
        /// <summary>
        /// 提示信息
        /// </summary>
        public string? Msg { get; set; }
        /// <summary>
        /// 返回对象
        /// </summary>
        public object? Data { get; set; }
    }
}
