using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using pelsaTia.Share;

namespace pelsaTia.Host.Core
{
    /// <summary>
    /// 被控端服务器：在 ip:port 上运行 ENet 主机（3 个通道：0 发送画面，1 接收不可靠的输入，
    /// 2 双向收发可靠的控制与文件数据），运行期间定时向 UDP 58887 广播 "ip:port|MAC"，停止时广播下线通知。
    /// </summary>
    public class UdpServer : IDisposable
    {
        /// <summary>与控制端 UdpClient 的连接密钥一致，不符的连接立即断开</summary>
        private const uint CONNECT_KEY = 0x7A79526D;
        private const int DISCOVERY_PORT = 58887;
        private const int BROADCAST_INTERVAL_MS = 3000;
        private const int MAX_PEERS = 64;
        // 收到控制端的 StreamMode 之前使用的推流参数（原始分辨率）
        private const int DEFAULT_FPS = 10;
        private const int DEFAULT_QUALITY = 60;

        public event Action<bool, bool> OnConnectionStateChanged;
        public event Action<string> OnMessageReceived;
        public event Action<string> OnStart;
        public event Action<string> OnStop;
        public event Action<string> OnError;

        private volatile bool _running;
        public bool IsRunning => _running;
        /// <summary>至少有一个已获批准的控制端</summary>
        public bool IsConnected => _controllers.Values.Any(x => x.Approved && !x.Closed);
        public bool RequireConnectConfirmation { get; set; }
        public string LastStartError { get; private set; }

        private ENet.Host _host;
        private readonly object _lock = new object();
        private readonly object _startLock = new object();
        private readonly ManualResetEvent _stopSignal = new ManualResetEvent(false);
        private Thread _pollThread;
        private Thread _broadcastThread;
        private System.Net.Sockets.UdpClient _broadcastClient;
        private IPEndPoint _broadcastEndPoint;
        private string _serverInfo;
        private string _mac;
        private ClipboardMonitor _clipboardMonitor;
        private readonly ConcurrentDictionary<uint, Controller> _controllers = new ConcurrentDictionary<uint, Controller>();

        /// <summary>一个已连接的控制端</summary>
        private class Controller
        {
            public ENet.Peer Peer;
            public string Address;
            public volatile bool Approved;
            public volatile bool Closed;
            /// <summary>最近一次推流参数（整包替换，读取时不会看到半新半旧的值）</summary>
            public volatile UdpPackage StreamConfig = UdpPackage.CreateStreamModeConfig(0, 0, DEFAULT_FPS, DEFAULT_QUALITY);
            /// <summary>正在接收的文件，只在轮询线程上访问</summary>
            public readonly Dictionary<int, FileStream> Files = new Dictionary<int, FileStream>();
            /// <summary>元数据一步成功（文件已打开或文件夹已建立）的传输，只有它们在完成时确认</summary>
            public readonly HashSet<int> Ready = new HashSet<int>();
        }

        public bool Start(string ip, ushort port)
        {
            lock (_startLock)
            {
                if (_running) { LastStartError = "服务器已经在运行"; return false; }
                LastStartError = null;
                ENet.Address address = new ENet.Address();
                if (!address.SetIP(ip))
                {
                    LastStartError = "IP 地址无效: " + ip;
                    return false;
                }
                address.Port = port;
                try
                {
                    ENet.Library.Initialize();
                    ENet.Host host = new ENet.Host();
                    host.Create(address, MAX_PEERS, 3);
                    _host = host;
                }
                catch (Exception ex)
                {
                    ENet.Library.Deinitialize();
                    LastStartError = string.Format("无法在 {0}:{1} 上启动服务器（端口可能已被占用）: {2}", ip, port, ex.Message);
                    OnError?.Invoke(LastStartError);
                    return false;
                }

                _serverInfo = string.Format("{0}:{1}", ip, port);
                _mac = LocalNetwork.GetMacAddress(ip);
                try
                {
                    // 定向广播：监听地址的最后一段换成 255
                    byte[] b = IPAddress.Parse(ip).GetAddressBytes();
                    b[3] = 255;
                    _broadcastEndPoint = new IPEndPoint(new IPAddress(b), DISCOVERY_PORT);
                    _broadcastClient = new System.Net.Sockets.UdpClient { EnableBroadcast = true };
                }
                catch (Exception ex)
                {
                    OnError?.Invoke("广播初始化失败: " + ex.Message);
                }

                _stopSignal.Reset();
                _running = true;
                _pollThread = new Thread(PollLoop) { IsBackground = true, Name = "UdpServer.Poll" };
                _pollThread.Start();
                _broadcastThread = new Thread(BroadcastLoop) { IsBackground = true, Name = "UdpServer.Broadcast" };
                _broadcastThread.Start();

                // 剪贴板监视依赖 user32，只在 Windows 上启动
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    _clipboardMonitor = new ClipboardMonitor();
                    _clipboardMonitor.OnClipboardChanged += OnHostClipboardChanged;
                    _clipboardMonitor.Start();
                }
            }
            OnStart?.Invoke("服务器已启动 " + _serverInfo);
            OnConnectionStateChanged?.Invoke(true, false);
            return true;
        }

        public void Stop()
        {
            lock (_startLock)
            {
                if (!_running) return;
                _running = false;
                _stopSignal.Set();
                _broadcastThread?.Join(2000);
                // 广播线程结束后再发下线通知，免得最后一次在线广播排在它后面
                SendDiscovery(UdpPackage.CreateOffline(_serverInfo));
                _pollThread?.Join(2000);

                if (_clipboardMonitor != null)
                {
                    _clipboardMonitor.OnClipboardChanged -= OnHostClipboardChanged;
                    _clipboardMonitor.Stop();
                    _clipboardMonitor = null;
                }

                lock (_lock)
                {
                    foreach (Controller c in _controllers.Values)
                    {
                        c.Closed = true;
                        c.Peer.DisconnectNow(0);
                    }
                    _host.Dispose();
                    _host = null;
                }
                foreach (Controller c in _controllers.Values)
                    CloseFiles(c);
                _controllers.Clear();
                ENet.Library.Deinitialize();
                try { _broadcastClient?.Close(); } catch { }
                _broadcastClient = null;
            }
            OnStop?.Invoke("服务器已停止 " + _serverInfo);
            OnConnectionStateChanged?.Invoke(false, false);
        }

        public void Dispose()
        {
            Stop();
        }

        private void BroadcastLoop()
        {
            while (_running)
            {
                SendDiscovery(UdpPackage.CreateBroadcast(_serverInfo + "|" + _mac));
                _stopSignal.WaitOne(BROADCAST_INTERVAL_MS);
            }
        }

        private void SendDiscovery(UdpPackage package)
        {
            try
            {
                if (_broadcastClient == null) return;
                byte[] data = package.Serialize();
                _broadcastClient.Send(data, data.Length, _broadcastEndPoint);
            }
            catch (Exception ex)
            {
                OnError?.Invoke("广播发送失败: " + ex.Message);
            }
        }

        private void PollLoop()
        {
            while (_running)
            {
                try
                {
                    ENet.Event netEvent;
                    int result;
                    lock (_lock)
                    {
                        if (_host == null) break;
                        result = _host.Service(10, out netEvent);
                    }
                    if (result > 0)
                        HandleEvent(netEvent);
                    else
                        Thread.Sleep(1);
                }
                catch (Exception ex)
                {
                    OnError?.Invoke("轮询异常: " + ex.Message);
                }
            }
        }

        private void HandleEvent(ENet.Event netEvent)
        {
            uint peerId = netEvent.Peer.ID;
            switch (netEvent.Type)
            {
                case ENet.EventType.Connect:
                    {
                        string address = string.Format("{0}:{1}", netEvent.Peer.IP, netEvent.Peer.Port);
                        if (netEvent.Data != CONNECT_KEY)
                        {
                            lock (_lock) netEvent.Peer.DisconnectNow(0);
                            OnMessageReceived?.Invoke("已拒绝 " + address + "：连接密钥不正确");
                            return;
                        }
                        Controller c = new Controller { Peer = netEvent.Peer, Address = address };
                        _controllers[peerId] = c;
                        OnMessageReceived?.Invoke("控制端 " + address + " 请求连接");
                        if (RequireConnectConfirmation)
                            AskConfirmation(c);
                        else
                            Approve(c);
                    }
                    break;

                case ENet.EventType.Disconnect:
                case ENet.EventType.Timeout:
                    {
                        Controller c;
                        if (_controllers.TryRemove(peerId, out c))
                        {
                            c.Closed = true;
                            CloseFiles(c);
                            OnMessageReceived?.Invoke("控制端 " + c.Address + " 已断开");
                            if (c.Approved) RaiseState();
                        }
                    }
                    break;

                case ENet.EventType.Receive:
                    {
                        ENet.Packet packet = netEvent.Packet;
                        UdpPackage package = new UdpPackage();
                        Controller c;
                        try
                        {
                            byte[] data = new byte[packet.Length];
                            packet.CopyTo(data);
                            if (!_controllers.TryGetValue(peerId, out c)) return;
                            package.Deserialize(data, 0, data.Length);
                            // 控制端连上即发推流参数，确认前先记下；其余数据在获批准前一律忽略
                            if (c.Approved) HandlePackage(c, package);
                            else if (package.Type == PackageType.StreamMode) c.StreamConfig = package;
                        }
                        catch (Exception ex)
                        {
                            OnError?.Invoke("处理 " + package.Type + " 失败: " + ex.Message);
                        }
                        finally
                        {
                            packet.Dispose();
                        }
                    }
                    break;
            }
        }

        private void HandlePackage(Controller c, UdpPackage p)
        {
            switch (p.Type)
            {
                case PackageType.MouseEvent:
                    Win32Input.Mouse(p.MouseAction, p.MouseButton, p.MouseX, p.MouseY, p.MouseWheelDelta);
                    break;
                case PackageType.KeyboardEvent:
                    if (p.KeyboardAction == KeyboardAction.TextInput)
                        Win32Input.Text(p.KeyText);
                    else
                        Win32Input.Key(p.KeyCode, p.ScanCode, p.Flags);
                    break;
                case PackageType.StreamMode:
                    c.StreamConfig = p;
                    break;
                case PackageType.FileTransfer:
                    HandleFile(c, p);
                    break;
                case PackageType.FileBrowse:
                    HandleBrowse(c, p);
                    break;
                case PackageType.PowerControl:
                    OnMessageReceived?.Invoke("控制端 " + c.Address + " 请求电源操作: " + p.PowerAction);
                    if (p.PowerAction == PowerAction.Restart) Win32Power.ExitWindowsRestart();
                    else if (p.PowerAction == PowerAction.Logoff) Win32Power.ExitWindowsLogoff();
                    else if (p.PowerAction == PowerAction.Shutdown) Win32Power.ExitWindowsShutdown();
                    break;
                case PackageType.Clipboard:
                    SetClipboardAndPaste(p.ClipboardText);
                    break;
            }
        }

        private void AskConfirmation(Controller c)
        {
            Thread t = new Thread(() =>
            {
                bool ok = false;
                try
                {
                    ok = MessageBox.Show("控制端 " + c.Address + " 请求连接本机，是否允许？", "连接确认",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2,
                        MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Yes;
                }
                catch (Exception ex)
                {
                    OnError?.Invoke("连接确认失败: " + ex.Message);
                }
                if (c.Closed || !_running) return;
                if (ok) Approve(c);
                else
                {
                    Send(c, 2, new UdpPackage { Type = PackageType.ConnectionReject, Timestamp = DateTime.UtcNow.Ticks }, ENet.PacketFlags.Reliable);
                    lock (_lock)
                    {
                        if (!c.Closed && _host != null) c.Peer.Disconnect(0);
                    }
                    OnMessageReceived?.Invoke("已拒绝控制端 " + c.Address);
                }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
        }

        private void Approve(Controller c)
        {
            c.Approved = true;
            Send(c, 2, new UdpPackage { Type = PackageType.ConnectionApproved, Timestamp = DateTime.UtcNow.Ticks }, ENet.PacketFlags.Reliable);
            OnMessageReceived?.Invoke("控制端 " + c.Address + " 已连接");
            RaiseState();
            Thread t = new Thread(() => StreamLoop(c)) { IsBackground = true, Name = "UdpServer.Stream" };
            t.Start();
        }

        private void RaiseState()
        {
            OnConnectionStateChanged?.Invoke(_running, IsConnected);
        }

        /// <summary>按该控制端的推流参数截取主屏幕、缩放、编码并发送，直到断开；参数全为 0 时暂停</summary>
        private void StreamLoop(Controller c)
        {
            Bitmap screen = null;
            try
            {
                while (_running && !c.Closed)
                {
                    UdpPackage cfg = c.StreamConfig;
                    if (cfg.ConfigTargetWidth == 0 && cfg.ConfigTargetHeight == 0 && cfg.ConfigFrameRate == 0 && cfg.ConfigJPEGQuality == 0)
                    {
                        Thread.Sleep(50);
                        continue;
                    }
                    DateTime begin = DateTime.UtcNow;
                    try
                    {
                        Rectangle bounds = Screen.PrimaryScreen.Bounds;
                        if (screen == null || screen.Width != bounds.Width || screen.Height != bounds.Height)
                        {
                            screen?.Dispose();
                            screen = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format24bppRgb);
                        }
                        using (Graphics g = Graphics.FromImage(screen))
                            g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size);

                        int w = cfg.ConfigTargetWidth, h = cfg.ConfigTargetHeight;
                        byte[] jpeg;
                        if (w > 0 && h > 0 && (w != bounds.Width || h != bounds.Height))
                        {
                            using (Bitmap scaled = new Bitmap(w, h, PixelFormat.Format24bppRgb))
                            {
                                using (Graphics g = Graphics.FromImage(scaled))
                                {
                                    g.InterpolationMode = InterpolationMode.Bilinear;
                                    g.DrawImage(screen, 0, 0, w, h);
                                }
                                jpeg = ImageEncode.ToJpeg(scaled, cfg.ConfigJPEGQuality);
                            }
                        }
                        else
                        {
                            w = bounds.Width;
                            h = bounds.Height;
                            jpeg = ImageEncode.ToJpeg(screen, cfg.ConfigJPEGQuality);
                        }
                        Send(c, 0, UdpPackage.CreateScreenFrame(w, h, jpeg, bounds.Width, bounds.Height), ENet.PacketFlags.None);
                    }
                    catch (Exception ex)
                    {
                        OnError?.Invoke("屏幕采集失败: " + ex.Message);
                        Thread.Sleep(1000);
                    }
                    int wait = 1000 / Math.Max(1, cfg.ConfigFrameRate) - (int)(DateTime.UtcNow - begin).TotalMilliseconds;
                    if (wait > 0) Thread.Sleep(wait);
                }
            }
            finally
            {
                screen?.Dispose();
            }
        }

        private void HandleFile(Controller c, UdpPackage p)
        {
            int id = p.FileTransferId;
            switch (p.FileStage)
            {
                case FileTransferStage.Meta:
                    {
                        CloseFile(c, id);
                        c.Ready.Remove(id);
                        string dir = p.FileSaveTarget == FileSaveTarget.CurrentDir ? Environment.CurrentDirectory : p.FileSavePath;
                        // 文件名可带以 '/' 分隔的相对路径，以 '/' 结尾的是要建立的文件夹
                        string target = Path.Combine(dir, p.FileName.Replace('/', Path.DirectorySeparatorChar));
                        if (p.FileName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(target);
                            OnMessageReceived?.Invoke("已建立文件夹 " + target);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                            c.Files[id] = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.Read);
                            OnMessageReceived?.Invoke("开始接收文件 " + target + " (" + Utils.FormatByteSize(p.FileSize) + ")");
                        }
                        c.Ready.Add(id);
                    }
                    break;
                case FileTransferStage.Chunk:
                    {
                        FileStream fs;
                        if (!c.Files.TryGetValue(id, out fs))
                        {
                            OnError?.Invoke("收到未知传输的文件块: " + id);
                            return;
                        }
                        fs.Position = p.ChunkOffset;
                        fs.Write(p.ChunkData, 0, p.ChunkData.Length);
                        Send(c, 2, UdpPackage.CreateFileChunkAck(id, p.ChunkOffset + p.ChunkData.Length), ENet.PacketFlags.Reliable);
                    }
                    break;
                case FileTransferStage.Complete:
                    CloseFile(c, id);
                    if (c.Ready.Remove(id))
                        Send(c, 2, UdpPackage.CreateFileTransferAck(id), ENet.PacketFlags.Reliable);
                    break;
            }
        }

        private static void CloseFile(Controller c, int id)
        {
            FileStream fs;
            if (c.Files.TryGetValue(id, out fs))
            {
                c.Files.Remove(id);
                fs.Dispose();
            }
        }

        private static void CloseFiles(Controller c)
        {
            foreach (int id in c.Files.Keys.ToList())
            {
                try { CloseFile(c, id); } catch { }
            }
        }

        /// <summary>空路径返回盘符列表，否则返回该文件夹的子文件夹（完整路径）；应答原样带回请求的路径</summary>
        private void HandleBrowse(Controller c, UdpPackage p)
        {
            string[] dirs = null;
            string error = null;
            try
            {
                dirs = string.IsNullOrEmpty(p.BrowsePath) ? Directory.GetLogicalDrives() : Directory.GetDirectories(p.BrowsePath);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            Send(c, 2, UdpPackage.CreateFileBrowseResponse(p.BrowsePath, dirs, error), ENet.PacketFlags.Reliable);
        }

        /// <summary>设置本机剪贴板并粘贴（控制端已吞掉 Ctrl+V，并在本机松开了 Ctrl）</summary>
        private void SetClipboardAndPaste(string text)
        {
            Thread t = new Thread(() =>
            {
                try
                {
                    Clipboard.SetText(text);
                }
                catch (Exception ex)
                {
                    OnError?.Invoke("设置剪贴板失败: " + ex.Message);
                    return;
                }
                try
                {
                    Win32Input.Paste();
                }
                catch (Exception ex)
                {
                    OnError?.Invoke("粘贴失败: " + ex.Message);
                }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            t.Join();
        }

        private void OnHostClipboardChanged()
        {
            UdpPackage stamp = UdpPackage.CreateClipboardStamp(DateTime.UtcNow.Ticks);
            foreach (Controller c in _controllers.Values)
            {
                if (c.Approved) Send(c, 2, stamp, ENet.PacketFlags.Reliable);
            }
        }

        private void Send(Controller c, byte channel, UdpPackage package, ENet.PacketFlags flags)
        {
            byte[] data = package.Serialize();
            lock (_lock)
            {
                if (_host == null || c.Closed) return;
                ENet.Packet packet = new ENet.Packet();
                packet.Create(data, flags);
                c.Peer.Send(channel, ref packet);
                _host.Flush();
            }
        }
    }
}
