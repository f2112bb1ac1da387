/*
 * Checks a server-hosted JSON manifest for a version newer than the entry assembly's. When one is
 * found and confirmed (or forced), it starts Updater.exe with download arguments and then runs the
 * exit callback. Start stores the settings in static fields that every later check reads, so it
 * must run before ManualCheck or the first timer tick. It also creates one hourly timer and can
 * check immediately. The timer path (CheckNow, then RunCheckAsync) and ManualCheck share the
 * _checking flag under SyncLock, so an overlapping request is dropped rather than queued, and
 * every failure during a check is swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace pelsaTia.Share
{
    public static class AutoUpdater
    {
        private const string UpdaterExe = "Updater.exe";
        /// <summary>
        /// Used as both the timer's due time and its period (60 × 60 × 1000), so the first
        /// background check happens one hour after Start.
        /// </summary>
        private const int CheckIntervalMs = 3600000; // 后台每 1 小时查一次
        private static readonly object SyncLock = new object();     // 串行化检查
        private static readonly object TimerLock = new object();    // 避免 _timer 被重复创建
        private static string _serverUrl;
        private static string _manifestPath;
        private static string _exeName;
        private static bool _force;
        private static Func<UpdateManifest, Task<bool>> _confirm;   // 弹框询问（返回 true=更新）
        private static Action _exit;                                 // 拉起 Updater 后退出当前进程
        /// <summary>
        /// True while a check is in flight. It is only touched under SyncLock and is always cleared
        /// in a finally block.
        /// </summary>
        private static bool _checking;
        /// <summary>
        /// Keeps the timer referenced from a static field so it stays alive for the life of the
        /// process.
        /// </summary>
        private static Timer _timer;

        public static Version LocalVersion
        {
            get
            {
                return Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// 启动自动更新：skipOnce=true 时跳过本次冷启动检查。
        /// 之后会以 1 小时的间隔后台检查。
        /// </summary>
        /// <param name="confirm">发现新版本时弹框确认，返回 true 表示用户同意更新。为 null 时默认直接同意。</param>
        /// <param name="exit">检测到更新后要执行的退出操作（应能正常结束进程），为 null 时使用 Environment.Exit(0)。</param>
        public static void Start(string serverUrl, string manifestPath, string exeName,
            bool skipOnce, bool force, Func<UpdateManifest, Task<bool>> confirm, Action exit)
        {
            _serverUrl = serverUrl;
            _manifestPath = manifestPath;
            _exeName = exeName;
            _force = force;
            // The default confirm approves every update.
            _confirm = confirm ?? (_ => Task.FromResult(true));
            _exit = exit ?? (() => Environment.Exit(0));

            // Runs even when skipOnce is set. A second Start call replaces the settings but finds
            // the existing timer and creates no new one.
            EnsureTimer();
            // skipOnce suppresses only this immediate check; the hourly checks still run.
            if (!skipOnce)
                CheckNow();
        }

        /// <summary>
        /// 手动触发一次检查（托盘菜单的"检查更新"）。
        /// 发现新版本时，除非 exe 或 manifest 标记强制，否则先经确认回调；
        /// 没有更新时调用 noUpdateCallback（可为 null 表示静默）。
        /// </summary>
        public static void ManualCheck(Action noUpdateCallback)
        {
            // The test and the set happen inside one lock, so two callers can never both pass and
            // start parallel checks.
            lock (SyncLock)
            {
                if (_checking)
                {
                    // 已有检查在进行，避免两份检查同时拉 manifest/下包/拉 Updater。
                    return;
                }
                _checking = true;
            }

            // The caller returns at once. noUpdateCallback and _confirm are invoked on a
            // thread-pool thread, not on the caller's thread.
            Task.Run(async () =>
            {
                try
                {
                    var manifest = await FetchManifestAsync(_serverUrl, _manifestPath).ConfigureAwait(false);
                    var remote = ParseVersion(manifest.version);
                    if (remote == null || remote <= LocalVersion)
                    {
                        // Also reached when the manifest version exists but cannot be parsed.
                        noUpdateCallback?.Invoke();
                        return;
                    }

                    // 除非 exe 强制（_force）或 manifest 标记 force，否则让用户决定
                    if (!_force && !manifest.isForce)
                    {
                        var ok = await _confirm(manifest).ConfigureAwait(false);
                        if (!ok) return;
                    }

                    // Throws when Updater.exe is missing, so _exit is skipped and the catch below
                    // swallows the error.
                    LaunchUpdater(_serverUrl, manifest, _exeName);
                    _exit();
                }
                catch
                {
                    // 手动检查失败静默降级：网络问题、manifest 格式问题等都不打断用户。
                }
                finally
                {
                    lock (SyncLock) { _checking = false; }
                }
            });
        }

        /// <summary>
        /// Applies the same single-check guard as ManualCheck. Start and the timer both call it.
        /// </summary>
        private static void CheckNow()
        {
            lock (SyncLock)
            {
                if (_checking) return;
                _checking = true;
            }
            Task.Run(() =>
            {
                // Blocks a pool thread until the async check finishes, so the finally block only
                // clears the flag after the whole check is done.
                try { RunCheckAsync().GetAwaiter().GetResult(); }
                catch { /* 更新检查失败一律静默降级，绝不影响原版本正常使用 */ }
                finally { lock (SyncLock) { _checking = false; } }
            });
        }

        /// <summary>
        /// Same decision path as ManualCheck, but it returns silently when there is no update.
        /// </summary>
        private static async Task RunCheckAsync()
        {
            var manifest = await FetchManifestAsync(_serverUrl, _manifestPath).ConfigureAwait(false);
            var remote = ParseVersion(manifest.version);
            if (remote == null || remote <= LocalVersion) return; // 已经是最新，静默返回

            // 除非 exe 强制（_force）或 manifest 标记 force，否则让用户决定
            if (!_force && !manifest.isForce)
            {
                var ok = await _confirm(manifest).ConfigureAwait(false);
                if (!ok) return;
            }

            LaunchUpdater(_serverUrl, manifest, _exeName);
            _exit();
        }

        private static async Task<UpdateManifest> FetchManifestAsync(string serverUrl, string manifestPath)
        {
            var url = CombineUrl(serverUrl, manifestPath);
            using (var client = new HttpClient())
            {
                // A new client is made per check. Each request gives up after 60 seconds, and the
                // resulting exception ends the check.
                client.Timeout = TimeSpan.FromSeconds(60);
                using (var resp = await client.GetAsync(url).ConfigureAwait(false))
                {
                    // Any non-success HTTP status throws here, and the check's catch block absorbs
                    // it.
                    resp.EnsureSuccessStatusCode();
                    var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var m = JsonConvert.DeserializeObject<UpdateManifest>(json);
                    // m is null when the body is the JSON literal null. A missing or empty version
                    // is rejected so callers always get a version to parse.
                    if (m == null || string.IsNullOrEmpty(m.version))
                        throw new Exception("更新清单格式不正确");
                    return m;
                }
            }
        }

        private static void LaunchUpdater(string serverUrl, UpdateManifest manifest, string exeName)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Updater.exe must sit in the application's base directory.
            if (!File.Exists(Path.Combine(baseDir, UpdaterExe)))
                throw new Exception("缺少更新器，无法完成自动更新");

            var args = new StringBuilder();
            // 每个参数值都要逐个用引号包住，路径中的空格/特殊字符才不会被当成分隔符；
            // 内部的双引号/反斜杠按 Windows 命令行规则转义。
            args.Append("--url ").Append(QuoteArg(CombineUrl(serverUrl, manifest.packageUrl)));
            // --hash is left off entirely when the manifest has no hash.
            if (!string.IsNullOrEmpty(manifest.packageHash))
                args.Append(" --hash ").Append(QuoteArg(manifest.packageHash));
            args.Append(" --dir ").Append(QuoteArg(baseDir));
            args.Append(" --exe ").Append(QuoteArg(exeName));
            // The process id is an integer, so it needs no quoting.
            args.Append(" --pid ").Append(Process.GetCurrentProcess().Id);
            args.Append(" --marker ").Append(QuoteArg("update.ok"));

            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(baseDir, UpdaterExe),
                Arguments = args.ToString(),
                WorkingDirectory = baseDir,
                UseShellExecute = false,
            };
            Process.Start(psi);
        }

        private static void EnsureTimer()
        {
            lock (TimerLock)
            {
                // The lock plus this null check make sure repeated Start calls never create a
                // second timer.
                if (_timer != null) return;
                _timer = new Timer(_ =>
                {
                    // Each tick only calls CheckNow, which returns at once if a check is already
                    // running.
                    try { CheckNow(); } catch { /* 静默 */ }
                }, null, CheckIntervalMs, CheckIntervalMs);
            }
        }

        /// <summary>
        /// 把参数值转义为一个"完整 token"：双引号包住整个值并处理内部引号 / 反斜杠，
        /// 兼容 {baseDir} 中常见的空格。
        /// </summary>
        private static string QuoteArg(string value)
        {
            // Backslashes are counted rather than copied, because their meaning depends on what
            // follows. For example, C:\My Dir\ becomes "C:\My Dir\\" and a"b becomes "a\"b".
            var sb = new StringBuilder();
            sb.Append('"');
            int backslashRun = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashRun++;
                    continue;
                }
                if (c == '"')
                {
                    // 反斜杠在引号内要按二倍出，否则会误判成转义引号
                    sb.Append('\\', backslashRun * 2 + 1).Append(c);
                    backslashRun = 0;
                    continue;
                }
                // Backslashes not followed by a quote are copied unchanged.
                sb.Append('\\', backslashRun).Append(c);
                backslashRun = 0;
            }
            // 结尾的反斜杠若直接跟在引号前，要按双倍出
            sb.Append('\\', backslashRun * 2).Append('"');
            return sb.ToString();
        }

        private static Version ParseVersion(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Version.TryParse needs at least major.minor, so "1" and "v1.2" both give null.
            // Surrounding whitespace is trimmed first.
            return Version.TryParse(s.Trim(), out var v) ? v : null;
        }

        private static string CombineUrl(string baseUrl, string relative)
        {
            return baseUrl.TrimEnd('/') + "/" + relative.TrimStart('/');
        }
    }
}
