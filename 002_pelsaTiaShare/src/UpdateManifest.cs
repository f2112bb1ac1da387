/*
 * Json.NET binds the manifest's JSON keys to these public fields by name. AutoUpdater requires a
 * non-empty version and, when launching the updater, a packageUrl.
 */
namespace pelsaTia.Share
{
    // 服务端 version.json 的映射
    public class UpdateManifest
    {
        public string version;       // 类似 "1.0.5"
        public string packageUrl;    // 相对服务器地址，如 "update/package.zip"
        public string packageHash;   // 安装包哈希；为空则不传给更新器
        public bool isForce;         // true 时客户端不需要用户确认直接更新
        public string changeLog;     // 给确认对话框展示的更新内容
    }
}
