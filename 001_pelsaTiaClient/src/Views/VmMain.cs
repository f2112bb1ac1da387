/*
 * Runs the main window of a remote screen-wall client. It keeps a tree of server groups, a wall of
 * ScreenSession cards and a map from peer id to card, and it sends the user's actions to remote
 * peers through a UdpClient. Events from UdpClient (discovery, loss, connection changes, screen
 * frames, acknowledgements) arrive off the UI thread and are moved to the dispatcher before any
 * UI-bound collection changes. Each incoming frame is parked on its card and drawn on the next
 * CompositionTarget.Rendering tick. Stream settings come from the card layout and are cached per
 * peer, and cards scrolled out of view are paused. Clipboard files are sent in acknowledged chunks
 * while a modal progress dialog is shown, and Init must run before anything else because it builds
 * the commands, the collections and the UdpClient.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using pelsaTia.Client;
using pelsaTia.Client.ApiService;
using pelsaTia.Client.Common;
using pelsaTia.Client.Core;
using pelsaTia.Share;
using Growl = HandyControl.Controls.Growl;

namespace pelsaTia.Client.Views
{
    public class vmMain : ViewModelBase, IScreenHost
    {
        /// <summary>
        /// The window whose named elements (ScreenScrollViewer, statusDot, btnLogin and others) are
        /// looked up with FindName, and whose dispatcher is used for thread checks.
        /// </summary>
        private readonly Window _view;
        private UdpClient _udpClient;
        public event Action<uint> SessionDisconnected;
        public event Action<ScreenSession> StandaloneRequested;
        public event Action<string> OpenLoginViewRequested;
        /// <summary>
        /// Per peer, the local UTC tick count at which that peer last reported a clipboard change,
        /// or the local stamp after a successful push; compared with _localClipboardStamp when
        /// Ctrl+V is pressed.
        /// </summary>
        private readonly ConcurrentDictionary<uint, long> _peerClipboardStamps = new ConcurrentDictionary<uint, long>();
        /// <summary>
        /// Peer id to wall card. Network callbacks write it off the UI thread, so it is a
        /// concurrent dictionary; only connected cards are registered here, not every card in
        /// Sessions.
        /// </summary>
        private readonly ConcurrentDictionary<uint, ScreenSession> _sessionMap = new ConcurrentDictionary<uint, ScreenSession>();
        private long _localClipboardStamp;
        /// <summary>
        /// Peer that receives keyboard input and Ctrl+V pastes outside sync-input mode; null when
        /// no card is active.
        /// </summary>
        private uint? _activePeerId;
        private long _lastMouseMoveMs;
        /// <summary>
        /// Minimum gap between forwarded mouse moves: with 16 ms, at most about 62 moves per second
        /// leave this client.
        /// </summary>
        private const int MOUSE_MOVE_THROTTLE_MS = 16;
        /// <summary>
        /// 0 or 1; set with Interlocked.Exchange so only one coalescing mouse sender runs at a
        /// time.
        /// </summary>
        private int _isMouseSending;
        /// <summary>
        /// Latest pending coordinates for the coalescing sender; int.MinValue marks a coordinate
        /// the sender has already taken.
        /// </summary>
        private int _pendingMouseX;
        private int _pendingMouseY;
        /// <summary>
        /// 512 × 1024 = 524,288 bytes per file chunk; also used as the FileStream buffer size.
        /// </summary>
        private const int FILE_CHUNK_SIZE = 512 * 1024;
        /// <summary>
        /// Incremented with Interlocked.Increment for every file sent, so each file, including each
        /// copy to each target in a batch, gets its own transfer id.
        /// </summary>
        private int _fileTransferId;
        /// <summary>
        /// Set by the transfer starters on the UI thread and cleared in the worker's finally block,
        /// hence volatile; while true, every paste entry point refuses to start another transfer.
        /// </summary>
        private volatile bool _fileTransferring;
        /// <summary>
        /// Owner window for the progress dialogs; set by the paste entry points before a transfer
        /// method shows its dialog.
        /// </summary>
        private Window _pasteDialogOwner;
        private const int HEARTBEAT_INTERVAL_SEC = 60;
        private DispatcherTimer _loginHeartbeatTimer;
        /// <summary>
        /// The online report timer first fires after 1 minute, then its interval is switched to 60
        /// minutes.
        /// </summary>
        private const int ONLINE_REPORT_FIRST_MIN = 1;
        private const int ONLINE_REPORT_INTERVAL_MIN = 60;
        private readonly ClipboardMonitor _clipboardMonitor = new ClipboardMonitor();
        /// <summary>
        /// When true, adding or removing cards recomputes the column count with AutoArrangeColumns
        /// before sizing the cells.
        /// </summary>
        public bool IsAutoArrange { get; set; } = true;
        /// <summary>
        /// Current card width in device-independent pixels; CellHeight and ImageHeight are derived
        /// from it.
        /// </summary>
        private double _cellWidth = 320;
        private int _arrangeColumns = 2;
        private DispatcherTimer _onlineReportTimer;
        private string _lastReportUserName;
        /// <summary>
        /// Clipboard monitor callback. Stamping with the current UTC ticks makes the local copy
        /// newer than any peer stamp recorded earlier, and the CanExecute refresh is posted to the
        /// dispatcher because cmdPasteFileAll looks at the clipboard.
        /// </summary>
        private void OnLocalClipboardChanged()
        {
            _localClipboardStamp = DateTime.UtcNow.Ticks;
            Application.Current.Dispatcher.BeginInvoke(new Action(RefreshMoreAllCommandsCanExecute));
        }
        /// <summary>
        /// The stamp argument is not stored. The entry gets the local UTC tick count at arrival,
        /// which is the value TryHandlePasteByCtrlV compares with _localClipboardStamp.
        /// </summary>
        private void OnPeerClipboardStamp(uint peerId, long stamp)
        {
            _peerClipboardStamps[peerId] = DateTime.UtcNow.Ticks;
        }
        /// <summary>
        /// Decides whether Ctrl+V pushes the local clipboard to the active peer. Returning true
        /// means the key was consumed here; false means nothing was sent and the key is left to the
        /// caller.
        /// </summary>
        public bool TryHandlePasteByCtrlV()
        {
            if (!_activePeerId.HasValue)
                return false;
            uint peerId = _activePeerId.Value;
            long peerStamp;
            _peerClipboardStamps.TryGetValue(peerId, out peerStamp);
            // A push happens only when the local copy is newer. Example: local stamp 500, peer
            // stamp 300, so text is pushed and the peer stamp becomes 500. A second Ctrl+V then
            // sees 500 <= 500 and returns false until something is copied locally again or a later
            // peer stamp arrives.
            if (_localClipboardStamp <= peerStamp)
                return false;
            // Key-up events for left and right Control (Windows virtual-key codes 0xA2 and 0xA3,
            // scan code 29) are sent to the peer before any clipboard content.
            SendKeyUp(0xA2, 29, 2);
            SendKeyUp(0xA3, 29, 3);
            // File drops go to PasteFileByCtrlV through BeginInvoke, so this method returns true
            // at once and the dialog-driven transfer starts later on the dispatcher.
            if (ClipboardHasFileDrop())
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(PasteFileByCtrlV));
                return true;
            }
            string text;
            // Clipboard.GetText can throw when another process holds the clipboard open; the key
            // still counts as handled, so nothing reaches the peer for this press.
            try
            {
                text = Clipboard.GetText();
            }
            catch
            {
                return true;
            }
            if (!string.IsNullOrEmpty(text))
            {
                // The peer stamp advances only when the send reports success, so a failed send
                // leaves the next Ctrl+V free to try again.
                if (_udpClient.SendClipboardText(peerId, text))
                    _peerClipboardStamps[peerId] = _localClipboardStamp;
            }
            return true;
        }
        /// <summary>
        /// Read-only gate with console logging for the main window's Ctrl+V file paste. In order,
        /// it checks that no transfer is running, that a peer is active and that the clipboard
        /// holds files.
        /// </summary>
        public bool CanPasteFileByCtrlV()
        {
            if (_fileTransferring)
            {
                Console.WriteLine("[Ctrl+V] 拒绝: 文件正在传输中");
                return false;
            }
            if (!_activePeerId.HasValue)
            {
                Console.WriteLine("[Ctrl+V] 拒绝: 无活动会话");
                return false;
            }
            if (!ClipboardHasFileDrop())
            {
                Console.WriteLine("[Ctrl+V] 拒绝: 本机剪切板无文件");
                return false;
            }
            return true;
        }
        /// <summary>
        /// The same gate for a standalone window, which names its peer directly. The peer must be
        /// registered in _sessionMap instead of being the active one.
        /// </summary>
        public bool CanPasteFileToPeer(uint peerId)
        {
            if (_fileTransferring)
            {
                Console.WriteLine($"[独立窗口 Ctrl+V] 拒绝: 文件正在传输中");
                return false;
            }
            if (!_sessionMap.ContainsKey(peerId))
            {
                Console.WriteLine($"[独立窗口 Ctrl+V] 拒绝: 会话({peerId})不在映射");
                return false;
            }
            if (!ClipboardHasFileDrop())
            {
                Console.WriteLine($"[独立窗口 Ctrl+V] 拒绝: 本机剪切板无文件");
                return false;
            }
            return true;
        }
        public void PasteFileByCtrlV()
        {
            if (!_activePeerId.HasValue)
                return;
            // Passing a null owner makes PasteFileToPeer fall back to the main window as the
            // progress dialog owner.
            PasteFileToPeer(_activePeerId.Value, null);
        }
        public void PasteFileToPeer(uint peerId, Window owner)
        {
            // The owner is stored before the busy check; the transfer methods read
            // _pasteDialogOwner when they open their progress dialog.
            _pasteDialogOwner = owner ?? Application.Current.MainWindow;
            if (_fileTransferring)
            {
                Status = "已有文件正在传输，请稍候";
                return;
            }
            // Only clipboard entries that still exist as a file or a directory are kept. A
            // clipboard exception is swallowed and leaves the list empty, which ends in the "no
            // file" status.
            List<string> paths = new List<string>();
            try
            {
                if (Clipboard.ContainsFileDropList())
                {
                    foreach (string p in Clipboard.GetFileDropList())
                    {
                        if (!string.IsNullOrEmpty(p) && (File.Exists(p) || Directory.Exists(p)))
                            paths.Add(p);
                    }
                }
            }
            catch { }
            if (paths.Count == 0)
            {
                Status = "剪切板中没有文件，请先复制一个文件";
                return;
            }
            // 单个文件走快速路径（跳过文件浏览对话框）
            if (paths.Count == 1 && File.Exists(paths[0]))
            {
                StartFileTransferToCurrentDir(peerId, paths[0]);
                return;
            }
            // Several entries, or a single directory, take the list path, which expands
            // directories recursively and sends everything to the peer's current directory.
            StartFileTransferListToCurrentDir(peerId, paths);
        }
        /// <summary>
        /// Sends the clipboard files to every connected card at once. It is a member-only feature
        /// and shares the one-transfer-at-a-time flag with the single-peer paths.
        /// </summary>
        private void PasteFileToAll()
        {
            if (!EnsureVip()) return;
            _pasteDialogOwner = Application.Current.MainWindow;
            if (_fileTransferring)
            {
                Status = "已有文件正在传输，请稍候";
                return;
            }
            if (!LiveSessions.Any())
            {
                Status = "没有已连接的窗口";
                return;
            }
            List<string> filePaths = new List<string>();
            // Dispatcher.Invoke runs the clipboard read inline when already on the UI thread.
            // Entries are not checked for existence here; StartFileTransferMulti later drops paths
            // that are neither files nor directories.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (Clipboard.ContainsFileDropList())
                    {
                        foreach (string p in Clipboard.GetFileDropList())
                        {
                            if (!string.IsNullOrEmpty(p))
                                filePaths.Add(p);
                        }
                    }
                }
                catch { }
            });
            if (filePaths.Count == 0)
            {
                Status = "剪切板中没有文件，请先复制一个文件";
                return;
            }
            // A snapshot, so cards that connect or drop while the directory dialog is open do not
            // change the target list.
            List<ScreenSession> allSessions = LiveSessions.ToList();
            if (allSessions.Count == 0)
            {
                Status = "没有已连接的窗口";
                return;
            }
            // 弹出文件浏览对话框，允许用户选择目标目录
            ScreenSession firstTarget = allSessions[0];
            // The remote directory browser opens against the first connected card only, suggesting
            // the first clipboard entry's file name. The directory picked there becomes the save
            // path on every target.
            vmDialogFileBrowse vmFb = new vmDialogFileBrowse(_udpClient, firstTarget.PeerId, Path.GetFileName(filePaths[0]));
            DialogFileBrowseView dlgFb = new DialogFileBrowseView();
            dlgFb.DataContext = vmFb;
            dlgFb.Owner = Application.Current.MainWindow;
            dlgFb.ShowDialog();
            // An empty SelectedPath means the dialog was dismissed; when a choice was made, the
            // destination passed on is the dialog's CurrentPath.
            if (string.IsNullOrEmpty(vmFb.SelectedPath))
            {
                Status = "已取消文件传输";
                return;
            }
            StartFileTransferMulti(allSessions, filePaths, vmFb.CurrentPath);
        }
        /// <summary>
        /// The offline report is sent before the token and user are cleared, then the server logout
        /// runs. The saved password is removed from the app config so TryAutoLoginAsync finds
        /// nothing at the next start.
        /// </summary>
        private async void Logout()
        {
            ClientReporter.ReportOfflineSync();
            await UserApiService.LogoutAsync();
            Config.Token = null;
            Config.RefreshToken = null;
            Config.LoginUser = null;
            Config.IsAdmin = false; Utils.RemoveAppConfig("UserPwd");
            // Reset to null so UpdateLoginState's name comparison sees null against null after
            // logout and sends no online report.
            _lastReportUserName = null;
            UpdateLoginState();
            cmdLogout.RaiseCanExecuteChanged();
            cmdRecharge.RaiseCanExecuteChanged();
        }
        private void Recharge()
        {
            // Shows only a global notification; no request is made.
            Growl.InfoGlobal("充值功能即将开放，敬请期待");
        }
        private void OpenRegister()
        {
            try
            {
                // Opens the registration page under Config.WebApiUrl through the shell; any
                // failure, such as no handler for the URL, becomes an error notification.
                System.Diagnostics.Process.Start($"{Config.WebApiUrl}/register");
            }
            catch
            {
                Growl.ErrorGlobal("打开注册页面失败");
            }
        }
        private void OpenFindBack()
        {
            try
            {
                System.Diagnostics.Process.Start($"{Config.WebApiUrl}/forgot-password");
            }
            catch
            {
                Growl.ErrorGlobal("打开找回密码页面失败");
            }
        }
        private void OpenRecharge()
        {
            try
            {
                string url = $"{Config.WebApiUrl}/buy";
                // The token is escaped with Uri.EscapeDataString and added as access_token only
                // when one exists, so a logged-out user gets the bare purchase page.
                if (!string.IsNullOrWhiteSpace(Config.Token))
                    url += $"?access_token={Uri.EscapeDataString(Config.Token)}";
                System.Diagnostics.Process.Start(url);
            }
            catch
            {
                Growl.ErrorGlobal("打开充值页面失败");
            }
        }
        private void OpenWebsite()
        {
            try
            {
                System.Diagnostics.Process.Start("https://www.vendor-site.example");
            }
            catch
            {
                Growl.ErrorGlobal("打开官网失败");
            }
        }
        private void OpenAdmin()
        {
            try
            {
                // Without a token the site root opens with no query. With a token, admins get the
                // admin path plus is_admin=1 and everyone else gets the root, both carrying the
                // escaped token.
                string adminUrl = "https://www.vendor-site.example:7210/";
                if (!string.IsNullOrWhiteSpace(Config.Token))
                {
                    adminUrl = (Config.IsAdmin ? "https://www.vendor-site.example:7210/admin" : "https://www.vendor-site.example:7210/")
                               + $"?access_token={Uri.EscapeDataString(Config.Token)}";
                    if (Config.IsAdmin)
                        adminUrl += "&is_admin=1";
                }
                System.Diagnostics.Process.Start(adminUrl);
            }
            catch
            {
                Growl.ErrorGlobal("打开后台管理失败");
            }
        }
        /// <summary>
        /// Zero means the window count changed. Every wall peer that is not standalone, not paused
        /// and already has a known screen width gets its config resent, then visibility is
        /// rechecked so cards newly hidden or shown are paused or resumed. A non-zero id resends
        /// only that peer's config, unless it belongs to a standalone window.
        /// </summary>
        public void ApplyDynamicConfig(uint newPeerId)
        {
            if (newPeerId == 0)
            {
                // 窗口总数变化：需刷新可见性，ensurePaused peer 暂停/恢复
                foreach (var kv in _sessionMap)
                {
                    if (_standalonePeerIds.Contains(kv.Key)) continue;
                    if (_pausedPeerIds.Contains(kv.Key)) continue; // 已暂停，跳过
                    var s = kv.Value;
                    // A width of 0 means no frame has arrived yet. OnScreenFrame calls
                    // ApplyDynamicConfig for that peer once the first frame supplies the size.
                    if (s.ServerScreenWidth <= 0) continue;
                    SendConfigToPeer(kv.Key, s);
                }
                UpdateVisibilityStates();
            }
            else
            {
                if (_standalonePeerIds.Contains(newPeerId)) return; // 独立窗口不受影响
                if (_sessionMap.TryGetValue(newPeerId, out ScreenSession session))
                    SendConfigToPeer(newPeerId, session);
            }
        }
        /// <summary>
        /// Uses the single-column policy values with width and height 0, which selects the
        /// native-resolution channel. It does not write _lastPeerConfig, so the wall cache still
        /// holds the old key for this peer.
        /// </summary>
        public void SendStandaloneConfig(uint peerId)
        {
            int fps, quality;
            StreamConfigPolicy.GetConfigByColumns(1, out fps, out quality);
            // 独立窗口分辨率交给被控端根据实际窗口大小决定
            _udpClient.SendStreamModeConfig(peerId, 0, 0, fps, quality);
        }
        public void AddStandalonePeer(uint peerId)
        {
            // Standalone peers are skipped by the wall's config, visibility and resize passes.
            _standalonePeerIds.Add(peerId);
            _pausedPeerIds.Remove(peerId); // 独立窗口自行控制暂停状态
        }
        public void RemoveStandalonePeer(uint peerId)
        {
            _standalonePeerIds.Remove(peerId);
            // 卡片回到屏幕墙：恢复屏幕墙的推流参数（独立窗口发的原始分辨率参数不在缓存里）
            if (_sessionMap.TryGetValue(peerId, out var session)) SendConfigToPeer(peerId, session, force: true);
            UpdateVisibilityStates(); // 混合模式：刷新父界面可见性
        }
        /// <summary>
        /// Builds stream settings for a wall card and sends them unless unchanged. Example: 2
        /// columns, 3 cards, CellWidth 320 on a 1920x1080 peer gives a 320x180 scaled request. One
        /// column or a single card gives a 0x0 native request.
        /// </summary>
        private void SendConfigToPeer(uint peerId, ScreenSession session, bool force = false)
        {
            int fps, quality;
            StreamConfigPolicy.GetConfigByColumns(ArrangeColumns, out fps, out quality);
            // 父界面缩放分辨率：按卡片显示区尺寸
            int scalingWidth = (int)Math.Max(CellWidth, 64);
            int scalingHeight = (int)Math.Max(ImageHeight, 36);
            // 原始分辨率通道：服务端实际屏幕分辨率
            int nativeWidth = session.ServerScreenWidth > 0 ? session.ServerScreenWidth : 1920;
            int nativeHeight = session.ServerScreenHeight > 0 ? session.ServerScreenHeight : 1080;
            // 重要：当 列数<=1 或 控件比服务端原始分辨率还大时，必须走
            //   原始分辨率通道（scalingWidth=0, scalingHeight=0），
            // 否则被控端会把内容"压"成更小的一份，看到的视图就不是原始缩放下的视图（看起来像被压缩过一样）。
            bool useNative = ArrangeColumns <= 1
                || Sessions.Count <= 1
                || scalingWidth >= nativeWidth
                || scalingHeight >= nativeHeight;
            int reqW = useNative ? 0 : scalingWidth;
            int reqH = useNative ? 0 : scalingHeight;
            // 配置未变化时跳过发送（避免窗口"小幅变化触发重缩放"这种高频无效请求）
            string configKey = reqW + "|" + reqH + "|" + fps + "|" + quality;
            if (!force && _lastPeerConfig.TryGetValue(peerId, out string lastKey) && lastKey == configKey)
                return;
            // The cache is written before sending and the send result is not checked, so the same
            // settings are not retried until the key changes or force is passed.
            _lastPeerConfig[peerId] = configKey;
            if (useNative)
            {
                Console.WriteLine($"peerId={peerId} 发送原始分辨率 {nativeWidth}x{nativeHeight}, fps={fps}, quality={quality}");
                _udpClient.SendStreamModeConfig(peerId, 0, 0, fps, quality);
            }
            else
            {
                Console.WriteLine($"peerId={peerId} 发送缩放分辨率 {scalingWidth}x{scalingHeight}, fps={fps}, quality={quality}");
                _udpClient.SendStreamModeConfig(peerId, scalingWidth, scalingHeight, fps, quality);
            }
        }
        /// <summary>
        /// Called by the debounce timer after a resize. It applies the same filter as
        /// ApplyDynamicConfig(0) but leaves visibility to RecalcCellSize.
        /// </summary>
        private void ReapplyStreamConfigToVisible()
        {
            // 窗口变化后重发所有可见 peer 的配置
            foreach (var kv in _sessionMap)
            {
                if (_standalonePeerIds.Contains(kv.Key)) continue;
                if (_pausedPeerIds.Contains(kv.Key)) continue;
                var s = kv.Value;
                if (s.ServerScreenWidth <= 0) continue;
                SendConfigToPeer(kv.Key, s);
            }
        }
        /// <summary>
        /// Debounced resend after a layout change. Example: last size 320x180, new size 323x181,
        /// both within 4 px, so nothing happens; new size 330x186 is stored and the timer restarts.
        /// The stored size starts at -1, so the first call always passes.
        /// </summary>
        private void ScheduleReapplyConfig()
        {
            // 计算当前窗口的实际控件尺寸
            int curW = (int)Math.Max(CellWidth, 64);
            int curH = (int)Math.Max(ImageHeight, 36);
            // 仅当控件尺寸变化超过阈值（4px）时才重发，否则认为是无关紧要的小幅波动
            if (Math.Abs(curW - _lastResizeW) <= 4 &&
                Math.Abs(curH - _lastResizeH) <= 4)
                return;
            _lastResizeW = curW;
            _lastResizeH = curH;
            // The timer is created once. Stop then Start restarts its 300 ms countdown on every
            // accepted change, so a continuous resize leads to a single resend 300 ms after the
            // last change.
            if (_resizeConfigTimer == null)
            {
                _resizeConfigTimer = new DispatcherTimer();
                _resizeConfigTimer.Interval = TimeSpan.FromMilliseconds(300);
                _resizeConfigTimer.Tick += (s, e2) =>
                {
                    _resizeConfigTimer.Stop();
                    ReapplyStreamConfigToVisible();
                };
            }
            _resizeConfigTimer.Stop();
            _resizeConfigTimer.Start();
        }
        public void SendMouseMove(uint peerId, int serverX, int serverY)
        {
            // Ticks are 100 ns units, so dividing by 10,000 gives milliseconds. The throttle is
            // shared by all peers, and a move arriving within 16 ms of the last accepted one is
            // dropped, not queued.
            long nowMs = DateTime.UtcNow.Ticks / 10000;
            if (nowMs - _lastMouseMoveMs < MOUSE_MOVE_THROTTLE_MS)
                return;
            _lastMouseMoveMs = nowMs;
            // In sync-input mode the move goes to every peer through the coalescing sender instead
            // of straight to this peer.
            if (_isSyncInput)
            {
                SendMouseMoveSync(serverX, serverY);
                return;
            }
            _udpClient.SendMouseEvent(peerId, MouseAction.Move, MouseButton.Left, serverX, serverY, 0);
        }
        /// <summary>
        /// Callers only overwrite the pending coordinates. The first caller to swap _isMouseSending
        /// from 0 to 1 starts the worker, and later callers return once their values are stored.
        /// </summary>
        private void SendMouseMoveSync(int x, int y)
        {
            _pendingMouseX = x;
            _pendingMouseY = y;
            if (Interlocked.Exchange(ref _isMouseSending, 1) != 0)
                return;
            Task.Run(() =>
            {
                // lastX and lastY start as the coordinates of the call that launched the worker
                // and fill in whichever coordinate was already taken.
                int lastX = x, lastY = y;
                try
                {
                    while (true)
                    {
                        // Each coordinate is taken and replaced with int.MinValue. When both come
                        // back as int.MinValue, no newer position arrived since the last send and
                        // the worker exits.
                        int px = Interlocked.Exchange(ref _pendingMouseX, int.MinValue);
                        int py = Interlocked.Exchange(ref _pendingMouseY, int.MinValue);
                        if (px == int.MinValue && py == int.MinValue)
                            return;
                        // 调用方只写了一个坐标时，另一个沿用上次发出的值
                        if (px == int.MinValue) px = lastX;
                        if (py == int.MinValue) py = lastY;
                        lastX = px; lastY = py;
                        _udpClient.SendMouseEventToAll(MouseAction.Move, MouseButton.Left, px, py, 0);
                        // A 1 ms pause between broadcasts gives callers time to write newer
                        // coordinates, so quick moves are merged into fewer packets.
                        Thread.Sleep(1);
                    }
                }
                finally
                {
                    // Runs even if a send throws, so the flag returns to 0 and a later move can
                    // start a new worker.
                    Interlocked.Exchange(ref _isMouseSending, 0);
                }
            });
        }
        /// <summary>
        /// Button, up and wheel events follow the same routing as moves but are neither throttled
        /// nor coalesced; in sync-input mode they go to all peers with the same coordinates.
        /// </summary>
        public void SendMouseDown(uint peerId, MouseButton button, int serverX, int serverY)
        {
            if (_isSyncInput)
            {
                _udpClient.SendMouseEventToAll(MouseAction.Down, button, serverX, serverY, 0);
                return;
            }
            _udpClient.SendMouseEvent(peerId, MouseAction.Down, button, serverX, serverY, 0);
        }
        public void SendMouseUp(uint peerId, MouseButton button, int serverX, int serverY)
        {
            if (_isSyncInput)
            {
                _udpClient.SendMouseEventToAll(MouseAction.Up, button, serverX, serverY, 0);
                return;
            }
            _udpClient.SendMouseEvent(peerId, MouseAction.Up, button, serverX, serverY, 0);
        }
        public void SendMouseWheel(uint peerId, int serverX, int serverY, int delta)
        {
            if (_isSyncInput)
            {
                _udpClient.SendMouseEventToAll(MouseAction.Wheel, MouseButton.Left, serverX, serverY, delta);
                return;
            }
            _udpClient.SendMouseEvent(peerId, MouseAction.Wheel, MouseButton.Left, serverX, serverY, delta);
        }
        /// <summary>
        /// Keyboard events take no peer id. They go to every peer in sync-input mode and otherwise
        /// to the active peer, and are dropped when no peer is active.
        /// </summary>
        public void SendKeyDown(int keyCode, int scanCode, int flags)
        {
            if (_isSyncInput)
            {
                _udpClient.SendKeyboardEventToAll(KeyboardAction.KeyDown, keyCode, scanCode, flags, null);
                return;
            }
            if (_activePeerId.HasValue)
                _udpClient.SendKeyboardEvent(_activePeerId.Value, KeyboardAction.KeyDown, keyCode, scanCode, flags, null);
        }
        public void SendKeyUp(int keyCode, int scanCode, int flags)
        {
            if (_isSyncInput)
            {
                _udpClient.SendKeyboardEventToAll(KeyboardAction.KeyUp, keyCode, scanCode, flags, null);
                return;
            }
            if (_activePeerId.HasValue)
                _udpClient.SendKeyboardEvent(_activePeerId.Value, KeyboardAction.KeyUp, keyCode, scanCode, flags, null);
        }
        public void SendTextInput(string text)
        {
            if (_isSyncInput)
            {
                _udpClient.SendKeyboardEventToAll(KeyboardAction.TextInput, 0, 0, 0, text);
                return;
            }
            if (_activePeerId.HasValue)
                _udpClient.SendKeyboardEvent(_activePeerId.Value, KeyboardAction.TextInput, 0, 0, 0, text);
        }
        /// <summary>
        /// Member-only. The action is mapped to a display name for the status text, and any other
        /// enum value returns without sending anything.
        /// </summary>
        public void SendPowerControl(uint peerId, PowerAction action)
        {
            if (!EnsureVip()) return;
            string actionName;
            switch (action)
            {
                case PowerAction.Restart:
                    actionName = "重启";
                    break;
                case PowerAction.Logoff:
                    actionName = "注销";
                    break;
                case PowerAction.Shutdown:
                    actionName = "关机";
                    break;
                default:
                    return;
            }
            bool ok = _udpClient.SendPowerControl(peerId, action);
            Status = ok ? "已发送" + actionName + "请求" : actionName + "请求发送失败";
        }
        /// <summary>
        /// Works on a snapshot of connected cards and reports successful sends against targets.
        /// Example: one of four sends fails, so the status shows 3/4.
        /// </summary>
        public void PowerControlAll(PowerAction action, string actionName)
        {
            if (!EnsureVip()) return;
            if (!LiveSessions.Any()) return;
            List<ScreenSession> targets = LiveSessions.ToList();
            int sent = 0;
            foreach (ScreenSession s in targets)
            {
                if (_udpClient.SendPowerControl(s.PeerId, action))
                    sent++;
            }
            Status = $"已向 {sent}/{targets.Count} 个窗口发送{actionName}请求";
        }
        /// <summary>
        /// Modal confirmation owned by _view; the view model's Close event closes the dialog, and
        /// the action runs only when Result is true.
        /// </summary>
        private void PowerControlAllWithConfirm(PowerAction action, string actionName)
        {
            if (!EnsureVip()) return;
            if (!LiveSessions.Any()) return;
            vmDialogConfirmed vm = new vmDialogConfirmed { Message = $"确定要对所有 {LiveSessions.Count()} 个已连接窗口执行「{actionName}」操作吗？" };
            var dlg = new DialogConfirmedView { DataContext = vm, Owner = _view };
            vm.Close += () => dlg.Close();
            dlg.ShowDialog();
            if (!vm.Result) return;
            PowerControlAll(action, actionName);
        }
        private void PowerControlWithConfirm(ScreenSession session, PowerAction action, string actionName)
        {
            if (!EnsureVip()) return;
            // Cards that are null or already disconnected return silently, before any dialog
            // appears.
            if (session == null || !session.IsConnected) return;
            vmDialogConfirmed vm = new vmDialogConfirmed { Message = "确定要对 " + session.IpAddress + " 执行「" + actionName + "」操作吗？" };
            var dlg = new DialogConfirmedView { DataContext = vm, Owner = _view };
            vm.Close += () => dlg.Close();
            dlg.ShowDialog();
            if (!vm.Result) return;
            SendPowerControl(session.PeerId, action);
        }
        /// <summary>
        /// Returns the first connected card with that IP; a disconnected card with the same IP is
        /// ignored.
        /// </summary>
        public ScreenSession FindSessionByIp(string ip)
        {
            return Sessions.FirstOrDefault(s => s.IpAddress == ip && s.IsConnected);
        }
        /// <summary>
        /// CanExecute for the tree's power commands: the selected server must have a connected card
        /// on the wall.
        /// </summary>
        private bool SelectedServerConnected()
        {
            ServerInfo server = selectedItem as ServerInfo;
            return server != null && FindSessionByIp(server.Ip) != null;
        }
        private void PowerControlSelected(PowerAction action, string actionName)
        {
            ServerInfo server = selectedItem as ServerInfo;
            if (server == null) return;
            ScreenSession session = FindSessionByIp(server.Ip);
            if (session == null)
            {
                Status = $"[错误] {server.Ip} 未连接，无法发送{actionName}指令";
                return;
            }
            PowerControlWithConfirm(session, action, actionName);
        }
        /// <summary>
        /// The button passes itself as the command parameter; its own context menu opens directly
        /// below it.
        /// </summary>
        private void MoreOpenScreen(object parameter)
        {
            var btn = parameter as Button;
            if (btn == null) return;
            var menu = btn.ContextMenu;
            if (menu == null) return;
            menu.PlacementTarget = btn;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
        /// <summary>
        /// Recomputes the card width from the scroll viewer and notifies the bindings. Example:
        /// available width 1000, available height 600, 2 columns and 3 cards give 2 rows. Width
        /// 1000/2 − 4 = 496 is capped by height to (300 − 34) × 16/9 ≈ 472.9, which is above the
        /// lower bound of 1004/3 − 4 ≈ 330.7 and the 192 floor.
        /// </summary>
        public void RecalcCellSize()
        {
            var sv = _view.FindName("ScreenScrollViewer") as ScrollViewer;
            if (sv == null) return;
            // Subtracts 4 px of padding and the system vertical scroll bar width, so adding a row
            // never makes the cells reflow wider than the viewport.
            double availW = sv.ActualWidth - 4 - SystemParameters.VerticalScrollBarWidth; // 留出竖向滚动条
            double availH = sv.ActualHeight - 4;
            // Returns before layout has given the viewer a real size, keeping the previous width.
            if (availW <= 10 || availH <= 10) return;
            // Any column count below 1 is treated as 2.
            int columns = ArrangeColumns < 1 ? 2 : ArrangeColumns;
            int rows = Math.Max(1, (Sessions.Count + columns - 1) / columns);
            double cellWidth = availW / columns - 4;
            // When there are no more rows than columns, the width is also limited so all rows fit
            // the height: each card needs 34 px for its info strip plus a 16:9 image.
            if (rows <= columns)
            {
                double heightBasedWidth = (availH / rows - 34) * 16.0 / 9.0;
                cellWidth = Math.Min(cellWidth, heightBasedWidth);
            }
            const double pad = 4;
            // Lower bound: a card is never narrower than it would be with one more column, and
            // never below 192.
            double minWidthCap = (availW + pad) / (columns + 1) - pad;
            if (cellWidth < minWidthCap) cellWidth = minWidthCap;
            if (cellWidth < 192) cellWidth = 192;
            _cellWidth = cellWidth;
            RaisePropertyChanged(() => CellWidth);
            RaisePropertyChanged(() => CellHeight);
            RaisePropertyChanged(() => ImageHeight);
            // Posted at Loaded priority so the visibility check runs after the new sizes are laid
            // out.
            Dispatcher.CurrentDispatcher.BeginInvoke(
                new Action(UpdateVisibilityStates), DispatcherPriority.Loaded);
            ScheduleReapplyConfig();
        }
        public void ApplyAutoArrange()
        {
            // With auto arrange off the current column count and cell size stay as they are.
            if (!IsAutoArrange) return;
            ArrangeColumns = AutoArrangeColumns();
            RecalcCellSize();
        }
        /// <summary>
        /// Tries 1 to 10 columns and scores each layout. Example: 4 cards, width 1000, height 600.
        /// One column needs 4 rows of about 594 px and does not fit; two columns give cells of
        /// about 472.9 and a height of exactly 600, which fits; three fit with 329.3. Two columns
        /// win as the widest fitting layout.
        /// </summary>
        public int AutoArrangeColumns()
        {
            var sv = _view.FindName("ScreenScrollViewer") as ScrollViewer;
            // Before the window is built, the current column count is kept if valid, else 2.
            if (sv == null) return ArrangeColumns >= 1 ? ArrangeColumns : 2;
            double availW = sv.ActualWidth - 4 - SystemParameters.VerticalScrollBarWidth; // 留出竖向滚动条
            double availH = sv.ActualHeight - 4;
            if (availW <= 10 || availH <= 10) return 2;
            int total = Sessions.Count;
            if (total <= 0) return 2;
            const double pad = 4;
            const double infoHeight = 34;
            const double aspect = 16.0 / 9.0;
            int bestColumns = 2;
            // Indexed by column count 1 to 10; index 0 is unused.
            bool[] fitAll = new bool[11];
            double[] cellWidths = new double[11];
            bool anyFit = false;
            for (int columns = 1; columns <= 10; columns++)
            {
                int rows = Math.Max(1, (total + columns - 1) / columns);
                double cellWidth = availW / columns - pad;
                if (rows <= columns)
                {
                    double heightBased = (availH / rows - infoHeight) * aspect;
                    cellWidth = Math.Min(cellWidth, heightBased);
                }
                double minWidthCap = (availW + pad) / (columns + 1) - pad;
                if (cellWidth < minWidthCap) cellWidth = minWidthCap;
                cellWidth = Math.Max(cellWidth, 192);
                double cellHeight = cellWidth * 9.0 / 16.0 + infoHeight;
                double totalHeight = rows * cellHeight;
                cellWidths[columns] = cellWidth;
                // A 0.5 px tolerance absorbs rounding, so a layout that exactly fills the height,
                // as in the two-column example, counts as fitting.
                fitAll[columns] = totalHeight <= availH + 0.5;
                if (fitAll[columns]) anyFit = true;
            }
            double bestScore = -1;
            for (int columns = 1; columns <= 10; columns++)
            {
                double cw = cellWidths[columns];
                double score;
                if (anyFit)
                {
                    // The 1e9 offset ranks any fitting layout above any layout that doesn't fit,
                    // and among fitting layouts the widest card wins.
                    score = fitAll[columns] ? (1e9 + cw) : (-1e9 + cw);
                }
                else
                {
                    // When nothing fits, the score is how many cards are fully visible at once:
                    // columns times whole rows in the viewport, times 1e6, with width as the
                    // tie-break. Example: 3 columns with 2 visible rows score 6e6 plus the width.
                    double ch = cw * 9.0 / 16.0 + infoHeight;
                    int rowsPer = Math.Max(1, (int)(availH / ch));
                    score = columns * rowsPer * 1e6 + cw;
                }
                // Strict comparison: on equal scores the smaller column count found first is kept.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestColumns = columns;
                }
            }
            return bestColumns;
        }
        private DispatcherTimer _resizeConfigTimer;
        public double CellWidth => _cellWidth;
        /// <summary>
        /// Adds 30 px for the card's info area to the 16:9 image height; for a 320 px card,
        /// ImageHeight is 180 and CellHeight 210.
        /// </summary>
        public double CellHeight => _cellWidth * 9.0 / 16.0 + 30;
        public double ImageHeight => _cellWidth * 9.0 / 16.0;
        public string LoginUserName { get => _LoginUserName; set { _LoginUserName = value; RaisePropertyChanged(() => LoginUserName); } }
        private string _LoginUserName;
        public string EndAt { get => _EndAt; set { _EndAt = value; RaisePropertyChanged(() => EndAt); } }
        private string _EndAt;
        public bool IsVip { get => _IsVip; set { _IsVip = value; RaisePropertyChanged(() => IsVip); } }
        private bool _IsVip;
        public ObservableCollection<ServerGroup> obsServerGroup { get => _obsServerGroup; set { _obsServerGroup = value; RaisePropertyChanged(() => obsServerGroup); } }
        private ObservableCollection<ServerGroup> _obsServerGroup;
        /// <summary>
        /// The setter refreshes the commands whose CanExecute reads the selection, so tree buttons
        /// enable and disable as the user clicks.
        /// </summary>
        public object selectedItem
        {
            get => _selectedItem;
            set
            {
                _selectedItem = value;
                RaisePropertyChanged(() => selectedItem);
                cmdConnect?.RaiseCanExecuteChanged();
                cmdConnectGroup?.RaiseCanExecuteChanged();
                cmdEditGroup?.RaiseCanExecuteChanged();
                cmdDelete?.RaiseCanExecuteChanged();
            }
        }
        private object _selectedItem;
        public ServerGroup clickedParentGroup { get; set; }
        public ObservableCollection<ScreenSession> Sessions { get; set; }
        /// <summary>
        /// Raises the size notifications as well, although _cellWidth itself changes only when
        /// RecalcCellSize runs.
        /// </summary>
        public int ArrangeColumns { get => _arrangeColumns; set { _arrangeColumns = value; RaisePropertyChanged(() => ArrangeColumns); RaisePropertyChanged(() => CellWidth); RaisePropertyChanged(() => CellHeight); RaisePropertyChanged(() => ImageHeight); } }
        private bool _isLeftPanelCollapsed;
        public bool IsLeftPanelCollapsed { get => _isLeftPanelCollapsed; set { _isLeftPanelCollapsed = value; RaisePropertyChanged(() => IsLeftPanelCollapsed); } }
        private string _status = "";
        /// <summary>
        /// The status dot is updated synchronously on the view's dispatcher, so the setter can be
        /// called from transfer worker threads; the dot shows only when the status text is
        /// non-empty.
        /// </summary>
        public string Status { get => _status; set { _status = value; if (_view != null) { var viewDispatcher = _view.Dispatcher; if (viewDispatcher.CheckAccess()) UpdateStatusDot(); else viewDispatcher.Invoke(UpdateStatusDot); } RaisePropertyChanged(() => Status); } }
        /// <summary>
        /// Collapses the status dot when the status is empty and shows it otherwise; the element is
        /// found by name on each call.
        /// </summary>
        private void UpdateStatusDot() { var dot = _view?.FindName("statusDot") as Border; if (dot != null) dot.Visibility = String.IsNullOrEmpty(_status) ? Visibility.Collapsed : Visibility.Visible; }
        /// <summary>
        /// Start at -1 so the first ScheduleReapplyConfig call always passes the 4 px threshold.
        /// </summary>
        private int _lastResizeW = -1, _lastResizeH = -1;
        /// <summary>
        /// Last config key sent per peer, read and written by SendConfigToPeer.
        /// </summary>
        private readonly Dictionary<uint, string> _lastPeerConfig = new Dictionary<uint, string>();

        /// <summary>
        /// Full addresses that the peer rejected or approved. They are filled from network
        /// callbacks and consumed on the UI thread by the disconnect handler, so each access is
        /// under a lock on the set.
        /// </summary>
        private readonly HashSet<string> _rejectedAddresses = new HashSet<string>();
        private readonly HashSet<string> _approvedAddresses = new HashSet<string>();
        /// <summary>
        /// True while a card is active, meaning keyboard input has a target outside sync-input
        /// mode.
        /// </summary>
        public bool HasActiveSession => _activePeerId.HasValue;
        private bool _isSyncInput;
        /// <summary>
        /// Turning sync input on needs an active, unexpired membership. Otherwise the field is
        /// forced back to false and the change is raised anyway, so a bound toggle shows unchecked
        /// again.
        /// </summary>
        public bool IsSyncInput
        {
            get => _isSyncInput;
            set
            {

                if (value)
                {
                    if (Config.LoginUser == null || !Config.LoginUser.IsActive || Config.LoginUser.EndAt <= DateTime.Now)
                    {
                        Growl.InfoGlobal("该功能为会员专属功能，请先开通或续费会员后再试");
                        _isSyncInput = false;
                        RaisePropertyChanged(() => IsSyncInput);
                        return;
                    }
                }
                _isSyncInput = value;
                RaisePropertyChanged(() => IsSyncInput);
            }
        }
        /// <summary>
        /// Same membership rule as the IsSyncInput setter: a logged-in user, active, whose end date
        /// is still in the future.
        /// </summary>
        private bool IsVipActive => Config.LoginUser != null && Config.LoginUser.IsActive && Config.LoginUser.EndAt > DateTime.Now;
        /// <summary>
        /// Members have no limit. Others get their MaxConcurrent when positive, or 2 when it is 0
        /// or no user is logged in. Example: a non-member with MaxConcurrent 5 may keep 5 connected
        /// cards.
        /// </summary>
        private int ConnectionLimit => IsVipActive ? int.MaxValue
            : (Config.LoginUser?.MaxConcurrent > 0 ? Config.LoginUser.MaxConcurrent : 2);
        private bool CanStartConnection()
        {
            // Counts only cards already connected; connections requested but not yet reported do
            // not count.
            if (LiveSessions.Count() >= ConnectionLimit) { TipConnectLimit(); return false; }
            return true;
        }
        private void TipConnectLimit()
        {
            Growl.InfoGlobal("连接数量受限，升级会员后可无限连接");
        }
        /// <summary>
        /// Gate for member-only actions: shows a notification and returns false when membership is
        /// missing or expired.
        /// </summary>
        private bool EnsureVip() { if (IsVipActive) return true; Growl.InfoGlobal("该功能为会员专属，请先开通或续费会员后再试"); return false; }
        /// <summary>
        /// AllowRemoteLocalhost stays false until the server config returns true; _localIpSet is
        /// built once per process when the class is first used.
        /// </summary>
        private static volatile bool AllowRemoteLocalhost = false; private static readonly HashSet<string> _localIpSet = BuildLocalIpSet(); public RelayCommand cmdLogin { get; private set; }
        public RelayCommand cmdAddGroup { get; private set; }
        public RelayCommand cmdConnectGroup { get; private set; }
        public RelayCommand cmdConnect { get; private set; }
        public RelayCommand<ScreenSession> cmdStandalone { get; private set; }
        public RelayCommand<ScreenSession> cmdDisconnectSession { get; private set; }
        public RelayCommand<ScreenSession> cmdCloseSession { get; private set; }
        public RelayCommand cmdConnectAll { get; private set; }
        public RelayCommand cmdDisconnectWall { get; private set; }
        public RelayCommand<ScreenSession> cmdConnectSession { get; private set; }
        public RelayCommand<ScreenSession> cmdRestartSession { get; private set; }
        public RelayCommand<ScreenSession> cmdLogoffSession { get; private set; }
        public RelayCommand<ScreenSession> cmdShutdownSession { get; private set; }
        public RelayCommand<ScreenSession> cmdWakeSession { get; private set; }
        public RelayCommand<object> cmdMoreOpenScreen { get; private set; }
        public RelayCommand cmdPasteFileAll { get; private set; }
        public RelayCommand cmdRestartAll { get; private set; }
        public RelayCommand cmdLogoffAll { get; private set; }
        public RelayCommand cmdShutdownAll { get; private set; }
        public RelayCommand cmdWakeAll { get; private set; }
        public RelayCommand cmdClearWall { get; private set; }
        public RelayCommand cmdEditGroup { get; private set; }
        public RelayCommand cmdRemark { get; private set; }
        public RelayCommand cmdDelete { get; private set; }
        public RelayCommand cmdWake { get; private set; }
        public RelayCommand cmdRestart { get; private set; }
        public RelayCommand cmdLogoff { get; private set; }
        public RelayCommand cmdShutdown { get; private set; }
        public RelayCommand<string> cmdOpenLoginView { get; private set; }
        public RelayCommand cmdOpenRegister { get; private set; }
        public RelayCommand cmdOpenFindBack { get; private set; }
        public RelayCommand cmdOpenRecharge { get; private set; }
        public RelayCommand cmdLogout { get; private set; }
        public RelayCommand cmdRecharge { get; private set; }
        public RelayCommand cmdWebsite { get; private set; }
        public RelayCommand cmdAdmin { get; private set; }
        public RelayCommand cmdCheckUpdate { get; private set; }
        public RelayCommand cmdMoreAll { get; private set; }
        public RelayCommand cmdToggleLeft { get; private set; }
        /// <summary>
        /// All commands, collections, the UdpClient and the timers are created in Init during
        /// construction, so bindings see them immediately.
        /// </summary>
        public vmMain(Window view)
        {
            _view = view;
            Init();
        }
        private void Login()
        {
            // RefreshUserStatus is not awaited, so the menu reflects the login state at the moment
            // of the click.
            if (!string.IsNullOrEmpty(Config.Token))
                RefreshUserStatus();
            Button btnLogin = _view.FindName("btnLogin") as Button;
            if (btnLogin != null && btnLogin.ContextMenu != null)
            {
                // The login and password-recovery items are always shown; logout is shown only
                // when a user is logged in.
                bool isLoggedIn = Config.LoginUser != null;
                MenuItem miLogin = _view.FindName("miLogin") as MenuItem;
                if (miLogin != null)
                    miLogin.Visibility = Visibility.Visible;
                MenuItem miLogout = _view.FindName("miLogout") as MenuItem;
                if (miLogout != null)
                    miLogout.Visibility = isLoggedIn ? Visibility.Visible : Visibility.Collapsed;
                MenuItem miFindBack = _view.FindName("miFindBack") as MenuItem;
                if (miFindBack != null)
                    miFindBack.Visibility = Visibility.Visible;
                // Opens the button's own context menu just below it.
                btnLogin.ContextMenu.PlacementTarget = btnLogin;
                btnLogin.ContextMenu.Placement = PlacementMode.Bottom;
                btnLogin.ContextMenu.HorizontalOffset = 0;
                btnLogin.ContextMenu.VerticalOffset = 1;
                btnLogin.ContextMenu.IsOpen = true;
            }
        }
        private void AddGroup()
        {

            vmDialogEdit vm = new vmDialogEdit { txtTitle = "添加分组", txtContent = "" };
            var dlg = new DialogEditView { DataContext = vm, Owner = Application.Current.MainWindow };
            vm.Close += () => dlg.Close();
            dlg.ShowDialog();
            if (vm.Result == "OK" && !string.IsNullOrWhiteSpace(vm.txtContent))
            {
                string groupName = vm.txtContent.Trim();
                // Inserting at index 1 keeps the all-computers group, added first in Init, at the
                // top; a new group goes to index 0 only when the list is empty.
                int insertIdx = obsServerGroup.Count > 0 ? 1 : 0;
                // The id is a new GUID in the 32-digit "N" format, without hyphens.
                obsServerGroup.Insert(insertIdx, new ServerGroup { Id = Guid.NewGuid().ToString("N"), GroupName = groupName });
                GroupHelper.Save(obsServerGroup);
            }
        }
        private void EditRemark()
        {
            var s = selectedItem as ServerInfo;
            if (s == null) return;
            vmDialogEdit vm = new vmDialogEdit { txtTitle = "主机备注", txtContent = s.Remark };
            var dlg = new DialogEditView { DataContext = vm, Owner = Application.Current.MainWindow };
            vm.Close += () => dlg.Close();
            dlg.ShowDialog();
            if (vm.Result == "OK")
            {
                // A blank remark is stored as null. The new remark is copied to every wall card
                // with the same IP, then the groups are saved.
                s.Remark = string.IsNullOrWhiteSpace(vm.txtContent) ? null : vm.txtContent.Trim();
                // 直接匹配连接后的 session
                foreach (var session in Sessions)
                {
                    if (session.IpAddress == s.Ip)
                        session.Remark = s.Remark;
                }
                GroupHelper.Save(obsServerGroup);
            }
        }
        /// <summary>
        /// Member-only wake of the selected tree server. It needs a MAC address, and SendWakeOnLan
        /// returns how many packets went out.
        /// </summary>
        private void Wake()
        {
            if (!EnsureVip()) return;
            ServerInfo server = selectedItem as ServerInfo;
            if (server == null) return;
            if (string.IsNullOrWhiteSpace(server.Mac))
            {
                Status = $"[错误] {server.Ip} 没有 MAC 地址，无法远程开机";
                return;
            }
            try
            {
                int sent = WakeOnLan.SendWakeOnLan(server.Mac, server.Ip);
                if (sent > 0)
                {
                    // The wake state starts on the tree entry and on the first wall card with the
                    // same IP, compared case-insensitively.
                    server.BeginWake(120);
                    Sessions.FirstOrDefault(s => string.Equals(s.IpAddress, server.Ip, StringComparison.OrdinalIgnoreCase))
                            ?.BeginWake(120);
                    Status = $"已向 {server.Ip} 发送远程开机指令";
                }
                else
                {
                    Status = $"[错误] 向 {server.Ip} 发送远程开机指令失败";
                }
            }
            catch (Exception ex)
            {
                Status = $"[错误] 远程开机失败: {ex.Message}";
            }
        }
        /// <summary>
        /// Wake from a wall card. The MAC comes from the group tree, since cards don't store one;
        /// the tree entry also starts its wake state when found.
        /// </summary>
        private void WakeSession(ScreenSession session)
        {
            if (!EnsureVip()) return;
            if (session == null) return;
            string mac = FindMacByIp(session.IpAddress);
            if (string.IsNullOrWhiteSpace(mac))
            {
                Status = $"[错误] {session.IpAddress} 没有 MAC 地址，无法远程开机";
                return;
            }
            ServerInfo server = FindServerByIp(session.IpAddress);
            try
            {
                int sent = WakeOnLan.SendWakeOnLan(mac, session.IpAddress);
                if (sent > 0)
                {
                    server?.BeginWake(120);
                    session.BeginWake(120);
                    Status = $"已向 {session.IpAddress} 发送远程开机指令";
                }
                else
                {
                    Status = $"[错误] 向 {session.IpAddress} 发送远程开机指令失败";
                }
            }
            catch (Exception ex)
            {
                Status = $"[错误] 远程开机失败: {ex.Message}";
            }
        }
        /// <summary>
        /// First device in any group with exactly this IP; null for blank input or no match.
        /// </summary>
        private ServerInfo FindServerByIp(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return null;
            foreach (ServerGroup g in obsServerGroup)
            {
                foreach (ServerInfo d in g.Devices)
                {
                    if (d.Ip == ip) return d;
                }
            }
            return null;
        }
        /// <summary>
        /// Same search as FindServerByIp, returning the MAC, which may itself be null or empty.
        /// </summary>
        private string FindMacByIp(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return null;
            foreach (ServerGroup g in obsServerGroup)
            {
                foreach (ServerInfo d in g.Devices)
                {
                    if (d.Ip == ip) return d.Mac;
                }
            }
            return null;
        }
        /// <summary>
        /// A card can be woken only when it is neither online nor connected.
        /// </summary>
        private static bool SessionCanWake(ScreenSession s)
        {
            return s != null && !s.IsOnline && !s.IsConnected;
        }
        /// <summary>
        /// Wakes every wakeable card. Cards without a known MAC are skipped and listed in the
        /// status, and the status counts only cards whose send succeeded.
        /// </summary>
        private void WakeAll()
        {
            if (!EnsureVip()) return;
            List<ScreenSession> wakeList = Sessions.Where(s => SessionCanWake(s)).ToList();
            if (wakeList.Count == 0)
            {
                return;
            }
            int sentCount = 0;
            List<string> missing = new List<string>();
            try
            {
                foreach (ScreenSession session in wakeList)
                {
                    string mac = FindMacByIp(session.IpAddress);
                    if (string.IsNullOrWhiteSpace(mac))
                    {
                        missing.Add(session.IpAddress);
                        continue;
                    }
                    ServerInfo server = FindServerByIp(session.IpAddress);
                    if (WakeOnLan.SendWakeOnLan(mac, session.IpAddress) > 0)
                    {
                        sentCount++;
                        server?.BeginWake(120);
                        session.BeginWake(120);
                    }
                }
                // Example: two sent and one skipped gives a status of two machines woken followed
                // by a note of one skipped address.
                string skipText = missing.Count > 0 ? $"。无 MAC 跳过 {missing.Count} 台（{string.Join(",", missing)}）" : "";
                Status = sentCount > 0 ? $"已向 {sentCount} 台机器发送远程开机指令{skipText}" : $"[错误] 远程开机失败{skipText}";
            }
            catch (Exception ex)
            {
                Status = $"[错误] 批量远程开机失败: {ex.Message}";
            }
        }
        private void EditGroup()
        {
            // Renames the selected group; a blank entry keeps the old name.
            ServerGroup g = selectedItem as ServerGroup;
            if (g == null) return;
            vmDialogEdit vm = new vmDialogEdit { txtTitle = "编辑组名", txtContent = g.GroupName };
            var dlg = new DialogEditView { DataContext = vm, Owner = Application.Current.MainWindow };
            vm.Close += () => dlg.Close();
            dlg.ShowDialog();
            if (vm.Result == "OK" && !string.IsNullOrWhiteSpace(vm.txtContent))
            {
                g.GroupName = vm.txtContent.Trim();
                GroupHelper.Save(obsServerGroup);
            }
        }
        private void Delete()
        {
            // 多选批量删除
            ServerInfo server = selectedItem as ServerInfo;
            if (server != null)
            {
                var mainWin = Application.Current.MainWindow as MainView;
                if (mainWin != null && mainWin.IsMultiSelected(server) && mainWin.MultiSelectedServers.Count > 1)
                {
                    // 批量删除：逐个调用 DeleteServer 逻辑
                    var toDelete = new System.Collections.Generic.List<ServerInfo>(mainWin.MultiSelectedServers);
                    foreach (var s in toDelete)
                        DeleteServer(s);
                    selectedItem = null;
                    mainWin.ClearMultiSelection();
                    GroupHelper.Save(obsServerGroup);
                    return;
                }
                DeleteServer(server);
                return;
            }
            ServerGroup gp = selectedItem as ServerGroup;
            if (gp != null)
                DeleteGroup(gp);
        }
        /// <summary>
        /// Depends on clickedParentGroup. In "所有电脑" only offline machines are deleted, and they are
        /// removed from every group. Elsewhere only that group's entry is removed.
        /// </summary>
        private void DeleteServer(ServerInfo server)
        {
            if (server == null) return;
            ServerGroup group = clickedParentGroup;
            if (group == null) return;
            if (group.GroupName == "所有电脑")
            {
                if (server.IsOnline) return;
                foreach (ServerGroup g in obsServerGroup)
                {
                    ServerInfo item = g.Devices.FirstOrDefault(d => d.Ip == server.Ip);
                    if (item != null) g.Devices.Remove(item);
                    // The assigned IP is also cleared, because OnServerDiscovered reinserts a
                    // device into every group whose AssignedIps still holds that IP.
                    g.RemoveAssignedIp(server.Ip);
                }
            }
            else
            {
                ServerInfo item = group.Devices.FirstOrDefault(d => d.Ip == server.Ip);
                if (item != null) group.Devices.Remove(item);
                group.RemoveAssignedIp(server.Ip);
            }
            selectedItem = null;
            GroupHelper.Save(obsServerGroup);
        }
        /// <summary>
        /// Deleting a group needs confirmation; only the group is removed, and its devices stay in
        /// the other groups that hold them.
        /// </summary>
        private void DeleteGroup(ServerGroup group)
        {
            if (group == null) return;
            vmDialogConfirmed vm = new vmDialogConfirmed { Message = "确定要删除分组「" + group.GroupName + "」吗？" };
            var dlg = new DialogConfirmedView { DataContext = vm, Owner = Application.Current.MainWindow };
            vm.Close += () => dlg.Close();
            dlg.ShowDialog();
            if (vm.Result)
            {
                obsServerGroup.Remove(group);
                selectedItem = null;
                GroupHelper.Save(obsServerGroup);
            }
        }
        /// <summary>
        /// Contains the three loopback names plus every IPv4 address of this host. A DNS failure is
        /// swallowed and leaves only the three fixed entries; lookups are case-insensitive.
        /// </summary>
        private static HashSet<string> BuildLocalIpSet()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            set.Add("127.0.0.1"); set.Add("localhost"); set.Add("0.0.0.0");
            try
            {
                foreach (var addr in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
                    if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        set.Add(addr.ToString());
            }
            catch { }
            return set;
        }
        private static bool IsLocalhost(string ip) => !string.IsNullOrEmpty(ip) && _localIpSet.Contains(ip);
        /// <summary>
        /// Asks the web API whether connecting to this machine itself is allowed. Any failure or
        /// non-200 code leaves AllowRemoteLocalhost false; Init starts this without awaiting it.
        /// </summary>
        private static async Task LoadAllowRemoteLocalhostAsync()
        {
            try
            {
                var result = await HttpClientHelper.RequestAsync<ApiResult>(
                    Config.WebApiUrl + "/api/config/allow-remote-localhost",
                    HttpMethod.Get, null, null, "application/json", 300, false).ConfigureAwait(false);
                if (result != null && result.Code == 200 && result.Data != null)
                    AllowRemoteLocalhost = Convert.ToBoolean(result.Data);
            }
            catch { }
        }
        /// <summary>
        /// Connects the selected tree server. It is refused for this machine's own addresses unless
        /// the server allows it.
        /// </summary>
        public void Connect()
        {
            ServerInfo server = selectedItem as ServerInfo;
            if (server == null) return;
            if (server.IsConnected) return;
            if (!AllowRemoteLocalhost && IsLocalhost(server.Ip)) return;
            // The card is added or updated before the online check, so an offline machine still
            // appears on the wall and can be woken from there.
            EnsureWallCard(server.Ip, server.Port, server.IsOnline);
            if (!server.IsOnline)
                return;
            if (!CanStartConnection()) return;
            Status = $"正在连接 {server.Ip}...";
            // The UdpClient only starts the connection; the card becomes connected later in
            // OnPeerConnectionStateChanged.
            _udpClient.Connect(server.Ip, server.Port);
        }
        /// <summary>
        /// Takes the remark from the first group holding the IP. It then updates the existing
        /// card's online flag and remark, or appends a new disconnected card with address ip:port.
        /// </summary>
        private void EnsureWallCard(string ip, int port, bool isOnline)
        {
            string remark = null;
            foreach (ServerGroup g in obsServerGroup)
            {
                var device = g.Devices.FirstOrDefault(d => d.Ip == ip);
                if (device != null) { remark = device.Remark; break; }
            }
            foreach (ScreenSession s in Sessions)
            {
                if (s.IpAddress == ip)
                {
                    s.IsOnline = isOnline;
                    s.Remark = remark;
                    return;
                }
            }
            Sessions.Add(new ScreenSession
            {
                IpAddress = ip,
                Address = $"{ip}:{port}",
                IsOnline = isOnline,
                IsConnected = false,
                Remark = remark
            });
        }
        /// <summary>
        /// Marks each tree device that has a card on the wall, connected or not; runs whenever
        /// Sessions changes.
        /// </summary>
        public void RefreshOnWallFlags()
        {
            foreach (var g in obsServerGroup)
                foreach (var si in g.Devices)
                    si.IsOnWall = Sessions.Any(s => s.IpAddress == si.Ip);
        }
        /// <summary>
        /// Evaluated again on every use, so counts always reflect the current connected flags.
        /// </summary>
        private IEnumerable<ScreenSession> LiveSessions => Sessions.Where(s => s.IsConnected);
        private void UpdateWallStatus(string ip, bool isOnline)
        {
            foreach (ScreenSession s in Sessions)
            {
                if (s.IpAddress == ip)
                    s.IsOnline = isOnline;
            }
        }
        /// <summary>
        /// Expects "ip:port". Anything that doesn't split into exactly two parts with a numeric
        /// port is ignored, which includes IPv6 literals.
        /// </summary>
        public void ReconnectWall(string address)
        {
            if (string.IsNullOrEmpty(address)) return;
            if (!CanStartConnection()) return;
            string[] parts = address.Split(':');
            if (parts.Length == 2 && int.TryParse(parts[1], out int port))
            {
                Status = $"正在连接 {parts[0]}...";
                _udpClient.Connect(parts[0], port);
            }
        }
        /// <summary>
        /// Connects offline-reachable cards until the limit. used is counted up locally because
        /// connections complete later. Example: limit 2, one live card, three waiting gives one
        /// connect, then the limit notice.
        /// </summary>
        private void ConnectAll()
        {
            List<ScreenSession> need = new List<ScreenSession>();
            foreach (ScreenSession s in Sessions)
                if (s.IsOnline && !s.IsConnected) need.Add(s);
            int limit = ConnectionLimit;
            int used = LiveSessions.Count();
            foreach (ScreenSession s in need)
            {
                if (used >= limit) { TipConnectLimit(); return; }
                used++;
                // Goes through cmdConnectSession, which calls ConnectSession and ReconnectWall,
                // where CanStartConnection is checked again against the live count.
                cmdConnectSession.Execute(s);
            }
        }
        private void DisconnectAllWall()
        {
            // Collected first because disconnecting can change the IsConnected flags the loop is
            // reading.
            List<ScreenSession> toDisconnect = new List<ScreenSession>();
            foreach (ScreenSession s in Sessions)
                if (s.IsConnected) toDisconnect.Add(s);
            foreach (ScreenSession s in toDisconnect)
                cmdDisconnectSession.Execute(s);
        }
        /// <summary>
        /// Connects every device of the selected group that is online and not yet connected, within
        /// the same limit counting as ConnectAll; each device gets a wall card even when offline.
        /// </summary>
        private void ConnectGroup()
        {
            ServerGroup group = selectedItem as ServerGroup;
            if (group == null) return;
            int limit = ConnectionLimit;
            int used = LiveSessions.Count();
            foreach (ServerInfo device in group.Devices)
            {
                if (!AllowRemoteLocalhost && IsLocalhost(device.Ip)) continue;
                EnsureWallCard(device.Ip, device.Port, device.IsOnline);
                if (!Sessions.Any(s => s.IpAddress == device.Ip && s.IsConnected) && device.IsOnline)
                {
                    if (used >= limit) { TipConnectLimit(); return; }
                    used++;
                    _udpClient.Connect(device.Ip, device.Port);
                }
            }
        }
        /// <summary>
        /// Only asks the UdpClient to disconnect. The card stays on the wall and is reset when the
        /// disconnect event arrives.
        /// </summary>
        private void DisconnectSession(ScreenSession session)
        {
            if (session == null || !session.IsConnected)
                return;
            _udpClient.Disconnect(session.PeerId);
        }
        /// <summary>
        /// Removes the card from the wall. Map entries are removed only when the map still points
        /// at this very card, so another card holding the same peer id stays registered.
        /// </summary>
        private void CloseSession(ScreenSession session)
        {
            if (session == null) return;
            if (session.IsConnected)
                _udpClient.Disconnect(session.PeerId);
            if (_sessionMap.TryGetValue(session.PeerId, out var mapped) && mapped == session)
            {
                _sessionMap.TryRemove(session.PeerId, out _);
                _standalonePeerIds.Remove(session.PeerId);
                _pausedPeerIds.Remove(session.PeerId);
            }
            Sessions.Remove(session);
        }
        /// <summary>
        /// Works on a copy because CloseSession removes from Sessions. DisconnectAll then drops any
        /// connection the cards no longer reference.
        /// </summary>
        private void ClearWall()
        {
            foreach (ScreenSession s in Sessions.ToList())
                CloseSession(s);
            _udpClient.DisconnectAll();
        }
        /// <summary>
        /// Reconnects a card from its stored address, going through the same connection-limit
        /// check.
        /// </summary>
        private void ConnectSession(ScreenSession session)
        {
            if (session == null || session.IsConnected)
                return;
            ReconnectWall(session.Address);
        }
        /// <summary>
        /// Only connected cards can open a standalone window; the subscriber creates and owns it.
        /// </summary>
        private void Standalone(ScreenSession session)
        {
            if (session == null || !session.IsConnected) return;
            StandaloneRequested?.Invoke(session);
        }
        /// <summary>
        /// Any clipboard exception counts as "no files".
        /// </summary>
        private bool ClipboardHasFileDrop()
        {
            try
            {
                if (!Clipboard.ContainsFileDropList())
                    return false;
                return Clipboard.GetFileDropList().Count > 0;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Refreshes every command in the "all" menu, since their CanExecute depends on connected
        /// cards or the clipboard.
        /// </summary>
        public void RefreshMoreAllCommandsCanExecute()
        {
            cmdPasteFileAll?.RaiseCanExecuteChanged();
            cmdRestartAll?.RaiseCanExecuteChanged();
            cmdLogoffAll?.RaiseCanExecuteChanged();
            cmdShutdownAll?.RaiseCanExecuteChanged();
            cmdConnectAll?.RaiseCanExecuteChanged();
            cmdDisconnectWall?.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// CanExecute is refreshed just before opening, so the items reflect the current clipboard
        /// and connections.
        /// </summary>
        private void OpenMoreAllMenu()
        {
            var btn = _view.FindName("btnMoreAll") as Button;
            var menu = _view.FindName("ctxMoreAll") as ContextMenu;
            if (btn == null || menu == null) return;
            menu.PlacementTarget = btn;
            menu.Placement = PlacementMode.Bottom;
            RefreshMoreAllCommandsCanExecute();
            menu.IsOpen = true;
        }
        /// <summary>
        /// Toggles the left column between 0 and 230 px. The cell size is recomputed at Loaded
        /// priority, after layout has given the scroll viewer its new width.
        /// </summary>
        private void ToggleLeftPanel()
        {
            var col = _view.FindName("leftCol") as ColumnDefinition;
            if (col == null) return;
            if (col.Width == new GridLength(0))
            {
                col.Width = new GridLength(230);
                IsLeftPanelCollapsed = false;
            }
            else
            {
                col.Width = new GridLength(0);
                IsLeftPanelCollapsed = true;
            }
            Application.Current.Dispatcher.BeginInvoke(new Action(() => RecalcCellSize()), DispatcherPriority.Loaded);
        }
        /// <summary>
        /// Lets the user pick a remote directory, then sends a single file there with the Path
        /// target.
        /// </summary>
        private void StartFileTransfer(uint peerId, string filePath)
        {
            if (!File.Exists(filePath))
                return;
            vmDialogFileBrowse vm = new vmDialogFileBrowse(_udpClient, peerId, Path.GetFileName(filePath));
            var dlg = new DialogFileBrowseView();
            dlg.DataContext = vm;
            dlg.Owner = Application.Current.MainWindow;
            dlg.ShowDialog();
            if (string.IsNullOrEmpty(vm.SelectedPath))
            {
                Status = "已取消文件传输";
                return;
            }
            StartFileTransferCore(peerId, filePath, FileSaveTarget.Path, vm.CurrentPath);
        }
        /// <summary>
        /// Sends a single file with the CurrentDir target and no save path, without asking for a
        /// directory.
        /// </summary>
        private void StartFileTransferToCurrentDir(uint peerId, string filePath)
        {
            StartFileTransferCore(peerId, filePath, FileSaveTarget.CurrentDir, null);
        }
        /// <summary>
        /// One per transfer id, shared between the sending loop and the ack callbacks.
        /// ExpectedChunkOffset is the end offset of the chunk in flight.
        /// </summary>
        private class TransferWaitState { public long ExpectedChunkOffset; public readonly ManualResetEventSlim FileAck = new ManualResetEventSlim(false); public readonly ManualResetEventSlim ChunkAck = new ManualResetEventSlim(false); }
        /// <summary>
        /// Keyed by transfer id; each sender removes its entry in a finally block, and acks for
        /// unknown ids are ignored.
        /// </summary>
        private readonly ConcurrentDictionary<int, TransferWaitState> _transferStates = new ConcurrentDictionary<int, TransferWaitState>();
        /// <summary>
        /// Stop-and-wait for one chunk. Example: a chunk of 524,288 bytes at offset 0 expects an
        /// ack for offset 524,288. It waits at most 100 times 100 ms, about 10 s, checking
        /// cancellation after each wait.
        /// </summary>
        private bool SendChunkAndWaitAck(uint peerId, int transferId, long offset, byte[] chunk, bool flush, CancellationToken token)
        {
            var state = _transferStates.GetOrAdd(transferId, _ => new TransferWaitState());
            // Reset before sending, so an ack left over from the previous chunk cannot release
            // this wait.
            state.ChunkAck.Reset();
            state.ExpectedChunkOffset = offset + chunk.Length;
            var pkg = UdpPackage.CreateFileChunk(transferId, offset, chunk);
            if (!_udpClient.SendFilePackage(peerId, pkg, flush))
                return false;
            for (int i = 0; i < 100; i++)
            {
                if (state.ChunkAck.Wait(100))
                    return true;
                if (token.IsCancellationRequested)
                    return false;
            }
            return false;
        }
        private void StartFileTransferCore(uint peerId, string filePath, FileSaveTarget target, string savePath)
        {
            if (!File.Exists(filePath))
                return;
            FileInfo fi = new FileInfo(filePath);
            // The busy flag is set before the task starts and cleared in the task's finally block,
            // so a second paste during this transfer is refused.
            _fileTransferring = true;
            int transferId = Interlocked.Increment(ref _fileTransferId);
            string fileName = Path.GetFileName(filePath);
            long fileSize = fi.Length;
            Status = $"开始传输文件: {fileName} ({Utils.FormatByteSize(fileSize)})";
            vmDialogProgress vm = new vmDialogProgress();
            vm.Title = "文件传输";
            vm.Message = $"正在传输: {fileName}";
            vm.Detail = FormatFileProgress(0, fileSize);
            var cts = new CancellationTokenSource();
            // Cancelling in the dialog only signals the token; the worker notices it between
            // chunks and at each 100 ms wait.
            vm.OnCancel += () => cts.Cancel();
            Task transferTask = Task.Run(() =>
            {
                try
                {
                    var metaPkg = UdpPackage.CreateFileMeta(transferId, fileName, fileSize, target, savePath);
                    // File metadata goes first; the peer receives name, size and save target
                    // before any chunk.
                    if (!_udpClient.SendFilePackage(peerId, metaPkg, true))
                    {
                        vm.Fail("文件传输失败：无法发送元数据", null, 2000);
                        return;
                    }
                    byte[] buffer = new byte[FILE_CHUNK_SIZE];
                    long totalSent = 0;
                    DateTime lastUpdate = DateTime.UtcNow;
                    int chunkCount = 0;
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, FILE_CHUNK_SIZE, FileOptions.SequentialScan))
                    {
                        while (totalSent < fileSize)
                        {
                            if (cts.Token.IsCancellationRequested)
                            {
                                // Cancelling still sends a completion packet for the transfer id
                                // before the dialog reports the cancel.
                                try { _udpClient.SendFilePackage(peerId, UdpPackage.CreateFileComplete(transferId), flush: true); } catch { }
                                vm.Fail("文件传输已取消", FormatFileProgress(totalSent, fileSize), 1200);
                                return;
                            }
                            int bytesRead = fs.Read(buffer, 0, FILE_CHUNK_SIZE);
                            if (bytesRead <= 0) break;
                            // A full chunk reuses the shared buffer, which the next Read
                            // overwrites only after SendChunkAndWaitAck has returned; the shorter
                            // last chunk is copied to an exact-length array.
                            byte[] chunk = bytesRead == FILE_CHUNK_SIZE ? buffer : Take(buffer, bytesRead);
                            chunkCount++;
                            // The flush flag is set on every 8th chunk and on the last. Example: a
                            // 3 MiB file has 6 chunks, so only the 6th is flagged; a 5 MiB file
                            // flags the 8th and the 10th.
                            bool forceFlush = (chunkCount % 8 == 0) || (totalSent + bytesRead >= fileSize);
                            if (!SendChunkAndWaitAck(peerId, transferId, totalSent, chunk, forceFlush, cts.Token))
                            {
                                try { _udpClient.SendFilePackage(peerId, UdpPackage.CreateFileComplete(transferId), flush: true); } catch { }
                                vm.Fail(cts.Token.IsCancellationRequested ? "文件传输已取消" : "文件传输中断：被控端确认超时", FormatFileProgress(totalSent, fileSize), 1500);
                                return;
                            }
                            totalSent += bytesRead;
                            DateTime now = DateTime.UtcNow;
                            // The dialog is updated at most every 100 ms, plus once at the end so
                            // it reaches 100 percent.
                            if ((now - lastUpdate).TotalMilliseconds >= 100 || totalSent >= fileSize)
                            {
                                double percent = fileSize > 0 ? (totalSent * 100.0 / fileSize) : 100.0;
                                vm.UpdateProgress(percent, FormatFileProgress(totalSent, fileSize));
                                lastUpdate = now;
                            }
                        }
                    }
                    if (totalSent >= fileSize)
                    {
                        var completePkg = UdpPackage.CreateFileComplete(transferId);
                        var fileDoneState = _transferStates.GetOrAdd(transferId, _ => new TransferWaitState());
                        // Reset before the completion packet is sent, so only an ack arriving
                        // after it counts.
                        fileDoneState.FileAck.Reset();
                        _udpClient.SendFilePackage(peerId, completePkg, flush: true);
                        bool gotFileAck = false;
                        // Up to 1200 waits of 100 ms, about two minutes. Without an ack the
                        // transfer is still reported complete, with a note that no confirmation
                        // came.
                        for (int i = 0; i < 1200; i++)
                        {
                            if (fileDoneState.FileAck.Wait(100)) { gotFileAck = true; break; }
                            if (cts.Token.IsCancellationRequested) break;
                        }
                        Status = $"文件传输完成: {fileName}";
                        vm.Complete(gotFileAck ? "文件传输完成" : "文件传输完成（未收到被控端确认）", null, 100);
                    }
                }
                catch (Exception ex)
                {
                    Status = $"文件传输异常: {ex.Message}";
                    vm.Fail($"文件传输异常: {ex.Message}", null, 2500);
                }
                finally
                {
                    _transferStates.TryRemove(transferId, out _);
                    _fileTransferring = false;
                }
            }, cts.Token);
            // ShowDialog blocks the calling thread until the view model raises Close; the worker
            // runs and updates the view model meanwhile.
            Application.Current.Dispatcher.Invoke(() =>
            {
                DialogProgressView dlg = new DialogProgressView();
                dlg.DataContext = vm;
                dlg.Owner = _pasteDialogOwner;
                vm.Close += () => dlg.Close();
                dlg.ShowDialog();
            });
            // After the dialog closes, the caller keeps pumping messages until the worker finishes
            // or 5 s pass.
            WaitForTransferTask(transferTask);
        }
        /// <summary>
        /// Pushes a nested dispatcher frame that ends when the task completes or after 5 s,
        /// whichever comes first; UI messages keep being processed during the wait.
        /// </summary>
        private static void WaitForTransferTask(Task transferTask)
        {
            if (transferTask == null || transferTask.IsCompleted) return;
            var frame = new DispatcherFrame();
            transferTask.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            Task.Delay(5000).ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
        }
        /// <summary>
        /// Sends every item to every target in parallel, one task per target, each sending its
        /// items in order. Paths that are neither files nor directories are dropped.
        /// </summary>
        private void StartFileTransferMulti(List<ScreenSession> targets, List<string> paths, string savePath)
        {
            List<FileTransferItem> items = new List<FileTransferItem>();
            foreach (string path in paths)
            {
                if (string.IsNullOrEmpty(path)) continue;
                if (File.Exists(path))
                    items.Add(new FileTransferItem { IsDirectory = false, RelPath = Path.GetFileName(path), FullPath = path, Size = new FileInfo(path).Length });
                else if (Directory.Exists(path))
                    CollectDirectoryItems(path, "", items);
            }
            if (items.Count == 0) return;
            _fileTransferring = true;
            int itemCount = items.Count;
            // Each item sent to each target counts once. Example: 3 targets and 4 items give 12
            // sends in the totals.
            int total = targets.Count * itemCount;
            Status = $"开始向 {targets.Count} 个窗口并发传输 {itemCount} 个文件/文件夹";
            var batchVm = new vmDialogBatchProgress();
            batchVm.Title = "批量文件传输";
            batchVm.OverallDetail = $"0 / {total} ｜ 成功 0  失败 0";
            batchVm.InitItems(targets.ConvertAll(s => s.IpAddress).ToArray());
            var cts = new CancellationTokenSource();
            batchVm.OnCancel += () => cts.Cancel();
            Task transferTask = Task.Run(() =>
            {
                try
                {
                    var counters = new TransferCounters();
                    Task[] windowTasks = new Task[targets.Count];
                    for (int w = 0; w < targets.Count; w++)
                    {
                        if (cts.Token.IsCancellationRequested) break;
                        ScreenSession session = targets[w];
                        int windowIndex = w;
                        // Each target gets its own buffer and its own row adapter in the batch
                        // dialog, so the parallel tasks share only the counters and the item list.
                        windowTasks[w] = Task.Run(() =>
                        {
                            byte[] buffer = new byte[FILE_CHUNK_SIZE];
                            var windowVm = new BatchWindowAdapter(batchVm, windowIndex);
                            for (int i = 0; i < itemCount; i++)
                            {
                                if (cts.Token.IsCancellationRequested) break;
                                FileTransferItem item = items[i];
                                // Started counts sends in the order they begin across all targets,
                                // used only for the progress text.
                                int slot = Interlocked.Increment(ref counters.Started) - 1;
                                string itemLabel = item.IsDirectory ? item.RelPath.TrimEnd('/') : item.RelPath;
                                batchVm.SetItemProgress(windowIndex, (i * 100.0 / itemCount), "传输中 " + itemLabel);
                                batchVm.UpdateOverall($"{slot} / {total} ｜ 成功 {counters.Success}  失败 {counters.Fail}");
                                int transferId = Interlocked.Increment(ref _fileTransferId);
                                // Each send gets a fresh transfer id, so acks from different
                                // targets never meet in _transferStates.
                                bool ok = SendFileToPeer(session.PeerId, transferId, item.FullPath, item.Size, item.RelPath, FileSaveTarget.Path, savePath, buffer, windowVm, cts.Token, slot, total, counters);
                                batchVm.SetItemProgress(windowIndex, ((i + 1) * 100.0 / itemCount), ok ? "完成" : "失败");
                            }
                        }, cts.Token);
                    }
                    for (int i = 0; i < windowTasks.Length; i++)
                    {
                        if (windowTasks[i] != null)
                        {
                            // Waits for every target task; exceptions, including cancellation of
                            // tasks not yet started, are swallowed so the summary is always shown.
                            try { windowTasks[i].Wait(); } catch { }
                        }
                    }
                    int finalSuccess = counters.Success, finalFail = counters.Fail;
                    Status = $"文件传输结束：成功 {finalSuccess} 个，失败 {finalFail} 个（共 {total} 次）";
                    string overall = $"{finalSuccess + finalFail} / {total} ｜ 成功 {finalSuccess}  失败 {finalFail}";
                    // Cancelled, all succeeded and partial failure each close the batch dialog
                    // after a different delay.
                    if (cts.Token.IsCancellationRequested)
                        batchVm.Fail($"已取消：成功 {finalSuccess} 个，失败 {finalFail} 个", overall, 1200);
                    else if (finalFail == 0)
                        batchVm.Complete($"全部传输完成（{finalSuccess}/{total} 次）", overall, 100);
                    else
                        batchVm.Fail($"传输完成：成功 {finalSuccess} 个，失败 {finalFail} 个", overall, 1800);
                }
                catch (Exception ex)
                {
                    Status = $"文件传输异常: {ex.Message}";
                }
                finally
                {
                    _fileTransferring = false;
                }
            }, cts.Token);
            Application.Current.Dispatcher.Invoke(() =>
            {
                DialogBatchProgressView dlg = new DialogBatchProgressView();
                dlg.DataContext = batchVm;
                dlg.Owner = _pasteDialogOwner;
                batchVm.Close += () => dlg.Close();
                dlg.ShowDialog();
            });
            WaitForTransferTask(transferTask);
        }
        /// <summary>
        /// Sends all items to one peer, one after another, using a single buffer and the CurrentDir
        /// target.
        /// </summary>
        private void StartFileTransferListToCurrentDir(uint peerId, List<string> paths)
        {
            List<FileTransferItem> items = new List<FileTransferItem>();
            foreach (string path in paths)
            {
                if (string.IsNullOrEmpty(path)) continue;
                if (File.Exists(path))
                    items.Add(new FileTransferItem { IsDirectory = false, RelPath = Path.GetFileName(path), FullPath = path, Size = new FileInfo(path).Length });
                else if (Directory.Exists(path))
                    CollectDirectoryItems(path, "", items);
            }
            if (items.Count == 0) return;
            _fileTransferring = true;
            int total = items.Count;
            Status = $"开始向被控端传输 {total} 个文件/文件夹";
            vmDialogProgress vm = new vmDialogProgress();
            vm.Title = "文件传输";
            vm.Message = $"正在传输 {total} 个条目";
            vm.Detail = $"0 / {total} ｜ 成功 0  失败 0";
            var cts = new CancellationTokenSource();
            vm.OnCancel += () => cts.Cancel();
            Task transferTask = Task.Run(() =>
            {
                var counters = new TransferCounters();
                byte[] buffer = new byte[FILE_CHUNK_SIZE];
                try
                {
                    for (int i = 0; i < total; i++)
                    {
                        if (cts.Token.IsCancellationRequested) break;
                        FileTransferItem item = items[i];
                        string itemLabel = item.IsDirectory ? item.RelPath.TrimEnd('/') : item.RelPath;
                        vm.UpdateMessage($"正在传输 {itemLabel}（{i + 1}/{total}）");
                        vm.UpdateProgress((i * 100.0 / total), $"{i} / {total} ｜ 成功 {counters.Success}  失败 {counters.Fail}");
                        int transferId = Interlocked.Increment(ref _fileTransferId);
                        // The result isn't used here; success and failure are tallied in counters
                        // by SendFileToPeer.
                        SendFileToPeer(peerId, transferId, item.FullPath, item.Size, item.RelPath, FileSaveTarget.CurrentDir, null, buffer, vm, cts.Token, i, total, counters);
                    }
                }
                catch (Exception ex)
                {
                    Status = $"文件传输异常: {ex.Message}";
                }
                finally
                {
                    // The summary runs in finally, so the dialog is closed with a result even
                    // after an exception or a cancel.
                    _fileTransferring = false;
                    int finalSuccess = counters.Success, finalFail = counters.Fail;
                    Status = $"文件传输结束：成功 {finalSuccess} 个，失败 {finalFail} 个（共 {total} 个）";
                    string overall = $"{finalSuccess + finalFail} / {total} ｜ 成功 {finalSuccess}  失败 {finalFail}";
                    if (cts.Token.IsCancellationRequested)
                        vm.Fail($"已取消：成功 {finalSuccess} 个，失败 {finalFail} 个（共 {total} 个）", overall, 1200);
                    else if (finalFail == 0)
                        vm.Complete($"全部传输完成（{finalSuccess}/{total} 个）", overall, 100);
                    else
                        vm.Fail($"传输完成：成功 {finalSuccess} 个，失败 {finalFail} 个", overall, 1800);
                }
            }, cts.Token);
            Application.Current.Dispatcher.Invoke(() =>
            {
                DialogProgressView dlg = new DialogProgressView();
                dlg.DataContext = vm;
                dlg.Owner = _pasteDialogOwner;
                vm.Close += () => dlg.Close();
                dlg.ShowDialog();
            });
            WaitForTransferTask(transferTask);
        }
        /// <summary>
        /// Shared by parallel tasks; every increment goes through Interlocked.
        /// </summary>
        private class TransferCounters { public int Success; public int Fail; public int Started; }
        /// <summary>
        /// Depth-first: a directory entry comes before its files, then its subdirectories, with
        /// paths joined by forward slashes. Example: folder a with x.txt and subfolder b holding y
        /// gives a/, a/x.txt, a/b/, a/b/y. A folder whose listing throws is skipped silently.
        /// </summary>
        private static void CollectDirectoryItems(string dir, string relDir, List<FileTransferItem> items)
        {
            string currentRel = string.IsNullOrEmpty(relDir) ? Path.GetFileName(dir) : relDir + "/" + Path.GetFileName(dir);
            // Directory entries end in "/" and have size 0, so SendFileToPeer sends only the
            // metadata and a completion packet for them.
            items.Add(new FileTransferItem { IsDirectory = true, RelPath = currentRel + "/", FullPath = dir, Size = 0 });
            try
            {
                foreach (string file in Directory.GetFiles(dir))
                    items.Add(new FileTransferItem { IsDirectory = false, RelPath = currentRel + "/" + Path.GetFileName(file), FullPath = file, Size = new FileInfo(file).Length });
            }
            catch { }
            try
            {
                foreach (string sub in Directory.GetDirectories(dir))
                    CollectDirectoryItems(sub, currentRel, items);
            }
            catch { }
        }
        private class FileTransferItem { public bool IsDirectory; public string RelPath; public string FullPath; public long Size; }
        /// <summary>
        /// Sends one item and returns whether it counted as a success. It updates the shared
        /// counters and the given progress view model; index and total place this item in the
        /// overall bar.
        /// </summary>
        private bool SendFileToPeer(uint peerId, int transferId, string filePath, long fileSize, string relPath, FileSaveTarget target, string savePath, byte[] buffer, vmDialogProgress vm, CancellationToken token, int index, int total, TransferCounters counters)
        {
            try
            {
                var metaPkg = UdpPackage.CreateFileMeta(transferId, relPath, fileSize, target, savePath);
                if (!_udpClient.SendFilePackage(peerId, metaPkg, true))
                {
                    Interlocked.Increment(ref counters.Fail);
                    return false;
                }
                long totalSent = 0;
                DateTime lastUpdate = DateTime.UtcNow;
                int chunkCount = 0;
                // Directories and empty files skip the stream and go straight to the completion
                // step.
                if (fileSize > 0)
                {
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, FILE_CHUNK_SIZE, FileOptions.SequentialScan))
                    {
                        while (totalSent < fileSize)
                        {
                            if (token.IsCancellationRequested)
                            {
                                // On cancel only the completion packet is sent and false returned;
                                // the item isn't added to the failure count here.
                                _udpClient.SendFilePackage(peerId, UdpPackage.CreateFileComplete(transferId), flush: true);
                                return false;
                            }
                            int bytesRead = fs.Read(buffer, 0, FILE_CHUNK_SIZE);
                            if (bytesRead <= 0) break;
                            byte[] chunk = bytesRead == FILE_CHUNK_SIZE ? buffer : Take(buffer, bytesRead);
                            chunkCount++;
                            bool forceFlush = (chunkCount % 8 == 0) || (totalSent + bytesRead >= fileSize);
                            if (!SendChunkAndWaitAck(peerId, transferId, totalSent, chunk, forceFlush, token))
                            {
                                try { _udpClient.SendFilePackage(peerId, UdpPackage.CreateFileComplete(transferId), flush: true); } catch { }
                                Interlocked.Increment(ref counters.Fail);
                                vm.UpdateDetail($"{FormatFileProgress(totalSent, fileSize)} ｜ 成功 {counters.Success}  失败 {counters.Fail}");
                                return false;
                            }
                            totalSent += bytesRead;
                            DateTime now = DateTime.UtcNow;
                            if ((now - lastUpdate).TotalMilliseconds >= 100 || totalSent >= fileSize)
                            {
                                double filePercent = fileSize > 0 ? (totalSent * 100.0 / fileSize) : 100.0;
                                // Overall progress puts the current file inside its slot. Example:
                                // item index 2 of 5, half sent, gives (2 + 0.5) / 5 × 100 = 50
                                // percent.
                                double percent = (index + filePercent / 100.0) / total * 100.0;
                                vm.UpdateProgress(percent, $"{FormatFileProgress(totalSent, fileSize)} ｜ 成功 {counters.Success}  失败 {counters.Fail}");
                                vm.UpdateFileProgress(filePercent);
                                lastUpdate = now;
                            }
                        }
                    }
                }
                if (totalSent >= fileSize)
                {
                    var completePkg = UdpPackage.CreateFileComplete(transferId);
                    var fileDoneState = _transferStates.GetOrAdd(transferId, _ => new TransferWaitState());
                    fileDoneState.FileAck.Reset();
                    _udpClient.SendFilePackage(peerId, completePkg, flush: true);
                    // Waits up to about two minutes for the peer's file ack; the item counts as a
                    // success whether or not the ack arrives.
                    for (int i = 0; i < 1200; i++)
                    {
                        if (fileDoneState.FileAck.Wait(100) || token.IsCancellationRequested) break;
                    }
                    Interlocked.Increment(ref counters.Success);
                    vm.UpdateDetail($"{FormatFileProgress(fileSize, fileSize)} ｜ 成功 {counters.Success}  失败 {counters.Fail}");
                    return true;
                }
                // Reached when Read returned 0 before fileSize bytes were sent.
                Interlocked.Increment(ref counters.Fail);
                vm.UpdateDetail($"{FormatFileProgress(totalSent, fileSize)} ｜ 成功 {counters.Success}  失败 {counters.Fail}");
                return false;
            }
            catch
            {
                // Any exception, such as a file that can't be opened, counts as a failure with 0
                // bytes shown.
                Interlocked.Increment(ref counters.Fail);
                vm.UpdateDetail($"{FormatFileProgress(0, fileSize)} ｜ 成功 {counters.Success}  失败 {counters.Fail}");
                return false;
            }
            finally
            {
                // The wait state is removed in every case, so late acks for this id find nothing
                // and are ignored.
                _transferStates.TryRemove(transferId, out _);
            }
        }
        private static string FormatFileProgress(long sent, long total)
        {
            return Utils.FormatByteSize(sent) + " / " + Utils.FormatByteSize(total);
        }
        /// <summary>
        /// Copies the first count bytes into a new array of exactly that length.
        /// </summary>
        private static byte[] Take(byte[] src, int count)
        {
            byte[] r = new byte[count];
            Array.Copy(src, r, count);
            return r;
        }
        /// <summary>
        /// Called on the network thread. The ack for an unknown id, finished or from another
        /// client, is ignored.
        /// </summary>
        private void OnFileTransferAck(int transferId)
        {
            if (_transferStates.TryGetValue(transferId, out var s))
                s.FileAck.Set();
        }
        private void OnFileChunkAck(int transferId, long offset)
        {
            if (!_transferStates.TryGetValue(transferId, out var s)) return;
            // An ack whose offset differs from the chunk in flight is ignored, so a late ack for
            // an earlier chunk cannot release the wait for the current one.
            if (offset == s.ExpectedChunkOffset)
                s.ChunkAck.Set();
        }
        /// <summary>
        /// Called on the network thread for each received frame. Frames for peers not in
        /// _sessionMap or with empty data are dropped.
        /// </summary>
        private void OnScreenFrame(uint peerId, byte[] jpegData, int fullWidth, int fullHeight, int originalWidth, int originalHeight)
        {
            if (!_sessionMap.TryGetValue(peerId, out var session)) return;
            if (jpegData == null || jpegData.Length == 0) return;
            // A stored width of 0 marks the first frame. The native size it carries lets
            // ApplyDynamicConfig decide between scaled and native streaming.
            bool firstFrame = session.ServerScreenWidth == 0;
            session.ServerScreenWidth = originalWidth;
            session.ServerScreenHeight = originalHeight;
            if (firstFrame && originalWidth > 0)
            {
                // 暂停/独立窗口集合和推流参数缓存只在界面线程上改
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ApplyDynamicConfig(peerId);
                    UpdateVisibilityStates();
                });
            }
            // Hidden cards drop frames, but only once they have a bitmap, so every card shows at
            // least its first frame.
            if (!IsSessionVisible(session) && session.Bitmap != null)
                return;
            // Latest-wins handoff: the newest JPEG replaces any undrawn one and the flag tells the
            // render loop there is work. FrameCount counts accepted frames for the FPS display.
            Interlocked.Increment(ref session.FrameCount);
            Interlocked.Exchange(ref session.LatestJpeg, jpegData);
            session.LatestWidth = fullWidth;
            session.LatestHeight = fullHeight;
            Interlocked.Exchange(ref session.HasLatestFrame, 1);
        }
        /// <summary>
        /// True when any part of the card's container overlaps the scroll viewer's viewport. No
        /// viewer, no items control or a container not generated yet all count as visible.
        /// </summary>
        private bool IsVisibleCore(ScreenSession session)
        {
            ScrollViewer sv = _screenScrollViewer;
            if (sv == null)
            {
                sv = _view.FindName("ScreenScrollViewer") as ScrollViewer;
                _screenScrollViewer = sv;
            }
            if (sv == null) return true;
            ItemsControl ic = sv.Content as ItemsControl;
            if (ic == null) return true;
            FrameworkElement container = ic.ItemContainerGenerator.ContainerFromItem(session) as FrameworkElement;
            if (container == null) return true;
            GeneralTransform t = container.TransformToVisual(sv);
            Point topLeft = t.Transform(new Point(0, 0));
            Point bottomRight = t.Transform(new Point(container.ActualWidth, container.ActualHeight));
            // Example: viewport height 600. A card whose top edge is at 590 is visible; one whose
            // top edge is at 600 is not.
            return bottomRight.X > 0 && topLeft.X < sv.ViewportWidth && bottomRight.Y > 0 && topLeft.Y < sv.ViewportHeight;
        }
        /// <summary>
        /// Standalone peers always count as visible, and nothing counts as visible once dispatcher
        /// shutdown has begun. An exception while checking counts as visible, so frames keep
        /// flowing.
        /// </summary>
        private bool IsSessionVisible(ScreenSession session)
        {

            if (_standalonePeerIds.Contains(session.PeerId)) return true;

            if (_view.Dispatcher.HasShutdownStarted) return false;
            // Called from the network thread, so the layout check is marshalled to the view's
            // dispatcher unless already on it.
            try { if (_view.Dispatcher.CheckAccess()) return IsVisibleCore(session); return _view.Dispatcher.Invoke(() => IsVisibleCore(session)); }
            catch { return true; }
        }
        private ScrollViewer _screenScrollViewer;
        /// <summary>
        /// Scrolling changes which cards are in view, so the pause and resume pass runs on every
        /// scroll change.
        /// </summary>
        private void OnScreenScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateVisibilityStates();
        }
        /// <summary>
        /// Peers shown in their own window; the wall's config, visibility and resize passes skip
        /// them.
        /// </summary>
        private readonly HashSet<uint> _standalonePeerIds = new HashSet<uint>();
        /// <summary>
        /// Peers whose stream was paused because their card is out of view.
        /// </summary>
        private readonly HashSet<uint> _pausedPeerIds = new HashSet<uint>();
        /// <summary>
        /// Pauses the stream of every wall card that left the viewport and resumes those that came
        /// back. Visibility for all cards is computed in one UI-thread pass before any message is
        /// sent.
        /// </summary>
        public void UpdateVisibilityStates()
        {

            List<ScreenSession> sessions = new List<ScreenSession>(_sessionMap.Count);
            foreach (var kv in _sessionMap)
            {
                if (_standalonePeerIds.Contains(kv.Key)) continue;
                sessions.Add(kv.Value);
            }
            // Nothing to do when only standalone peers, or none, are connected.
            if (sessions.Count == 0) return;
            Dictionary<ScreenSession, bool> visibilityMap;
            if (_view.Dispatcher.CheckAccess())
            {
                visibilityMap = new Dictionary<ScreenSession, bool>(sessions.Count);
                foreach (var s in sessions)
                    visibilityMap[s] = IsVisibleCore(s);
            }
            else
            {
                if (_view.Dispatcher.HasShutdownStarted) return;
                visibilityMap = _view.Dispatcher.Invoke(() =>
                {
                    Dictionary<ScreenSession, bool> map = new Dictionary<ScreenSession, bool>(sessions.Count);
                    foreach (var s in sessions)
                        map[s] = IsVisibleCore(s);
                    return map;
                });
            }
            foreach (var session in sessions)
            {
                uint peerId = session.PeerId;
                bool isVisible = visibilityMap[session];
                bool isPaused = _pausedPeerIds.Contains(peerId);
                if (!isVisible && !isPaused)
                {
                    _pausedPeerIds.Add(peerId);
                    _udpClient.SendStreamModePause(peerId);
                }
                else if (isVisible && isPaused)
                {
                    _pausedPeerIds.Remove(peerId);
                    // Resume is done by resending the config with force, because the pause message
                    // isn't recorded in _lastPeerConfig and the cached key would otherwise
                    // suppress the send.
                    SendConfigToPeer(peerId, session, force: true);
                }
            }
        }
        /// <summary>
        /// Runs once per UI frame while at least one card is connected. It draws each card's
        /// pending frame and refreshes its FPS once per second.
        /// </summary>
        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            long nowMs = DateTime.UtcNow.Ticks / 10000;
            foreach (var session in _sessionMap.Values)
            {
                // Clears the flag only if it was set, so a frame arriving during the draw sets it
                // again and is drawn on the next tick.
                if (Interlocked.CompareExchange(ref session.HasLatestFrame, 0, 1) == 1)
                {
                    byte[] jpeg = Interlocked.Exchange(ref session.LatestJpeg, null);
                    if (jpeg != null && jpeg.Length > 0)
                    {
                        try
                        {
                            RenderJpegFrame(session, jpeg);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                if (nowMs - session.LastFpsUpdate >= 1000)
                {
                    // FrameCount is read and reset in one exchange. Example: 24 frames accepted
                    // since the last update gives Fps 24.
                    session.Fps = (int)Interlocked.Exchange(ref session.FrameCount, 0);
                    session.LastFpsUpdate = nowMs;
                }
            }
        }
        private static void RenderJpegFrame(ScreenSession session, byte[] jpegData)
        {
            // Every JPEG stream begins with the start-of-image marker FF D8; anything else is
            // logged and dropped.
            if (jpegData.Length < 2 || jpegData[0] != 0xFF || jpegData[1] != 0xD8)
            {
                Console.WriteLine($"无效JPEG数据: len={jpegData.Length}, head={jpegData[0]:X2}{jpegData[1]:X2}");
                return;
            }
            // Target size comes from the size reported with the frame, not from the decoded image.
            int fullWidth = session.LatestWidth;
            int fullHeight = session.LatestHeight;
            using (MemoryStream ms = new MemoryStream(jpegData))
            {
                var decoder = new JpegBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                BitmapSource bitmap = decoder.Frames[0];
                // Converted to Pbgra32 so the pixels can be copied straight into the
                // WriteableBitmap's format.
                if (bitmap.Format != PixelFormats.Pbgra32)
                {
                    bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Pbgra32, null, 0);
                }
                bitmap.Freeze();

                // The WriteableBitmap is recreated only when the frame size changes; otherwise the
                // bound bitmap is updated in place.
                if (session.ScreenBitmap == null || fullWidth != session.ScreenBitmap.PixelWidth || fullHeight != session.ScreenBitmap.PixelHeight)
                {
                    session.ScreenBitmap = new WriteableBitmap(fullWidth, fullHeight, 96, 96, PixelFormats.Pbgra32, null);
                    session.Bitmap = session.ScreenBitmap;
                }
                // Four bytes per pixel. Example: 1920x1080 gives a stride of 7,680 and a buffer of
                // 8,294,400 bytes, which is reused for later frames of the same or smaller size.
                int stride = fullWidth * 4;
                int pixelCount = stride * fullHeight;

                if (session.PixelBuffer == null || session.PixelBuffer.Length < pixelCount)
                    session.PixelBuffer = new byte[pixelCount];

                bitmap.CopyPixels(session.PixelBuffer, stride, 0);
                session.ScreenBitmap.WritePixels(new Int32Rect(0, 0, fullWidth, fullHeight), session.PixelBuffer, stride, 0);
            }
        }
        /// <summary>
        /// Discovery callback from the network thread. It adds or refreshes the machine in the
        /// first group, marks matching cards online, refreshes disconnected cards' addresses and
        /// puts the device back into other groups that still list its IP.
        /// </summary>
        private void OnServerDiscovered(string ip, int port, string mac)
        {
            if (!AllowRemoteLocalhost && IsLocalhost(ip)) return;
            Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The first group is the all-computers group created in Init; the
                            // discovered device lives there.
                            string addr = string.Format("{0}:{1}", ip, port); ServerGroup group = obsServerGroup.FirstOrDefault();
                            if (group == null) return;
                            ServerInfo server = group.Devices.FirstOrDefault(d => d.Ip == ip);
                            if (server == null)
                            {
                                server = new ServerInfo { Ip = ip, Port = port, Mac = mac, IsOnline = true };
                                group.Devices.Add(server);
                                group.AddAssignedIp(ip);
                            }
                            else
                            {
                                server.Port = port;
                                server.Mac = mac;
                                server.IsOnline = true;
                            }
                            UpdateWallStatus(ip, true);
                            foreach (ScreenSession s in Sessions)
                            {
                                // Only disconnected cards get the new address, so a reconnect uses
                                // the current port.
                                if (!s.IsConnected && s.IpAddress == ip)
                                    s.Address = addr;
                            }

                            // The same ServerInfo instance is inserted into each other group whose
                            // AssignedIps contains this IP but which lacks the device.
                            foreach (ServerGroup g in obsServerGroup)
                            {
                                if (g == group) continue;
                                if (!g.AssignedIps.Contains(ip)) continue;
                                if (g.Devices.Any(d => d.Ip == ip)) continue;
                                // Placement follows AssignedIpOrder. Example: order A, B, C and
                                // devices A, C; B is discovered with order 1. A has order 0 below
                                // 1, so the index becomes 1; C has order 2, so the loop stops and
                                // B goes to index 1. An IP at order 0 or not in the list goes
                                // first.
                                int selfOrder = g.AssignedIpOrder.IndexOf(ip);
                                if (selfOrder <= 0)
                                {
                                    g.Devices.Insert(0, server);
                                }
                                else
                                {
                                    int insertIdx = 0;
                                    for (int i = 0; i < g.Devices.Count; i++)
                                    {
                                        int deviceOrder = g.AssignedIpOrder.IndexOf(g.Devices[i].Ip);
                                        if (deviceOrder < 0 || deviceOrder >= selfOrder) break;
                                        insertIdx = i + 1;
                                    }
                                    g.Devices.Insert(insertIdx, server);
                                }
                            }
                            GroupHelper.Save(obsServerGroup);
                            cmdConnect?.RaiseCanExecuteChanged();
                            cmdConnectSession?.RaiseCanExecuteChanged();
                        });
        }
        /// <summary>
        /// Loss callback from the network thread. The UdpClient drops the connection first, then
        /// the tree, wall cards, activation and maps are updated on the UI thread.
        /// </summary>
        private void OnServerLost(string ip, int port)
        {

            _udpClient.DisconnectByAddress(ip, port);
            Application.Current.Dispatcher.Invoke(() =>
                        {
                            foreach (ServerGroup group in obsServerGroup)
                            {
                                foreach (ServerInfo server in group.Devices)
                                {
                                    if (server.Ip == ip)
                                    {
                                        server.IsOnline = false;
                                        server.IsConnected = false;
                                    }
                                }
                                // These steps sit inside the group loop and so repeat for each
                                // group. After the first pass no matching card is still connected,
                                // so the card teardown happens only once.
                                UpdateWallStatus(ip, false);
                                CancelActivationByIp(ip);
                                foreach (ScreenSession session in Sessions)
                                {
                                    if (session.IpAddress == ip && session.IsConnected)
                                    {
                                        _sessionMap.TryRemove(session.PeerId, out _);
                                        _standalonePeerIds.Remove(session.PeerId); _pausedPeerIds.Remove(session.PeerId);
                                        _lastPeerConfig.Remove(session.PeerId);
                                        // DisconnectByAddress 不产生断开事件，这里代为结束激活并关闭独立窗口
                                        DisconnectActivation(session.PeerId);
                                        // Subscribers are notified before the card's peer id is
                                        // reset to 0, so they still receive the old id.
                                        SessionDisconnected?.Invoke(session.PeerId);
                                        session.PeerId = 0;
                                        session.IsConnected = false;
                                        session.IsActive = false;
                                        session.Cleanup();
                                    }
                                }
                                cmdConnect?.RaiseCanExecuteChanged();
                                cmdConnectSession?.RaiseCanExecuteChanged();
                                cmdDisconnectSession?.RaiseCanExecuteChanged();
                                cmdConnectAll?.RaiseCanExecuteChanged();
                            }
                        });
        }
        /// <summary>
        /// Records the full address as rejected, so the disconnect that follows is reported as a
        /// refusal, and shows the IP in the status.
        /// </summary>
        private void OnConnectionRejected(string address)
        {

            try
            {
                string rejectedIp = address.Split(':')[0];
                lock (_rejectedAddresses)
                {
                    _rejectedAddresses.Add(address);
                }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Status = "连接被拒绝 " + rejectedIp;
                });
            }
            catch { }
        }
        /// <summary>
        /// Records the full address as approved, so a later disconnect of this address is reported
        /// as an ordinary disconnect.
        /// </summary>
        private void OnConnectionApproved(string address)
        {

            try
            {
                lock (_approvedAddresses)
                {
                    _approvedAddresses.Add(address);
                }
                string approvedIp = address.Split(':')[0];
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Status = "已连接到 " + approvedIp;
                });
            }
            catch { }
        }
        /// <summary>
        /// Connection state callback from the network thread. On connect, the card is found or
        /// created on the UI thread and registered under the new peer id. On disconnect, the card
        /// is unregistered, reset and its stream bookkeeping cleared.
        /// </summary>
        private void OnPeerConnectionStateChanged(uint peerId, string address, bool connected)
        {
            string ip = address.Split(':')[0];
            Application.Current.Dispatcher.Invoke(() =>
                        {
                            foreach (ServerGroup group in obsServerGroup)
                            {
                                foreach (ServerInfo server in group.Devices)
                                {
                                    if (server.Ip == ip)
                                        server.IsConnected = connected;
                                }
                            }
                            cmdConnect?.RaiseCanExecuteChanged();
                        });
            if (connected)
            {
                // The card is looked up or created inside Invoke, because Sessions is bound to the
                // UI; the assignments after it run on the calling thread.
                ScreenSession session = null;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (ScreenSession s in Sessions)
                    {
                        if (s.IpAddress == ip)
                        {
                            session = s;
                            break;
                        }
                    }
                    if (session == null)
                    {
                        session = new ScreenSession();
                        Sessions.Add(session);
                    }
                });
                session.PeerId = peerId;
                session.Address = address;
                session.IpAddress = ip;
                _sessionMap[peerId] = session;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    session.IsOnline = true;
                    session.IsConnected = true;
                    ApplyDynamicConfig(peerId);
                    // The render hook is added when the card just marked connected is the only
                    // connected one, which is the moment the count rises from 0 to 1.
                    if (Sessions.Count(s => s.IsConnected) == 1)
                    {
                        CompositionTarget.Rendering += CompositionTarget_Rendering;
                    }
                    RefreshMoreAllCommandsCanExecute();
                    Status = "正在请求连接，等对方确认 " + ip + "...";
                    cmdDisconnectSession?.RaiseCanExecuteChanged();
                });
                // The connect path returns here, so the config refresh and forced collection below
                // run only after a disconnect.
                return;
            }
            else
            {

                // Done on the calling thread, so frames still arriving for this peer id stop
                // finding a card right away.
                _sessionMap.TryRemove(peerId, out ScreenSession removedSession);
                DisconnectActivation(peerId);
                removedSession?.Cleanup();
                SessionDisconnected?.Invoke(peerId);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // 这些集合只在界面线程上改，网络线程不碰
                    _standalonePeerIds.Remove(peerId); _pausedPeerIds.Remove(peerId);
                    _lastPeerConfig.Remove(peerId); // 下次连接（可能复用同一 peerId）要重新下发推流参数
                    if (removedSession != null)
                    {
                        removedSession.PeerId = 0;
                        removedSession.IsConnected = false;
                        removedSession.IsActive = false;
                    }
                    if (!Sessions.Any(s => s.IsConnected))
                    {
                        CompositionTarget.Rendering -= CompositionTarget_Rendering;
                    }
                    // Example: an address in the rejected set counts as rejected. An address in
                    // neither set also counts as rejected, because it was never approved. Only an
                    // address found in the approved set counts as an ordinary disconnect, and each
                    // entry is consumed by Remove.
                    bool isRejected;
                    lock (_rejectedAddresses)
                    {
                        isRejected = _rejectedAddresses.Remove(address);
                    }
                    if (!isRejected)
                    {
                        lock (_approvedAddresses)
                        {
                            isRejected = !_approvedAddresses.Remove(address);
                        }
                    }
                    if (isRejected)
                    {
                        Status = "连接被拒绝 " + ip;
                    }
                    else
                    {
                        // The status is cleared when no card is connected any more.
                        Status = Sessions.Any(s => s.IsConnected) ? "已断开 " + ip : "";
                    }
                    cmdDisconnectSession?.RaiseCanExecuteChanged();
                });
            }
            // Resends configs for the remaining peers, since the number of connected cards feeds
            // the native-or-scaled choice.
            ApplyDynamicConfig(0);
            // A full blocking collection, then a wait for finalizers, then a second collection so
            // objects released by those finalizers are also reclaimed.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
        }
        /// <summary>
        /// Server messages go straight into the status, set on the UI thread.
        /// </summary>
        private void OnMessageReceived(string message)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Status = message;
            });
        }
        private void OnError(string error)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Status = "[错误] " + error;
            });
        }
        /// <summary>
        /// Marks only the connected card with this peer id as active; every other card becomes
        /// inactive.
        /// </summary>
        public void SetActiveSession(uint peerId)
        {
            _activePeerId = peerId;
            foreach (ScreenSession s in Sessions)
                s.IsActive = s.IsConnected && s.PeerId == peerId;
        }
        /// <summary>
        /// Clears the active flag on the first card with this peer id and forgets the active peer
        /// when it matches. Dispatcher.Invoke runs inline when already on the UI thread.
        /// </summary>
        private void DisconnectActivation(uint peerId)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (ScreenSession s in Sessions)
                {
                    if (s.PeerId == peerId)
                    {
                        s.IsActive = false;
                        break;
                    }
                }
                if (_activePeerId == peerId)
                    _activePeerId = null;
            });
        }
        /// <summary>
        /// Clears the active peer only when its card at this IP has already been marked
        /// disconnected.
        /// </summary>
        private void CancelActivationByIp(string ip)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (!_activePeerId.HasValue) return;
                foreach (ScreenSession s in Sessions)
                {
                    if (s.PeerId == _activePeerId.Value && s.IpAddress == ip && !s.IsConnected)
                    {
                        s.IsActive = false;
                        _activePeerId = null;
                        return;
                    }
                }
            });
        }
        private void UpdateSessionStatus()
        {
        }
        /// <summary>
        /// Builds the commands, then the Sessions collection and its change handler, then the
        /// UdpClient, clipboard monitor, group tree, login state and timers.
        /// </summary>
        public void Init()
        {
            cmdLogin = new RelayCommand(Login, false);
            cmdAddGroup = new RelayCommand(AddGroup, false);
            cmdConnect = new RelayCommand(Connect, () => selectedItem is ServerInfo s && !s.IsConnected && s.IsOnline, false);
            cmdConnectGroup = new RelayCommand(ConnectGroup, () => selectedItem is ServerGroup, false);
            cmdDisconnectSession = new RelayCommand<ScreenSession>(DisconnectSession, s => s != null && s.IsConnected, false);
            cmdCloseSession = new RelayCommand<ScreenSession>(CloseSession, false);
            cmdConnectSession = new RelayCommand<ScreenSession>(ConnectSession, s => s != null && !s.IsConnected && s.IsOnline, false);
            cmdStandalone = new RelayCommand<ScreenSession>(Standalone, false);
            cmdRestartSession = new RelayCommand<ScreenSession>(s => PowerControlWithConfirm(s, PowerAction.Restart, "重启"), s => s != null && s.IsConnected, false);
            cmdLogoffSession = new RelayCommand<ScreenSession>(s => PowerControlWithConfirm(s, PowerAction.Logoff, "注销"), s => s != null && s.IsConnected, false);
            cmdShutdownSession = new RelayCommand<ScreenSession>(s => PowerControlWithConfirm(s, PowerAction.Shutdown, "关机"), s => s != null && s.IsConnected, false);
            cmdWakeSession = new RelayCommand<ScreenSession>(WakeSession, s => SessionCanWake(s), false);
            cmdMoreOpenScreen = new RelayCommand<object>(MoreOpenScreen, false);
            // Paste to all needs at least one connected card and files on the clipboard, which is
            // why clipboard changes refresh this command.
            cmdPasteFileAll = new RelayCommand(PasteFileToAll, () => LiveSessions.Any() && ClipboardHasFileDrop(), false);
            cmdRestartAll = new RelayCommand(() => PowerControlAllWithConfirm(PowerAction.Restart, "重启"), () => LiveSessions.Any(), false);
            cmdLogoffAll = new RelayCommand(() => PowerControlAllWithConfirm(PowerAction.Logoff, "注销"), () => LiveSessions.Any(), false);
            cmdShutdownAll = new RelayCommand(() => PowerControlAllWithConfirm(PowerAction.Shutdown, "关机"), () => LiveSessions.Any(), false);
            cmdWakeAll = new RelayCommand(WakeAll, () => Sessions.Any(s => SessionCanWake(s)), false);
            cmdClearWall = new RelayCommand(ClearWall, () => Sessions.Any(), false);
            cmdConnectAll = new RelayCommand(ConnectAll, () => Sessions.Any(s => s.IsOnline && !s.IsConnected), false);
            cmdDisconnectWall = new RelayCommand(DisconnectAllWall, () => Sessions.Any(s => s.IsConnected), false);
            cmdEditGroup = new RelayCommand(EditGroup, () => selectedItem is ServerGroup g && g.GroupName != "所有电脑", false);
            cmdRemark = new RelayCommand(EditRemark, () => selectedItem is ServerInfo, false);
            // A server can be deleted from a named group in any state, but from the all-computers
            // group only while offline; the all-computers group itself can't be deleted. Both
            // follow DeleteServer's rules.
            cmdDelete = new RelayCommand(Delete, () => { if (selectedItem is ServerInfo s) return clickedParentGroup != null && (clickedParentGroup.GroupName != "所有电脑" || !s.IsOnline); if (selectedItem is ServerGroup g) return g.GroupName != "所有电脑"; return false; }, false);
            cmdWake = new RelayCommand(Wake, () => selectedItem is ServerInfo, false);
            cmdRestart = new RelayCommand(() => PowerControlSelected(PowerAction.Restart, "重启"), SelectedServerConnected, false);
            cmdLogoff = new RelayCommand(() => PowerControlSelected(PowerAction.Logoff, "注销"), SelectedServerConnected, false);
            cmdShutdown = new RelayCommand(() => PowerControlSelected(PowerAction.Shutdown, "关机"), SelectedServerConnected, false);
            cmdOpenLoginView = new RelayCommand<string>((tabName) => OpenLoginViewRequested?.Invoke(tabName), false);
            cmdOpenRegister = new RelayCommand(OpenRegister, false);
            cmdOpenFindBack = new RelayCommand(OpenFindBack, false);
            cmdOpenRecharge = new RelayCommand(OpenRecharge, false);
            cmdLogout = new RelayCommand(Logout, () => Config.LoginUser != null, false);
            cmdRecharge = new RelayCommand(Recharge, () => Config.LoginUser != null, false);
            cmdWebsite = new RelayCommand(OpenWebsite, false);
            cmdAdmin = new RelayCommand(OpenAdmin, false);
            cmdCheckUpdate = new RelayCommand(() =>
            {
                // The callback, which shows the up-to-date dialog, is posted to the dispatcher
                // because it may be called off the UI thread.
                AutoUpdater.ManualCheck(() =>
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        DialogErrorView dlg = new DialogErrorView("当前已是最新版本", HintType.Warning);
                        dlg.Owner = Application.Current.MainWindow;
                        dlg.ShowDialog();
                    }));
                });
            }, false);
            cmdMoreAll = new RelayCommand(OpenMoreAllMenu, false);
            cmdToggleLeft = new RelayCommand(ToggleLeftPanel, false);
            Sessions = new ObservableCollection<ScreenSession>();
            // Every add or remove refreshes the "all" commands, the on-wall flags and visibility,
            // then re-lays out the wall; removals also resend configs, because fewer cards can
            // switch peers to native streaming.
            Sessions.CollectionChanged += (s, e) =>
            {
                RefreshMoreAllCommandsCanExecute();
                UpdateSessionStatus(); RefreshOnWallFlags(); UpdateVisibilityStates();
                if (e.Action == NotifyCollectionChangedAction.Add)
                {

                    if (IsAutoArrange) ApplyAutoArrange(); else RecalcCellSize();
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {

                    if (IsAutoArrange) { ApplyAutoArrange(); ApplyDynamicConfig(0); }
                    else { RecalcCellSize(); ApplyDynamicConfig(0); }
                }
            };
            // Sets the starting column count through the property, so the layout bindings are
            // notified.
            ArrangeColumns = 2;
            // All handlers are attached before Start, so no event from the client is missed.
            _udpClient = new UdpClient();
            _udpClient.OnServerDiscovered += OnServerDiscovered;
            _udpClient.OnServerLost += OnServerLost;
            _udpClient.OnPeerConnectionStateChanged += OnPeerConnectionStateChanged;
            _udpClient.OnConnectionRejected += OnConnectionRejected;
            _udpClient.OnConnectionApproved += OnConnectionApproved;
            _udpClient.OnScreenFrame += OnScreenFrame;
            _udpClient.OnFileTransferAck += OnFileTransferAck;
            _udpClient.OnFileChunkAck += OnFileChunkAck;
            _udpClient.OnClipboardStamp += OnPeerClipboardStamp;
            _udpClient.OnError += OnError;
            _udpClient.OnMessageReceived += OnMessageReceived;
            _udpClient.Start();
            // The clipboard monitor feeds _localClipboardStamp, which decides whether Ctrl+V
            // pushes to a peer.
            _clipboardMonitor.OnClipboardChanged += OnLocalClipboardChanged;
            _clipboardMonitor.Start();
            // The scroll viewer exists only after the view has loaded, so the scroll handler is
            // attached in Loaded.
            _view.Loaded += (s, e) =>
            {
                var sv = _view.FindName("ScreenScrollViewer") as ScrollViewer;
                if (sv != null) sv.ScrollChanged += OnScreenScrollChanged;
            };
            // The all-computers group is added first, before loading. The lambda lets
            // GroupHelper.Load resolve an IP to the device object already in that group.
            obsServerGroup = new ObservableCollection<ServerGroup>();
            ServerGroup allGroup = new ServerGroup { GroupName = "所有电脑" };
            obsServerGroup.Add(allGroup);
            GroupHelper.Load(obsServerGroup,
                ip => allGroup.Devices.FirstOrDefault(d => d.Ip == ip));
            UpdateLoginState();
            RefreshMoreAllCommandsCanExecute();
            // Neither call is awaited; both swallow their own failures.
            TryAutoLoginAsync();
            LoadAllowRemoteLocalhostAsync();

            _onlineReportTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(ONLINE_REPORT_FIRST_MIN) };
            // The first tick switches the interval to 60 minutes, so reports go out 1 minute after
            // start and hourly after that.
            _onlineReportTimer.Tick += async (s, e) =>
            {
                _onlineReportTimer.Interval = TimeSpan.FromMinutes(ONLINE_REPORT_INTERVAL_MIN);
                await ReportOnlineAsync();
            };
            _onlineReportTimer.Start();
        }
        /// <summary>
        /// Reports the user name, the device count of the first group and how many of those are
        /// online. The last reported name is stored only after the call succeeds; any failure is
        /// swallowed.
        /// </summary>
        private async Task ReportOnlineAsync()
        {
            try
            {
                string userName = Config.LoginUser?.UserName;
                int totalSlots = 0;
                int onlineCount = 0;
                var allGroup = obsServerGroup?.FirstOrDefault();
                if (allGroup != null)
                {
                    totalSlots = allGroup.Devices.Count;
                    onlineCount = allGroup.Devices.Count(d => d.IsOnline);
                }
                await ClientReporter.ReportOnlineAsync(userName, totalSlots, onlineCount);
                _lastReportUserName = userName;
            }
            catch { }
        }
        /// <summary>
        /// Sends an extra report only when the logged-in name differs from the last one reported,
        /// such as after a login.
        /// </summary>
        private async Task TryReportUserNameChangedAsync()
        {
            if (string.Equals(Config.LoginUser?.UserName, _lastReportUserName, StringComparison.Ordinal))
                return;
            await ReportOnlineAsync();
        }
        /// <summary>
        /// Uses the saved user name and AES-encrypted password; nothing happens if either is
        /// missing. On a 200 result the login state is refreshed on the UI thread, and every
        /// failure is swallowed.
        /// </summary>
        private async Task TryAutoLoginAsync()
        {
            try
            {
                string userName = Utils.ReadAppConfig("UserName");
                string userPwd = Utils.ReadAppConfig("UserPwd");
                if (Utils.IsNullOrWhiteSpace(userName) || Utils.IsNullOrWhiteSpace(userPwd))
                    return;
                string password = EncryptHelper.AESDecrypt(userPwd);
                ApiResult result = await UserApiService.LoginAsync(userName, password);
                if (result != null && result.Code == 200)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        UpdateLoginState();
                    });
                }
            }
            catch { }
        }
        /// <summary>
        /// Copies the login into the bound properties, sets the membership flag with the same rule
        /// as IsVipActive, runs the heartbeat only while logged in and triggers the name-change
        /// report.
        /// </summary>
        public void UpdateLoginState()
        {
            if (Config.LoginUser != null)
            {
                LoginUserName = Config.LoginUser.UserName;
                EndAt = Config.LoginUser.EndAt.ToString("yyyy-MM-dd");
                IsVip = Config.LoginUser.IsActive && Config.LoginUser.EndAt > DateTime.Now;
            }
            else
            {
                LoginUserName = "登录/注册";
                EndAt = "";
                IsVip = false;
            }
            cmdLogout?.RaiseCanExecuteChanged();
            cmdRecharge?.RaiseCanExecuteChanged();
            EnsureHeartbeat(Config.LoginUser != null);
            TryReportUserNameChangedAsync();
        }
        /// <summary>
        /// The heartbeat timer is created once on first login, then started and stopped as the
        /// login state changes.
        /// </summary>
        private void EnsureHeartbeat(bool running)
        {
            if (running)
            {
                if (_loginHeartbeatTimer == null)
                {
                    _loginHeartbeatTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(HEARTBEAT_INTERVAL_SEC) };
                    _loginHeartbeatTimer.Tick += OnHeartbeatTick;
                }
                if (!_loginHeartbeatTimer.IsEnabled)
                    _loginHeartbeatTimer.Start();
            }
            else
            {
                _loginHeartbeatTimer?.Stop();
            }
        }
        /// <summary>
        /// Fetches the user status and reapplies the login state; errors are swallowed.
        /// </summary>
        private async void RefreshUserStatus()
        {
            if (string.IsNullOrEmpty(Config.Token))
                return;
            try
            {
                await UserApiService.GetUserStatusAsync();
                UpdateLoginState();
            }
            catch { }
        }
        /// <summary>
        /// Every 60 s while logged in. A missing token stops the timer; otherwise the user status
        /// is fetched and the login state refreshed, so an expiring membership turns IsVip off.
        /// </summary>
        private async void OnHeartbeatTick(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(Config.Token))
            {
                _loginHeartbeatTimer?.Stop();
                return;
            }
            try
            {
                await UserApiService.GetUserStatusAsync();
                UpdateLoginState();
            }
            catch { }
        }
        /// <summary>
        /// Appends count cards with consecutive peer ids starting at 90001. They go only into
        /// Sessions, not _sessionMap, so no frames are routed to them.
        /// </summary>
        private void AddMockSessions(int count)
        {
            for (int i = 0; i < count; i++)
            {
                uint mockPeerId = (uint)(90001 + i);
                string ip = $"192.168.1.{100 + i}";
                ScreenSession session = new ScreenSession
                {
                    PeerId = mockPeerId,
                    Address = ip + ":12345",
                    IpAddress = ip
                };
                Sessions.Add(session);
            }
        }
        /// <summary>
        /// Detaches the render hook, stops the heartbeat, disposes the UdpClient, stops the
        /// clipboard monitor and empties the peer map before the base cleanup.
        /// </summary>
        public override void Cleanup()
        {
            System.Windows.Media.CompositionTarget.Rendering -= CompositionTarget_Rendering;
            _loginHeartbeatTimer?.Stop();
            _udpClient?.Dispose();
            _clipboardMonitor?.Stop();
            _sessionMap.Clear();
            base.Cleanup();
        }
    }
}
