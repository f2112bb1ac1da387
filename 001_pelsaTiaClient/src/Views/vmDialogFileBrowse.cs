/*
 * Lets the user walk the server's folders over UDP and build a full save path from a chosen folder
 * and a file name. NavigateTo sends a browse request for a path, where an empty path means the
 * root list. It then waits for OnFileBrowseResponse, subscribed in the constructor, to complete a
 * TaskCompletionSource that both sides share under a lock. EnterSubDir and NavigateUp only work
 * out the next path. Confirm joins the folder and name into SelectedPath, and Dispose drops the
 * event subscription.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight;
using pelsaTia.Client.Core;
using pelsaTia.Share;

namespace pelsaTia.Client.Views
{
    /// <summary>文件浏览对话框 ViewModel</summary>
    public class vmDialogFileBrowse : ViewModelBase
    {
        private readonly UdpClient _udp;
        private readonly uint _peerId;

        // 请求/响应匹配：同一时刻只允许一个未完成的目录请求
        private TaskCompletionSource<BrowseResult> _tcs;
        /// <summary>
        /// This is the path of the round now waiting. A response is accepted only if its path
        /// equals this one, and the field is cleared together with _tcs under _respLock, so one
        /// response completes at most one round.
        /// </summary>
        private string _pendingPath;
        private int _reqSeq; // 每发一次请求自增，用于校验响应对应本轮请求
        private readonly object _respLock = new object();

        private string _title = "选择服务器保存位置";
        private string _currentPath;
        private string _fileName;
        private bool _isLoading;

        /// <summary>响应承载体（dirs + error 必须作为一个整体投递，
        /// 否则 error 会丢失，把失败当作“空目录（磁盘列表）”显示）</summary>
        public class BrowseResult
        {
            public string[] Dirs;
            public string Error;
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; RaisePropertyChanged(() => Title); }
        }

        public string CurrentPath
        {
            get { return _currentPath; }
            set { _currentPath = value; RaisePropertyChanged(() => CurrentPath); }
        }

        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; RaisePropertyChanged(() => FileName); }
        }

        /// <summary>
        /// Cleared at the start of each navigation, so it stays empty when a request fails.
        /// </summary>
        public ObservableCollection<string> SubDirs { get; }

        public bool IsLoading
        {
            get { return _isLoading; }
            set { _isLoading = value; RaisePropertyChanged(() => IsLoading); }
        }

        /// <summary>最终选中的完整路径（保存时用）</summary>
        public string SelectedPath { get; private set; }

        public vmDialogFileBrowse(UdpClient udp, uint peerId, string defaultFileName)
        {
            _udp = udp;
            _peerId = peerId;
            FileName = defaultFileName ?? "received_file";
            CurrentPath = "";
            SubDirs = new ObservableCollection<string>();

            // 订阅响应
            _udp.OnFileBrowse += OnFileBrowseResponse;
        }

        /// <summary>请求文件浏览（空路径=盘符列表）</summary>
        public async void NavigateTo(string path)
        {
            // A call made while a load is running is dropped rather than queued, so a double-click
            // during a load has no effect.
            if (IsLoading) return;
            IsLoading = true;
            SubDirs.Clear();

            // Null becomes empty so it matches the response handler, which also maps a null path
            // to empty before comparing.
            path = path ?? string.Empty;

            try
            {
                // 用响应承载体 TCS（dirs + error 同一对象）匹配，拿到响应立即停止重试。
                // 标记只在短临界区内被取走并置空（不包含 await），避免并发响应二次 TrySetResult。
                BrowseResult result = null;
                int attempt = 0;
                // UDP 包可能丢，最多发 2 轮请求，每轮等 3 秒。拿到响应立即退出循环并处理。
                while (attempt < 2)
                {
                    // Each round gets its own completion source, so a late completion of an
                    // earlier round cannot be taken as this round's reply.
                    var tcs = new TaskCompletionSource<BrowseResult>();
                    int seq;
                    lock (_respLock)
                    {
                        seq = ++_reqSeq;
                        _pendingPath = path;
                        _tcs = tcs;
                    }

                    // 发送失败时间隔 50 毫秒再试一次
                    bool sent = false;
                    Exception sendEx = null;
                    // Each round makes up to two send tries, with a 50 ms pause after each failed
                    // try. An exception is kept so the final message can show it.
                    for (int sendTry = 0; sendTry < 2; sendTry++)
                    {
                        try
                        {
                            var pkg = UdpPackage.CreateFileBrowseRequest(path);
                            if (_udp.SendFilePackage(_peerId, pkg, true)) { sent = true; break; }
                        }
                        catch (Exception ex) { sendEx = ex; }
                        await Task.Delay(50);
                    }
                    if (!sent)
                    {
                        // 清掉本轮标记
                        lock (_respLock) { if (_tcs == tcs) { _pendingPath = null; _tcs = null; } }
                        // Only the second round reports and gives up; a first-round failure falls
                        // through to attempt++ and tries again.
                        if (attempt != 0)
                        {
                            MessageBox.Show(sendEx != null ? "请求失败: " + sendEx.Message : "无法向服务器发送目录请求，请检查网络连接。", "提示");
                            return;
                        }
                        // 第一轮发送失败：进入下一轮
                    }
                    else
                    {
                        // For example, with no reply the first round times out after 3000 ms and
                        // the second after another 3000 ms, so the timeout message appears after
                        // roughly six seconds.
                        var completed = await Task.WhenAny(
                            tcs.Task, Task.Delay(3000));

                        // 本轮标记只在仍是本轮时清掉（避免误清后一轮）
                        lock (_respLock) { if (_reqSeq == seq && _tcs == tcs) { _pendingPath = null; _tcs = null; } }

                        // The marker was cleared just above if it still belonged to this round, so
                        // a reply arriving after the timeout finds nothing to match and is
                        // dropped.
                        if (completed != tcs.Task)
                        {
                            if (attempt != 0)
                            {
                                MessageBox.Show("等待服务器响应超时，请检查网络或服务器状态。", "提示");
                                return;
                            }
                            // 第一轮超时（可能丢包）：进入下一轮
                        }
                        else
                        {
                            result = tcs.Task.Result;
                            break; // 拿到响应（包含 error/dirs）
                        }
                    }
                    attempt++;
                }
                if (result == null)
                {
                    return;
                }
                // A server error keeps the old path and leaves the list empty, rather than showing
                // the failure as an empty folder.
                if (!string.IsNullOrEmpty(result.Error))
                {
                    MessageBox.Show("无法访问该路径: " + result.Error, "提示");
                    return;
                }

                // A path becomes current only after a successful response, so Confirm and
                // NavigateUp work from the last folder actually listed.
                CurrentPath = path;
                foreach (var d in result.Dirs)
                {
                    SubDirs.Add(d);
                }
            }
            finally
            {
                IsLoading = false;
            }
        }

        public void EnterSubDir(string subDir)
        {
            if (string.IsNullOrEmpty(subDir)) return;
            NavigateTo(subDir);
        }

        public void NavigateUp()
        {
            if (string.IsNullOrEmpty(CurrentPath)) return;
            try
            {
                // The parent is worked out locally with Windows path rules. For example,
                // D:\Data\Sub goes to D:\Data, while D:\ has no parent, so the root list is
                // requested.
                var parent = new DirectoryInfo(CurrentPath).Parent;
                if (parent != null)
                {
                    NavigateTo(parent.FullName);
                }
                else
                {
                    NavigateTo(""); // 回到盘符列表
                }
            }
            catch
            {
                NavigateTo(""); // 无法解析的路径回到盘符列表
            }
        }

        public bool Confirm(out string fullPath)
        {
            fullPath = null;
            var name = FileName == null ? null : FileName.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("请输入文件名。", "提示");
                return false;
            }
            // An empty path means the root list is showing, and that is not a folder to save into.
            if (string.IsNullOrEmpty(CurrentPath))
            {
                MessageBox.Show("请先选择一个保存目录，不能保存到根（盘符列表）。", "提示");
                return false;
            }
            // Trailing separators are trimmed so exactly one backslash joins the parts:
            // CurrentPath D:\Data\ with the name " a.txt " gives D:\Data\a.txt.
            var dir = CurrentPath.TrimEnd('\\', '/');
            fullPath = dir + "\\" + name;
            SelectedPath = fullPath;
            return true;
        }

        public void Cancel()
        {
            SelectedPath = null;
        }

        public void Dispose()
        {
            Unsubscribe();
        }

        private void OnFileBrowseResponse(uint peerId, string path, string[] dirs, string error)
        {
            // Responses for other peers arrive on the same event and are ignored.
            if (peerId != _peerId) return;
            // 仅匹配“当前等待中”的那一轮请求
            TaskCompletionSource<BrowseResult> tcs;
            lock (_respLock)
            {
                // 路径须与本轮请求完全一致（区分大小写），迟到的旧响应被丢弃
                if (!string.Equals(_pendingPath, path ?? string.Empty, StringComparison.Ordinal)) return;
                tcs = _tcs;
                if (tcs == null) return;
                // Both fields are cleared inside the lock, so a duplicate response for the same
                // path finds no waiting round and returns early.
                _pendingPath = null;
                _tcs = null;
            }
            // TrySetResult 若返回 false 说明对象已完成，无害，不会影响后续逻辑。
            // 把 error 和 dirs 作为一个整体投递，保证 NavigateTo 的 await 拿到的 error 不会丢失
            tcs.TrySetResult(new BrowseResult { Dirs = dirs ?? new string[0], Error = error });
        }

        private void Unsubscribe()
        {
            _udp.OnFileBrowse -= OnFileBrowseResponse;
        }
    }
}
