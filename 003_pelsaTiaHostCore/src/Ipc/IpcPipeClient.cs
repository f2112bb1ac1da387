/*
 * Connects a control process to the host service over a named pipe, sends commands, and receives
 * their responses and pushed events. Connect makes one instant attempt, then keeps a background
 * loop that reconnects whenever no live pipe exists. Every successful connection starts a reader
 * thread and issues a Query to fetch the current state. Commands wait in a 512-slot table of
 * TaskCompletionSource keyed by sequence number; the reader completes the slot whose Seq matches a
 * response, and a disconnect cancels every slot.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace pelsaTia.Host.Core.Ipc
{
    public class IpcPipeClient : IDisposable
    {
        /// <summary>
        /// Must match IpcPipeServer.PipeName, or no connection attempt ever finds the server.
        /// </summary>
        public const string PipeName = "pelsaTia.Host.Service.v1";

        public bool ServiceNotRunning { get; private set; }
        public bool IsConnected { get; private set; }
        /// <summary>
        /// Arguments are (running, connected), taken from a State event or a Query reply.
        /// </summary>
        public event Action<bool, bool> StateChanged;
        /// <summary>
        /// Arguments are the IpcEvtKind code as an int and the event text; also raised locally with
        /// Error when disconnect cleanup fails.
        /// </summary>
        public event Action<int, string> Log;

        private NamedPipeClientStream _pipe;
        private readonly object _writeLock = new object();
        /// <summary>
        /// Indexed by sequence number masked to 0-511. A slot is overwritten when the counter wraps
        /// around to it and is cleared only when the connection drops.
        /// </summary>
        private readonly TaskCompletionSource<IpcResult>[] _pending = new TaskCompletionSource<IpcResult>[512];
        private int _seqCounter;
        private volatile bool _running;
        private volatile bool _connected;
        private bool _disposed;
        private bool _connectRequested;
        private Thread _readThread;
        private Thread _reconnectThread;

        public void Connect()
        {
            _connectRequested = true;
            TryConnectImmediate();
            // 始终保留重连线程，覆盖初次连不上和已断连两种情形
            if (_reconnectThread == null || !_reconnectThread.IsAlive)
            {
                _reconnectThread = new Thread(ReconnectLoop);
                _reconnectThread.IsBackground = true;
                _reconnectThread.Start();
            }
        }

        /// <summary>
        /// Connect(0) gives up at once, so this succeeds only if a server instance is already
        /// waiting. On failure it just sets ServiceNotRunning and leaves retrying to ReconnectLoop.
        /// </summary>
        private void TryConnectImmediate()
        {
            if (_pipe != null && IsConnected) return;
            try
            {
                NamedPipeClientStream p = new NamedPipeClientStream(".", PipeName,
                    PipeDirection.InOut, PipeOptions.Asynchronous);
                p.Connect(0);
                if (p.IsConnected)
                {
                    ServiceNotRunning = false;
                    _pipe = p;
                    IsConnected = true;
                    StartReadThread();
                    Query();
                }
                else
                {
                    ServiceNotRunning = true;
                    p.Dispose();
                }
            }
            catch
            {
                ServiceNotRunning = true;
            }
        }

        /// <summary>
        /// Checks every 100 ms. When no live pipe exists it disposes the old one and blocks for up
        /// to 3 seconds in TryConnectTo, so a stopped service is retried roughly every 3.1 seconds
        /// until Dispose clears _connectRequested.
        /// </summary>
        private void ReconnectLoop()
        {
            while (!_disposed && _connectRequested)
            {
                if (_pipe == null || !IsConnected)
                {
                    // 先释放旧管道再重连
                    try { _pipe?.Dispose(); } catch { }
                    _pipe = null;
                    TryConnectTo(3000);
                }
                Thread.Sleep(100);
            }
        }

        private void TryConnectTo(int timeoutMs)
        {
            try
            {
                NamedPipeClientStream p = new NamedPipeClientStream(".", PipeName,
                    PipeDirection.InOut, PipeOptions.Asynchronous);
                p.Connect(timeoutMs);
                if (p.IsConnected)
                {
                    // The pipe is assigned under the write lock so it doesn't change while Send or
                    // HandleDisconnected hold that lock.
                    lock (_writeLock) { _pipe = p; }
                    IsConnected = true;
                    StartReadThread();
                    Query();
                }
                else p.Dispose();
            }
            catch { }
        }

        private void StartReadThread()
        {
            // Captures the current pipe so the loop keeps reading the stream it started on, even
            // after _pipe is replaced.
            var pipe = _pipe;
            _readThread = new Thread(() => ReadLoop(pipe));
            _readThread.IsBackground = true;
            _readThread.Start();
        }

        private void ReadLoop(PipeStream pipe)
        {
            try
            {
                while (!_disposed)
                {
                    IpcMessage msg = IpcProtocol.Decode(pipe);
                    if (msg == null) break;
                    switch ((IpcMsgType)msg.MsgType)
                    {
                        case IpcMsgType.CommandResponse:
                            // A Seq outside 0-511 is ignored, and TrySetResult does nothing if the
                            // waiting task has already finished.
                            if (msg.Seq >= 0 && msg.Seq < _pending.Length)
                                _pending[msg.Seq]?.TrySetResult(messageToResult(msg));
                            break;
                        case IpcMsgType.Event:
                            HandleEvent(msg);
                            break;
                    }
                }
            }
            catch { }
            finally
            {
                // Runs on every exit (end of stream, bad frame or exception), so pending requests
                // are always released.
                HandleDisconnected(pipe);
            }
        }

        private void HandleEvent(IpcMessage msg)
        {
            if (msg.EvtKind == (int)IpcEvtKind.State)
            {
                _running = msg.Running;
                _connected = msg.Connected;
                StateChanged?.Invoke(msg.Running, msg.Connected);
            }
            else
            {
                Log?.Invoke(msg.EvtKind, msg.Text);
            }
        }

        /// <summary>
        /// Cancelling the pending tasks makes any WaitResult still waiting throw
        /// TaskCanceledException at once instead of running out its 5 seconds.
        /// </summary>
        private void HandleDisconnected(PipeStream pipe)
        {
            try
            {
                lock (_writeLock)
                {
                    // 重连线程已换上新管道时，那是新连接：旧读循环不关它、不取消它的请求
                    if (_pipe != null && _pipe != pipe) return;
                    IsConnected = false;
                    try { _pipe?.Close(); } catch { }
                    _pipe = null;
                    for (int i = 0; i < _pending.Length; i++)
                    {
                        var tcs = _pending[i];
                        _pending[i] = null;
                        tcs?.TrySetCanceled();
                    }
                }
            }
            catch (Exception ex)
            {
                try { Log?.Invoke((int)IpcEvtKind.Error, "IPC 断连清理异常: " + ex.Message); } catch { }
            }
        }

        private static IpcResult messageToResult(IpcMessage msg)
        {
            return new IpcResult
            {
                Ok = msg.Ok,
                Error = msg.Error,
                Running = msg.Running,
                Connected = msg.Connected
            };
        }

        public async Task<IpcResult> SendStart(string ip, int port)
        {
            var tcs = new TaskCompletionSource<IpcResult>();
            // The slot is registered before sending, so the reader can already find it when a fast
            // response arrives.
            int seq = NextSeq();
            _pending[seq] = tcs;
            if (!Send(IpcProtocol.MakeCommand(IpcCommand.Start, seq, ip, port)))
                return new IpcResult { Ok = false, Error = "未连接到服务进程" };
            return await WaitResult(tcs);
        }

        public async Task<IpcResult> SendStop()
        {
            var tcs = new TaskCompletionSource<IpcResult>();
            int seq = NextSeq();
            _pending[seq] = tcs;
            if (!Send(IpcProtocol.MakeCommand(IpcCommand.Stop, seq)))
                return new IpcResult { Ok = false, Error = "未连接到服务进程" };
            return await WaitResult(tcs);
        }

        public async Task<IpcResult> SendSetRequireConfirm(bool value)
        {
            var tcs = new TaskCompletionSource<IpcResult>();
            int seq = NextSeq();
            _pending[seq] = tcs;
            IpcMessage msg = IpcProtocol.MakeCommand(IpcCommand.SetRequireConfirm, seq);
            // The message has no field of its own for this flag, so it is carried in Running,
            // which is where the server reads it.
            msg.Running = value;
            if (!Send(msg))
                return new IpcResult { Ok = false, Error = "未连接到服务进程" };
            return await WaitResult(tcs);
        }

        public async Task QueryAsync()
        {
            try
            {
                var tcs = new TaskCompletionSource<IpcResult>();
                int seq = NextSeq();
                _pending[seq] = tcs;
                if (!Send(IpcProtocol.MakeCommand(IpcCommand.Query, seq)))
                    return;
                IpcResult r = await WaitResult(tcs);
                _running = r.Running;
                _connected = r.Connected;
                StateChanged?.Invoke(_running, _connected);
            }
            catch { }
        }

        /// <summary>
        /// Fire-and-forget wrapper used right after connecting. QueryAsync catches its own
        /// exceptions, so nothing escapes this async void method.
        /// </summary>
        private async void Query() { await QueryAsync(); }

        private int NextSeq()
        {
            // Masking with 511 maps the ever-growing counter onto the 512 slots, so 513 becomes 1.
            // After the int overflows, the masked value still falls in 0-511.
            return Interlocked.Increment(ref _seqCounter) & 511;
        }

        private async Task<IpcResult> WaitResult(TaskCompletionSource<IpcResult> tcs)
        {
            // Each request gets five seconds. On timeout its slot stays filled until it is reused
            // or cleared by a disconnect.
            Task delay = Task.Delay(TimeSpan.FromSeconds(5));
            if (await Task.WhenAny(tcs.Task, delay) != tcs.Task)
                return new IpcResult { Ok = false, Error = "等待服务进程响应超时" };
            return await tcs.Task;
        }

        private bool Send(IpcMessage msg)
        {
            // Reads _pipe once so the null check and the write use the same instance. Encoding
            // happens outside the lock to keep the locked section short.
            NamedPipeClientStream p = _pipe;
            if (p == null || !IsConnected) return false;
            byte[] data;
            try { data = IpcProtocol.Encode(msg); }
            catch { return false; }
            lock (_writeLock)
            {
                try { p.Write(data, 0, data.Length); p.Flush(); return true; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Clearing _connectRequested stops ReconnectLoop at its next check. A reader thread ends
        /// when the closed pipe makes Decode return null or throw.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _connectRequested = false;
            lock (_writeLock)
            {
                try { _pipe?.Close(); } catch { }
                _pipe = null;
            }
        }

        public class IpcResult
        {
            public bool Ok;
            public string Error;
            public bool Running;
            public bool Connected;
        }
    }
}
