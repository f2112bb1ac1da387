using System;

namespace pelsaTia.Client.Models
{
    /// <summary>
    /// 注册用户
    /// </summary>
    public class User
    {
        public int Id { get; set; }
        public string UserName { get; set; } //用户名
        public string Pwd { get; set; } //密码
        public bool IsActive { get; set; } //是否活动。
        public DateTime CreateAt { get; set; } //注册时间
        /// <summary>
        /// Unlike CreateAt and EndAt, LoginAt is nullable, so a user may have no login time.
        /// </summary>
        public DateTime? LoginAt { get; set; } //最后登录时间
        public DateTime EndAt { get; set; } //有效期
        public int MaxConcurrent { get; set; } //最大并发数量
        public string Remark { get; set; } //备注
    }
}
