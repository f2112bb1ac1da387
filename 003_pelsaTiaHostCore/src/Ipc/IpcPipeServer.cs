/*
 * Hosts the named pipe that control processes connect to and relays traffic between them and a
 * UdpServer. StartListening hooks the UdpServer events, which are pushed as Event messages to the
 * most recent client, and keeps one pipe instance waiting. Each accepted connection replaces the
 * previous current stream and gets its own reader thread, and a new instance starts waiting
 * straight away. Commands from any pipe run against the UdpServer and are answered on that same
 * pipe with a CommandResponse carrying the request's Seq; _writeLock serializes all writes and
 * changes of _currentStream.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace pelsaTia.Host.Core.Ipc
{
    public class IpcPipeServer : IDisposable
    {
        public const string PipeName = "pelsaTia.Host.Service.v1";

        private readonly UdpServer _udp;
        private PipeStream _currentStream;
        private NamedPipeServerStream _waitingPipe;
        private volatile bool _running;
        private readonly object _writeLock = new object();
        /// <summary>
        /// At most four instances of this pipe name can exist at once. Creating one beyond that
        /// throws, and AcceptNext retries after 500 ms.
        /// </summary>
        private const int MAX_INSTANCES = 4;

        public IpcPipeServer(UdpServer udp)
        {
            _udp = udp;
        }

        public void StartListening()
        {
            // Subscribed once here. Events raised while no client is attached are dropped in
            // PushEvt.
            SubscribeEvents();
            _running = true;
            AcceptNext();
        }

        private void SubscribeEvents()
        {
            _udp.OnConnectionStateChanged += (r, c) => PushEvt(IpcEvtKind.State, r, c, null);
            _udp.OnMessageReceived += (t) => PushEvt(IpcEvtKind.Log, false, false, t);
            _udp.OnStart += (t) => PushEvt(IpcEvtKind.StartText, false, false, t);
            _udp.OnStop += (t) => PushEvt(IpcEvtKind.StopText, false, false, t);
            _udp.OnError += (t) => PushEvt(IpcEvtKind.Error, false, false, t);
        }

        private void AcceptNext()
        {
            if (!_running) return;
            try
            {
                NamedPipeServerStream server = CreateServerPipe();
                _waitingPipe = server;
                server.BeginWaitForConnection(OnConnected, server);
            }
            catch
            {
                // If creating a pipe or starting the wait fails, this retries every 500 ms on the
                // thread pool instead of giving up.
                Thread.Sleep(500);
                ThreadPool.QueueUserWorkItem(_ => AcceptNext());
            }
        }

        private NamedPipeServerStream CreateServerPipe()
        {
            // Grants read/write only to the account running this process and to interactively
            // logged-on users; no other access rule is added.
            PipeSecurity ps = new PipeSecurity();
            SecurityIdentifier currentUser = WindowsIdentity.GetCurrent().User;
            if (currentUser != null)
                ps.AddAccessRule(new PipeAccessRule(currentUser, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));

            return new NamedPipeServerStream(
                PipeName,
                PipeDirection.InOut,
                MAX_INSTANCES,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                0, 0,
                ps);
        }

        private void OnConnected(IAsyncResult ar)
        {
            NamedPipeServerStream pipe = (NamedPipeServerStream)ar.AsyncState;
            try
            {
                pipe.EndWaitForConnection(ar);
            }
            catch
            {
                pipe.Dispose();
                AcceptNext();
                return;
            }

            lock (_writeLock)
            {
                // Only one client is current: a newer connection closes the previous stream, which
                // ends that client's reader and its connection.
                try { _currentStream?.Close(); } catch { }
                _currentStream = pipe;
            }

            // The close callback clears _currentStream only if it still points at this pipe, so an
            // old loop that ends late does not detach a newer client.
            PipeReadLoop readLoop = new PipeReadLoop(pipe, OnIncomingMessage, () =>
            {
                lock (_writeLock)
                {
                    if (_currentStream == pipe)
                    {
                        try { _currentStream = null; } catch { }
                    }
                }
            });
            readLoop.Start();
            // 连上一个就立刻再等下一个：新的控制端连进来时替换旧的（见上面关闭 _currentStream）
            AcceptNext();
        }

        private void OnIncomingMessage(PipeStream pipe, IpcMessage msg)
        {
            // Only Command messages get a reply; anything else is ignored without a response.
            if (msg == null || msg.MsgType != (int)IpcMsgType.Command) return;

            IpcMessage resp = new IpcMessage
            {
                MsgType = (int)IpcMsgType.CommandResponse,
                Command = msg.Command,
                Seq = msg.Seq,
                Ok = true
            };

            try
            {
                // Unknown commands, Noop included, fall through and are answered with Ok set to
                // true and nothing else.
                switch ((IpcCommand)msg.Command)
                {
                    case IpcCommand.Start:
                        string startError;
                        resp.Ok = DoStart(msg.ListenIp, msg.ListenPort, out startError);
                        resp.Error = startError;
                        break;
                    case IpcCommand.Stop:
                        string stopError;
                        resp.Ok = DoStop(out stopError);
                        resp.Error = stopError;
                        break;
                    case IpcCommand.Query:
                        resp.Running = _udp.IsRunning;
                        resp.Connected = _udp.IsConnected;
                        break;
                    case IpcCommand.SetRequireConfirm:
                        // The client puts the flag in Running because the message has no field of
                        // its own for it.
                        _udp.RequireConnectConfirmation = msg.Running;
                        break;
                }
            }
            catch (Exception ex)
            {
                resp.Ok = false;
                resp.Error = ex.Message;
            }

            // The reply goes to the pipe the command came in on, which may not be _currentStream.
            lock (_writeLock)
            {
                try
                {
                    byte[] data = IpcProtocol.Encode(resp);
                    pipe.Write(data, 0, data.Length);
                    pipe.Flush();
                }
                catch { }
            }
        }

        private bool DoStart(string ip, int port, out string error)
        {
            error = null;
            // An empty or null ip is replaced by the local address. The port is checked while
            // still an int, so a value such as 70000 is refused before the ushort cast.
            if (string.IsNullOrEmpty(ip)) ip = LocalNetwork.GetLocalIP();
            if (port < 1 || port > 65535) { error = "端口号必须在 1-65535 范围内"; return false; }
            if (_udp.IsRunning) { error = "服务器已经在运行"; return false; }
            if (!_udp.Start(ip, (ushort)port)) { error = _udp.LastStartError ?? "服务器启动失败"; return false; }
            return true;
        }

        private bool DoStop(out string error)
        {
            error = null;
            _udp.Stop();
            return true;
        }

        private void PushEvt(IpcEvtKind kind, bool running, bool connected, string text)
        {
            IpcMessage evt = new IpcMessage
            {
                MsgType = (int)IpcMsgType.Event,
                EvtKind = (int)kind,
                Running = running,
                Connected = connected,
                Text = text
            };
            lock (_writeLock)
            {
                // With no current client the event is dropped, not queued for a later connection.
                if (_currentStream == null) return;
                try
                {
                    byte[] data = IpcProtocol.Encode(evt);
                    _currentStream.Write(data, 0, data.Length);
                    _currentStream.Flush();
                }
                catch { }
            }
        }

        public void Dispose()
        {
            _running = false;
            try { _waitingPipe?.Close(); } catch { } // 正在等待连接的实例也关掉，释放后不再有人连进来
            lock (_writeLock)
            {
                try { _currentStream?.Close(); } catch { }
                _currentStream = null;
            }
        }

        /// <summary>
        /// Reads frames from one pipe on a background thread and hands each one to the message
        /// callback on that thread. It stops when Decode returns null or throws, then closes the
        /// pipe and calls the close callback once.
        /// </summary>
        private class PipeReadLoop
        {
            private readonly PipeStream _pipe;
            private readonly Action<PipeStream, IpcMessage> _onMessage;
            private readonly Action _onClosed;

            public PipeReadLoop(PipeStream pipe, Action<PipeStream, IpcMessage> onMessage, Action onClosed)
            {
                _pipe = pipe;
                _onMessage = onMessage;
                _onClosed = onClosed;
            }

            public void Start()
            {
                Thread t = new Thread(ReadLoop);
                t.IsBackground = true;
                t.Start();
            }

            private void ReadLoop()
            {
                try
                {
                    while (true)
                    {
                        IpcMessage msg = IpcProtocol.Decode(_pipe);
                        if (msg == null) break;
                        _onMessage(_pipe, msg);
                    }
                }
                catch { }
                finally
                {
                    try { _pipe.Close(); } catch { }
                    _onClosed?.Invoke();
                }
            }
        }
    }
}
