/*
 * Runs the client side of an ENet link to many servers at once and listens for LAN broadcasts that
 * announce them. Start creates the host, launches a background poll task that services it and
 * turns ENet events into the public C# events, and opens the discovery socket; Dispose shuts all
 * of this down. Every host and peer call is made under _lock. Each server moves through three peer
 * maps: pending after Connect, connected on the ENet Connect event, and removed on Disconnect or
 * Timeout. Input goes unreliably on channel 1, while stream settings, power, clipboard and file
 * packages go reliably on channel 2.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ENet;
using pelsaTia.Share;

namespace pelsaTia.Client.Core
{
    /// <summary>
    /// The public events are raised on the poll task, timer or discovery threads, and nothing here
    /// marshals them to the UI thread, so WPF handlers must dispatch themselves.
    /// </summary>
    public class UdpClient : IDisposable
    {
        private ENet.Host _host;
        /// <summary>
        /// Guards the ENet host and every Connect, Send, Disconnect and Service call. PollEvents
        /// holds it for up to 10 ms per Service call, so senders may wait that long.
        /// </summary>
        private readonly object _lock = new object();
        private bool _pollRunning;

        private System.Net.Sockets.UdpClient _discoveryClient;
        private Thread _discoveryThread;
        private volatile bool _discoveryRunning;
        /// <summary>
        /// Maps the "ip:port" of each broadcasting server to the time it was last heard; the
        /// cleanup timer reads it to decide when to raise OnServerLost.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> _servers;
        private System.Timers.Timer _cleanupTimer;
        private System.Timers.Timer _discoveryRetryTimer;

        private const uint CONNECT_KEY = 0x7A79526D;
        /// <summary>
        /// Sizes the host's peer slots and, in Connect, caps connected plus pending peers together.
        /// </summary>
        private const int MAX_PEERS = 200;
        /// <summary>
        /// Connected peers keyed by ENet peer ID; entries are added only when a Connect event
        /// matches a pending request.
        /// </summary>
        private readonly ConcurrentDictionary<uint, ENet.Peer> _peers = new ConcurrentDictionary<uint, ENet.Peer>();
        /// <summary>
        /// The "ip:port" that each connected peer reported in its Connect event;
        /// DisconnectByAddress matches against these strings.
        /// </summary>
        private readonly ConcurrentDictionary<uint, string> _peerAddresses = new ConcurrentDictionary<uint, string>();
        /// <summary>
        /// Outstanding connection requests keyed by peer ID, each holding the "ip:port" key that
        /// was passed to Connect.
        /// </summary>
        private readonly ConcurrentDictionary<uint, string> _pendingPeers = new ConcurrentDictionary<uint, string>();

        public event Action<string> OnMessageReceived;
        public event Action<string> OnError;
        public event Action<string, int, string> OnServerDiscovered;
        public event Action<string, int> OnServerLost;
        public event Action<uint, string, bool> OnPeerConnectionStateChanged;
        public event Action<string> OnConnectionRejected;
        public event Action<string> OnConnectionApproved;
        public event Action<uint, byte[], int, int, int, int> OnScreenFrame;
        public event Action<uint, string, string[], string> OnFileBrowse;
        public event Action<int> OnFileTransferAck;
        public event Action<int, long> OnFileChunkAck;
        public event Action<uint, long> OnClipboardStamp;

        /// <summary>
        /// Counts only peers whose Connect event has arrived; pending requests do not make this
        /// true.
        /// </summary>
        public bool IsConnected => !_peers.IsEmpty;
        public int ActivePeerCount => _peers.Count;

        public UdpClient()
        {
            _servers = new ConcurrentDictionary<string, DateTime>();
        }

        public void Start()
        {
            // Paired with Library.Deinitialize at the end of Dispose.
            ENet.Library.Initialize();

            _host = new ENet.Host();
            // A null address means the host does not listen for incoming peers; it allows 200
            // peers and three channels, 0 to 2, of which only 1 and 2 are used for sending.
            _host.Create(null, MAX_PEERS, 3);

            _pollRunning = true;
            // The poll task must be running before any Connect can complete, because the Connect
            // event reaches the maps only through PollEvents.
            Task.Run(() => PollEvents());

            StartBroadcastListener();
        }

        private void StartBroadcastListener()
        {
            // While the port is busy, Start blocks here for up to about 4.5 s: ten bind attempts
            // with nine 500 ms waits between them.
            _discoveryClient = TryBindDiscoverySocket(58887);
            if (_discoveryClient == null)
            {
                // A null result, whatever its cause, hands over to the background timer that
                // retries every 5 s.
                StartDiscoveryBindRetry(58887);
                return;
            }
            StartDiscoveryWorking();
        }

        private void StartDiscoveryWorking()
        {
            try
            {
                _discoveryClient.EnableBroadcast = true;
                // The flag is set before the thread starts so that DiscoveryLoop does not see
                // false and exit at once.
                _discoveryRunning = true;

                _discoveryThread = new Thread(DiscoveryLoop)
                {
                    IsBackground = true
                };
                _discoveryThread.Start();

                // Every 5 s, drops servers not heard for more than 10 s, so a silent server is
                // reported lost between 10 and 15 s after its last broadcast.
                _cleanupTimer = new System.Timers.Timer(5000);
                _cleanupTimer.Elapsed += (sender, e) =>
                {
                    var now = DateTime.Now;
                    var expired = new System.Collections.Generic.List<string>();
                    foreach (var kvp in _servers)
                    {
                        if ((now - kvp.Value).TotalSeconds > 10)
                        {
                            expired.Add(kvp.Key);
                        }
                    }
                    foreach (var key in expired)
                    {
                        DateTime removed;
                        // Reporting only on a successful TryRemove means a server already removed
                        // by a ServerOffline package does not get a second OnServerLost here.
                        if (_servers.TryRemove(key, out removed))
                        {
                            // Keys are built as "ip:port", so splitting on ':' recovers both
                            // parts; a key that does not split into exactly two parts is removed
                            // without an event.
                            var parts = key.Split(':');
                            int port;
                            if (parts.Length == 2 && int.TryParse(parts[1], out port))
                            {
                                OnServerLost?.Invoke(parts[0], port);
                            }
                        }
                    }
                };
                _cleanupTimer.AutoReset = true;
                _cleanupTimer.Start();

                OnMessageReceived?.Invoke("正在监听服务器广播...");
            }
            catch (Exception ex)
            {
                OnError?.Invoke("启动监听异常: " + ex.Message);
            }
        }

        private System.Net.Sockets.UdpClient CreateReusableUdpListener(int port)
        {
            // Turning off exclusive use and setting ReuseAddress lets other sockets on this
            // machine bind the same discovery port as well.
            var client = new System.Net.Sockets.UdpClient { ExclusiveAddressUse = false };
            try
            {
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            }
            catch
            {
                // 绑定失败（端口被占）时关掉这个套接字，重试不再每次漏一个句柄
                client.Dispose();
                // Rethrowing keeps the SocketException, so callers can tell a busy port from other
                // failures by its SocketErrorCode.
                throw;
            }
            return client;
        }

        private System.Net.Sockets.UdpClient TryBindDiscoverySocket(int port)
        {
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    return CreateReusableUdpListener(port);
                }
                catch (SocketException ex)
                {
                    // Any error other than a busy port gives up at once without waiting.
                    if (ex.SocketErrorCode != SocketError.AddressAlreadyInUse)
                        return null;
                    if (i < 9)
                        Thread.Sleep(500);
                }
            }
            return null;
        }

        private void StartDiscoveryBindRetry(int port)
        {
            // A retry timer that already exists is left alone, so repeated failures never stack up
            // timers.
            if (_discoveryRetryTimer != null) return;
            OnMessageReceived?.Invoke("局域网自动发现未启动(端口被占用)，正在后台自动恢复...");
            _discoveryRetryTimer = new System.Timers.Timer(5000)
            {
                AutoReset = true
            };
            _discoveryRetryTimer.Elapsed += (sender, e) =>
            {
                try
                {
                    // Each tick tries one bind. On success it tears down this timer, installs the
                    // socket and starts the same listening path as a first-time bind.
                    var client = CreateReusableUdpListener(port);
                    _discoveryRetryTimer.Stop();
                    _discoveryRetryTimer?.Dispose();
                    _discoveryRetryTimer = null;
                    _discoveryClient = client;
                    OnMessageReceived?.Invoke("局域网自动发现已恢复");
                    StartDiscoveryWorking();
                }
                catch (SocketException ex)
                {
                    // Only a busy port keeps the timer ticking; any other socket error stops
                    // retrying and is reported once.
                    if (ex.SocketErrorCode != SocketError.AddressAlreadyInUse)
                    {
                        _discoveryRetryTimer.Stop();
                        _discoveryRetryTimer?.Dispose();
                        _discoveryRetryTimer = null;
                        OnError?.Invoke("启动监听异常: " + ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    _discoveryRetryTimer.Stop();
                    _discoveryRetryTimer?.Dispose();
                    _discoveryRetryTimer = null;
                    OnError?.Invoke("启动监听异常: " + ex.Message);
                }
            };
            _discoveryRetryTimer.Start();
        }

        /// <summary>
        /// Runs as the entry point of a background thread, but because it is async void, the thread
        /// only runs until the first awaited receive; the loop then carries on in continuations.
        /// </summary>
        private async void DiscoveryLoop()
        {
            while (_discoveryRunning)
            {
                try
                {
                    // ConfigureAwait(false) keeps the continuations off any captured context, so
                    // the loop keeps running on pool threads.
                    var result = await _discoveryClient.ReceiveAsync().ConfigureAwait(false);

                    var package = new UdpPackage();
                    package.Deserialize(result.Buffer, 0, result.Buffer.Length);

                    if (package.Type == PackageType.Broadcast)
                    {
                        // Broadcast data has the form "ip:port|name"; the name part is optional
                        // and defaults to empty.
                        var parts = package.Data.Split('|');
                        string endPoint = parts[0];
                        string serverName = parts.Length > 1 ? parts[1] : "";
                        var ipPort = endPoint.Split(':');
                        int port;
                        if (ipPort.Length != 2 || !int.TryParse(ipPort[1], out port))
                            continue;

                        string serverKey = string.Format("{0}:{1}", ipPort[0], port);
                        // Refreshes the last-seen time that the cleanup timer checks.
                        // OnServerDiscovered fires on every broadcast, not only the first, so
                        // handlers must tolerate repeats.
                        _servers.AddOrUpdate(serverKey, DateTime.Now, (k, v) => DateTime.Now);

                        OnServerDiscovered?.Invoke(ipPort[0], port, serverName);
                    }
                    else if (package.Type == PackageType.ServerOffline)
                    {
                        // Only the "ip:port" before the first '|' is used. Even a server never
                        // seen before raises OnServerLost, provided its port parses.
                        var ipPort = package.Data.Split('|')[0].Split(':');
                        int port;
                        if (ipPort.Length == 2 && int.TryParse(ipPort[1], out port))
                        {
                            string serverKey = string.Format("{0}:{1}", ipPort[0], port);
                            DateTime removed;
                            _servers.TryRemove(serverKey, out removed);
                            OnServerLost?.Invoke(ipPort[0], port);
                        }
                    }
                }
                catch (ObjectDisposedException) { }
                catch (Exception ex)
                {
                    OnError?.Invoke("广播接收异常: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Only starts a connection attempt. The outcome arrives later through
        /// OnPeerConnectionStateChanged from the poll task, and the status messages below are the
        /// only immediate feedback.
        /// </summary>
        public void Connect(string serverIP, int serverPort)
        {
            // Duplicate detection compares this string exactly, so the same server given as a
            // different IP text counts as a new target.
            string key = string.Format("{0}:{1}", serverIP, serverPort);

            foreach (var kvp in _peerAddresses)
            {
                if (kvp.Value == key)
                {
                    OnMessageReceived?.Invoke("已连接到 " + serverIP);
                    return;
                }
            }
            foreach (var kvp in _pendingPeers)
            {
                if (kvp.Value == key)
                {
                    OnMessageReceived?.Invoke("正在连接 " + serverIP);
                    return;
                }
            }

            // Pending attempts count toward the limit, so, for example, 150 connected plus 50
            // pending peers refuses any new request.
            if (_peers.Count + _pendingPeers.Count >= MAX_PEERS)
            {
                OnMessageReceived?.Invoke(string.Format("已达到最大连接数 {0}", MAX_PEERS));
                return;
            }

            try
            {
                lock (_lock)
                {
                    ENet.Address address = new ENet.Address();
                    address.SetIP(serverIP);
                    address.Port = (ushort)serverPort;
                    // Requests three channels to match the host and sends CONNECT_KEY as the
                    // connection data.
                    ENet.Peer peer = _host.Connect(address, 3, CONNECT_KEY);
                    // This registration happens while the lock is still held. Because PollEvents
                    // also runs Service under _lock, the Connect event cannot be handled before
                    // the peer is recorded as pending.
                    _pendingPeers[peer.ID] = key;
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke("连接异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Requests a graceful disconnect only; the peer stays in the maps until HandleEvent
        /// receives its Disconnect or Timeout event.
        /// </summary>
        public void Disconnect(uint peerId)
        {
            try
            {
                lock (_lock)
                {
                    ENet.Peer peer;
                    if (_peers.TryGetValue(peerId, out peer) && peer.IsSet)
                    {
                        peer.Disconnect(0);
                    }
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke("断开异常: " + ex.Message);
            }
        }

        public void DisconnectAll()
        {
            try
            {
                lock (_lock)
                {
                    foreach (var kvp in _peers)
                    {
                        if (kvp.Value.IsSet)
                        {
                            kvp.Value.Disconnect(0);
                        }
                    }
                }
                // Blocks the caller for 50 ms after queuing the disconnects; the map entries are
                // removed later by HandleEvent, as in Disconnect.
                Thread.Sleep(50);
            }
            catch (Exception ex)
            {
                OnError?.Invoke("断开全部异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Closes every connection to one "ip:port" and cancels any pending request for it. Unlike
        /// Disconnect, the entries are removed here directly, and this path raises no
        /// OnPeerConnectionStateChanged.
        /// </summary>
        public void DisconnectByAddress(string ip, int port)
        {
            string key = string.Format("{0}:{1}", ip, port);
            var peerIdsToRemove = new System.Collections.Generic.List<uint>();

            try
            {
                lock (_lock)
                {
                    foreach (var kvp in _peers)
                    {
                        string address;
                        if (_peerAddresses.TryGetValue(kvp.Key, out address) && address == key)
                        {
                            if (kvp.Value.IsSet)
                            {
                                // DisconnectNow drops the peer at once instead of waiting for a
                                // disconnect handshake.
                                kvp.Value.DisconnectNow(0);
                            }
                            // IDs are collected first and removed after the loop rather than while
                            // _peers is being enumerated.
                            peerIdsToRemove.Add(kvp.Key);
                        }
                    }
                    foreach (var peerId in peerIdsToRemove)
                    {
                        ENet.Peer removedPeer;
                        _peers.TryRemove(peerId, out removedPeer);
                        string removedAddr;
                        _peerAddresses.TryRemove(peerId, out removedAddr);
                    }
                    // 同时清理 pending 中指向已断开目标的条目
                    foreach (var kvp in _pendingPeers)
                    {
                        // A request removed here and answered later is disconnected by
                        // HandleEvent, because it is no longer found among the pending peers.
                        if (kvp.Value == key)
                        {
                            string removed;
                            _pendingPeers.TryRemove(kvp.Key, out removed);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                OnError?.Invoke("断开指定服务器异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Services the host until Dispose clears _pollRunning, handling one event per loop. Any
        /// exception is reported and the loop continues.
        /// </summary>
        private void PollEvents()
        {
            while (_pollRunning)
            {
                try
                {
                    ENet.Event netEvent;
                    int result;

                    lock (_lock)
                    {
                        if (_host == null || !_host.IsSet)
                        {
                            // Sleeping while the host is missing keeps the loop from spinning
                            // between Dispose and the end of the loop; continue releases the lock.
                            Thread.Sleep(100);
                            continue;
                        }
                        // Waits up to 10 ms for one event and also sends anything already queued
                        // on the peers.
                        result = _host.Service(10, out netEvent);
                    }

                    if (result > 0)
                    {
                        // Events are handled outside the lock, so slow event handlers do not hold
                        // up senders on other threads.
                        HandleEvent(netEvent);
                    }
                    else
                    {
                        // The 1 ms pause applies only when Service returned no event.
                        Thread.Sleep(1);
                    }
                }
                catch (Exception ex)
                {
                    OnError?.Invoke("轮询异常: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Keeps the three peer maps in step with ENet state and translates received packages into
        /// the typed events. It runs only on the poll task, one event at a time.
        /// </summary>
        private void HandleEvent(ENet.Event netEvent)
        {
            switch (netEvent.Type)
            {
                case ENet.EventType.Connect:
                    {
                        uint peerId = netEvent.Peer.ID;
                        // This address is taken from the peer itself, so its text can differ from
                        // the key that was given to Connect.
                        string peerAddress = string.Format("{0}:{1}", netEvent.Peer.IP, netEvent.Peer.Port);

                        string pending;
                        if (!_pendingPeers.TryRemove(peerId, out pending))
                        {
                            // 这次连接请求已被 DisconnectByAddress 撤销：断开它，不登记为已连接
                            lock (_lock) netEvent.Peer.DisconnectNow(0);
                            break;
                        }

                        // Promotes a pending request to a connected peer; from here the send
                        // methods can reach it by ID.
                        _peers[peerId] = netEvent.Peer;
                        _peerAddresses[peerId] = peerAddress;

                        // Pings every 5 s, and uses a timeout limit of 32 with a minimum of 5 s
                        // and a maximum of 15 s, so a lost server is reported as a Timeout event.
                        netEvent.Peer.PingInterval(5000);
                        netEvent.Peer.Timeout(32, 5000, 15000);

                        OnPeerConnectionStateChanged?.Invoke(peerId, peerAddress, true);
                    }
                    break;

                case ENet.EventType.Disconnect:
                case ENet.EventType.Timeout:
                    {
                        uint peerId = netEvent.Peer.ID;
                        string address = null;
                        // The address is read before removal so the event can still report it. A
                        // failed attempt that never connected has no address and is reported as
                        // "未知".
                        _peerAddresses.TryGetValue(peerId, out address);

                        string removedAddr;
                        _peerAddresses.TryRemove(peerId, out removedAddr);
                        ENet.Peer removedPeer;
                        _peers.TryRemove(peerId, out removedPeer);
                        string removedPending;
                        // Clearing pending as well means a connection attempt that failed or timed
                        // out frees its slot for the MAX_PEERS count.
                        _pendingPeers.TryRemove(peerId, out removedPending);

                        OnPeerConnectionStateChanged?.Invoke(peerId, address ?? "未知", false);
                    }
                    break;

                case ENet.EventType.Receive:
                    {
                        ENet.Packet packet = netEvent.Packet;
                        try
                        {
                            // Copies the native packet into a managed array so deserializing does
                            // not depend on the packet after it is disposed.
                            byte[] data = new byte[packet.Length];
                            packet.CopyTo(data);

                            UdpPackage package = new UdpPackage();
                            package.Deserialize(data, 0, data.Length);

                            uint peerId = netEvent.Peer.ID;
                            // Dispatches by package type; each handler receives the sender's peer
                            // ID or its "ip:port", depending on the event.
                            switch (package.Type)
                            {
                                case PackageType.ScreenFrame:
                                    OnScreenFrame?.Invoke(peerId, package.ScreenData, package.Width, package.Height, package.OriginalWidth, package.OriginalHeight);
                                    break;
                                case PackageType.FileBrowse:
                                    OnFileBrowse?.Invoke(peerId, package.BrowsePath, package.BrowseDirs, package.BrowseError);
                                    break;
                                case PackageType.ConnectionReject:
                                    OnConnectionRejected?.Invoke(string.Format("{0}:{1}", netEvent.Peer.IP, netEvent.Peer.Port));
                                    break;
                                case PackageType.ConnectionApproved:
                                    OnConnectionApproved?.Invoke(string.Format("{0}:{1}", netEvent.Peer.IP, netEvent.Peer.Port));
                                    break;
                                case PackageType.FileTransferAck:
                                    OnFileTransferAck?.Invoke(package.FileTransferId);
                                    break;
                                case PackageType.FileChunkAck:
                                    OnFileChunkAck?.Invoke(package.FileTransferId, package.ChunkOffset);
                                    break;
                                case PackageType.ClipboardStamp:
                                    OnClipboardStamp?.Invoke(peerId, package.Timestamp);
                                    break;
                                // These types are accepted and ignored by the client.
                                case PackageType.PowerControl:
                                    break;
                                case PackageType.ServerOffline:
                                    break;
                                case PackageType.Clipboard:
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            OnError?.Invoke("接收异常: " + ex.Message);
                        }
                        finally
                        {
                            // Runs on success and on failure alike, so every received packet's
                            // native memory is released exactly once here.
                            packet.Dispose();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns false only for an unknown peer ID or an exception. A known peer that is no
        /// longer set, or a missing host, skips the send but still returns true.
        /// </summary>
        public bool SendMouseEvent(uint peerId, MouseAction action, MouseButton button, int x, int y, int wheelDelta = 0)
        {
            ENet.Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return false;

            try
            {
                // Serializing before taking the lock keeps the time spent under _lock short.
                byte[] data = UdpPackage.CreateMouseEvent(action, button, x, y, wheelDelta).Serialize();

                lock (_lock)
                {
                    if (peer.IsSet && _host != null && _host.IsSet)
                    {
                        ENet.Packet enetPacket = new ENet.Packet();
                        enetPacket.Create(data, ENet.PacketFlags.None);
                        peer.Send(1, ref enetPacket);
                        // Flushing right away sends the input without waiting for the next Service
                        // call in the poll loop.
                        _host.Flush();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void SendMouseEventToAll(MouseAction action, MouseButton button, int x, int y, int wheelDelta = 0)
        {
            if (_peers.IsEmpty) return;

            // Null means serialization failed, and the event is then dropped without any report.
            byte[] data = PrepareMousePacket(action, button, x, y, wheelDelta);
            if (data == null) return;

            // 如果在UI线程，使用异步版本
            if (SynchronizationContext.Current != null)
            {
                // On a thread with a synchronization context, such as the WPF UI thread, the send
                // is moved to the pool so the caller does not wait on _lock while Service holds
                // it.
                Task.Run(() => SendDataToAll(data, 1));
            }
            else
            {
                SendDataToAll(data, 1);
            }
        }

        public void SendKeyboardEventToAll(KeyboardAction action, int keyCode = 0, int scanCode = 0, int flags = 0, string text = null)
        {
            if (_peers.IsEmpty) return;

            byte[] data = PrepareKeyboardPacket(action, keyCode, scanCode, flags, text);
            if (data == null) return;

            // 如果在UI线程，使用异步版本
            if (SynchronizationContext.Current != null)
            {
                Task.Run(() => SendDataToAll(data, 1));
            }
            else
            {
                SendDataToAll(data, 1);
            }
        }

        /// <summary>
        /// Serialization errors are turned into null so the broadcast methods can drop the event
        /// without throwing.
        /// </summary>
        private byte[] PrepareMousePacket(MouseAction action, MouseButton button, int x, int y, int wheelDelta)
        {
            try
            {
                return UdpPackage.CreateMouseEvent(action, button, x, y, wheelDelta).Serialize();
            }
            catch
            {
                return null;
            }
        }

        private byte[] PrepareKeyboardPacket(KeyboardAction action, int keyCode, int scanCode, int flags, string text)
        {
            try
            {
                return UdpPackage.CreateKeyboardEvent(action, keyCode, scanCode, flags, text).Serialize();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends one serialized payload to every connected peer on the given channel and flushes
        /// once. Send errors are swallowed, so callers get no per-peer result.
        /// </summary>
        private void SendDataToAll(byte[] data, int channel)
        {
            try
            {
                lock (_lock)
                {
                    if (_host == null || !_host.IsSet || _peers.IsEmpty)
                        return;

                    ENet.Packet packet = new ENet.Packet();
                    // One packet is created and handed to each peer in turn instead of building
                    // one per peer.
                    packet.Create(data, ENet.PacketFlags.None);

                    foreach (var kvp in _peers)
                    {
                        if (kvp.Value.IsSet)
                        {
                            ENet.Packet peerPacket = packet;
                            // The loop copies the packet value before each Send because Send takes
                            // it by reference.
                            kvp.Value.Send((byte)channel, ref peerPacket);
                        }
                    }

                    _host.Flush();
                }
            }
            catch
            {
                // 忽略发送异常
            }
        }

        /// <summary>
        /// Follows the same pattern and return rules as SendMouseEvent, using unreliable channel 1.
        /// </summary>
        public bool SendKeyboardEvent(uint peerId, KeyboardAction action, int keyCode = 0, int scanCode = 0, int flags = 0, string text = null)
        {
            ENet.Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return false;

            try
            {
                byte[] data = UdpPackage.CreateKeyboardEvent(action, keyCode, scanCode, flags, text).Serialize();

                lock (_lock)
                {
                    if (peer.IsSet && _host != null && _host.IsSet)
                    {
                        ENet.Packet enetPacket = new ENet.Packet();
                        enetPacket.Create(data, ENet.PacketFlags.None);
                        peer.Send(1, ref enetPacket);
                        _host.Flush();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stream settings are sent reliably on channel 2, so they are not lost the way dropped
        /// input on channel 1 can be.
        /// </summary>
        public bool SendStreamModeConfig(uint peerId, int targetWidth, int targetHeight, int frameRate, int jpegQuality)
        {
            ENet.Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return false;

            try
            {
                byte[] data = UdpPackage.CreateStreamModeConfig(targetWidth, targetHeight, frameRate, jpegQuality).Serialize();

                lock (_lock)
                {
                    if (peer.IsSet && _host != null && _host.IsSet)
                    {
                        ENet.Packet enetPacket = new ENet.Packet();
                        enetPacket.Create(data, ENet.PacketFlags.Reliable);
                        peer.Send(2, ref enetPacket);
                        _host.Flush();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool SendStreamModePause(uint peerId)
        {
            // A pause is encoded as a configuration with every value set to zero.
            return SendStreamModeConfig(peerId, 0, 0, 0, 0);
        }

        /// <summary>
        /// Sent reliably on channel 2; like the other single-peer sends, it returns true when the
        /// peer is known even if the send was skipped.
        /// </summary>
        public bool SendPowerControl(uint peerId, PowerAction action)
        {
            ENet.Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return false;

            try
            {
                byte[] data = UdpPackage.CreatePowerControlRequest(action).Serialize();

                lock (_lock)
                {
                    if (peer.IsSet && _host != null && _host.IsSet)
                    {
                        ENet.Packet enetPacket = new ENet.Packet();
                        enetPacket.Create(data, ENet.PacketFlags.Reliable);
                        peer.Send(2, ref enetPacket);
                        _host.Flush();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sent reliably on channel 2 with an immediate flush.
        /// </summary>
        public bool SendClipboardText(uint peerId, string text)
        {
            ENet.Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return false;

            try
            {
                byte[] data = UdpPackage.CreateClipboard(text).Serialize();

                lock (_lock)
                {
                    if (peer.IsSet && _host != null && _host.IsSet)
                    {
                        ENet.Packet enetPacket = new ENet.Packet();
                        enetPacket.Create(data, ENet.PacketFlags.Reliable);
                        peer.Send(2, ref enetPacket);
                        _host.Flush();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a package the caller has already built, reliably on channel 2.
        /// </summary>
        public bool SendFilePackage(uint peerId, UdpPackage package, bool flush = true)
        {
            ENet.Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return false;

            try
            {
                byte[] data = package.Serialize();

                lock (_lock)
                {
                    if (peer.IsSet && _host != null && _host.IsSet)
                    {
                        ENet.Packet enetPacket = new ENet.Packet();
                        enetPacket.Create(data, ENet.PacketFlags.Reliable);
                        peer.Send(2, ref enetPacket);
                        // With flush false the packet is only queued; it goes out on a later Flush
                        // or on the next Service call in the poll loop.
                        if (flush)
                            _host.Flush();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Order matters: the loop flags are cleared first, then the host is torn down under the
        /// lock so PollEvents sees it missing, then the timers and socket are stopped, and ENet is
        /// deinitialized last.
        /// </summary>
        public void Dispose()
        {
            _pollRunning = false;
            _discoveryRunning = false;

            lock (_lock)
            {
                if (_host != null)
                {
                    try
                    {
                        foreach (var kvp in _peers)
                        {
                            if (kvp.Value.IsSet)
                            {
                                // Peers are dropped immediately rather than gracefully, since no
                                // poll loop will be left to finish a handshake.
                                kvp.Value.DisconnectNow(0);
                            }
                        }
                        _host.Dispose();
                    }
                    catch { }
                    // The null field makes PollEvents and every send method skip the host from now
                    // on.
                    _host = null;
                }
            }

            _peers.Clear();
            _peerAddresses.Clear();
            _pendingPeers.Clear();

            _cleanupTimer?.Stop();
            _cleanupTimer?.Dispose();
            _discoveryRetryTimer?.Stop();
            _discoveryRetryTimer?.Dispose();
            _discoveryRetryTimer = null;
            // Closing the socket ends the pending receive in DiscoveryLoop; an error on close is
            // ignored.
            try { _discoveryClient?.Close(); } catch { }
            // Matches the Library.Initialize call in Start; no ENet object may be used after this
            // point.
            ENet.Library.Deinitialize();
            _servers.Clear();
        }
    }
}
