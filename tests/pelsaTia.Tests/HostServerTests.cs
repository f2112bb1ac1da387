/*
 * Drives the host-side UdpServer over loopback with the controller's own UdpClient, plus a raw
 * ENet host for the bad-key case. It covers the presence broadcast and offline notice, connection
 * gating, screen streaming, chunked file transfer, folder browsing, clipboard and start failure.
 * Every socket test takes a port from FreePort, starts both ends, then polls with WaitFor, because
 * client events arrive on background threads. Rig bundles a started server and one approved
 * controller and tears both down on Dispose. Tests that touch the file system work in a fresh temp
 * folder that a finally block deletes.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using pelsaTia.Host.Core;
using pelsaTia.Share;
using Xunit;
using UdpClient = pelsaTia.Client.Core.UdpClient;

namespace pelsaTia.Tests
{
    /// <summary>被控端 UdpServer，用控制端自己的 UdpClient 在 127.0.0.1 上驱动</summary>
    public class HostServerTests
    {
        /// <summary>
        /// Polls cond every 20 ms for about ms milliseconds and reports whether it ever became
        /// true. For example, ms = 5000 gives 250 polls plus one last check after the loop, so a
        /// condition that turns true during the final sleep is still seen. With ms below 20 the
        /// loop never runs and only the final check happens.
        /// </summary>
        internal static bool WaitFor(Func<bool> cond, int ms = 5000)
        {
            for (int i = 0; i < ms / 20; i++)
            {
                if (cond()) return true;
                Thread.Sleep(20);
            }
            return cond();
        }

        /// <summary>
        /// Binds a throwaway socket to loopback port 0 so the OS picks an unused UDP port, reads
        /// the number back and releases the socket so the test can bind that port itself.
        /// </summary>
        private static ushort FreePort()
        {
            using (var s = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return (ushort)((IPEndPoint)s.Client.LocalEndPoint).Port;
        }

        /// <summary>运行中的服务器和一个已获批准的控制端</summary>
        private sealed class Rig : IDisposable
        {
            public readonly UdpServer Server = new UdpServer();
            public readonly UdpClient Client = new UdpClient();
            /// <summary>
            /// Set from the connection-state event when the link comes up; tests pass it as the
            /// target of every Send call.
            /// </summary>
            public uint PeerId;

            public Rig()
            {
                ushort port = FreePort();
                bool approved = false;
                // Handlers are attached before Client.Start so no early event is missed. Approval
                // only counts when it names this rig's exact loopback address and port, so
                // approvals from any other host are ignored.
                Client.OnPeerConnectionStateChanged += (id, addr, up) => { if (up) PeerId = id; };
                Client.OnConnectionApproved += addr => approved = addr == "127.0.0.1:" + port;
                Client.Start();
                // Start returns false on failure, and LastStartError then becomes the assertion
                // message.
                Assert.True(Server.Start("127.0.0.1", port), Server.LastStartError);
                Client.Connect("127.0.0.1", port);
                // The constructor blocks until approval, so every test using a Rig begins with an
                // approved controller.
                Assert.True(WaitFor(() => approved));
            }

            public void Dispose()
            {
                Client.Dispose();
                Server.Stop();
            }
        }

        [Fact]
        public void PresenceIsBroadcastAndStopAnnouncesOffline()
        {
            ushort port = FreePort();
            var server = new UdpServer();
            var found = new ConcurrentQueue<string>();
            bool lost = false;
            using (var client = new UdpClient())
            {
                // The port filter ignores presence broadcasts from any other server instance
                // reachable from this machine.
                client.OnServerDiscovered += (ip, p, mac) => { if (p == port) found.Enqueue(ip + ":" + p + "|" + mac); };
                // Using |= latches the flag, so a later event for another address cannot clear it.
                client.OnServerLost += (ip, p) => lost |= ip == "127.0.0.1" && p == port;
                client.Start();
                Assert.True(server.Start("127.0.0.1", port), server.LastStartError);
                try
                {
                    // Discovery depends on the server's own broadcast reaching the client, so this
                    // waits up to the default 5 seconds.
                    Assert.True(WaitFor(() => !found.IsEmpty));
                    // 回环网卡没有 MAC，"|" 之后为空
                    Assert.Equal("127.0.0.1:" + port + "|", found.First());
                }
                finally
                {
                    // Stop sits in finally so a failed assertion still releases the port. The lost
                    // check comes after it because Stop is what must produce the OnServerLost
                    // event.
                    server.Stop();
                }
                Assert.False(server.IsRunning);
                Assert.True(WaitFor(() => lost, 3000));
            }
        }

        [Fact]
        public void ConnectAttemptDroppedByAddressNeverConnects()
        {
            ushort port = FreePort();
            var server = new UdpServer();
            bool clientUp = false;
            using (var client = new UdpClient())
            {
                // Latches any up transition, so even a brief connection that drops again fails the
                // test.
                client.OnPeerConnectionStateChanged += (id, addr, up) => clientUp |= up;
                client.Start();
                // 服务器还没启动，连接请求挂起重发；此时按地址断开
                client.Connect("127.0.0.1", port);
                // The address-based disconnect has to cancel the pending, still-retrying request
                // before any server exists to answer it.
                client.DisconnectByAddress("127.0.0.1", port);
                Assert.True(server.Start("127.0.0.1", port), server.LastStartError);
                try
                {
                    // ENet 重发的请求约 1 秒内到达服务器，但控制端不得把它当作已连接
                    Assert.False(WaitFor(() => clientUp, 3000));
                    // Both sides are checked: the client must report no connection and the server
                    // must hold no controller.
                    Assert.False(client.IsConnected);
                    Assert.False(server.IsConnected);
                }
                finally
                {
                    server.Stop();
                }
            }
        }

        [Fact]
        public void ConnectWithWrongKeyIsDropped()
        {
            ushort port = FreePort();
            var server = new UdpServer();
            bool anyController = false;
            // Records any controller connection the server reports; it must stay false for a
            // connection made with the wrong key.
            server.OnConnectionStateChanged += (r, c) => anyController |= c;
            Assert.True(server.Start("127.0.0.1", port), server.LastStartError);
            try
            {
                // A raw ENet host bypasses UdpClient so the connect data can be chosen freely.
                ENet.Library.Initialize();
                using (var host = new ENet.Host())
                {
                    // A null address makes this an outgoing-only host with one peer slot and three
                    // channels.
                    host.Create(null, 1, 3);
                    var address = new ENet.Address();
                    address.SetIP("127.0.0.1");
                    address.Port = port;
                    // The last argument is the connect data sent with the request; this value
                    // serves as the wrong key.
                    host.Connect(address, 3, 0x12345678);
                    bool dropped = WaitFor(() =>
                    {
                        ENet.Event e;
                        // Service waits up to 10 ms for one event. Other event types, such as a
                        // transient Connect, make the lambda return false, so polling continues
                        // until the server's Disconnect arrives.
                        return host.Service(10, out e) > 0 && e.Type == ENet.EventType.Disconnect;
                    }, 3000);
                    Assert.True(dropped);
                }
                // Checked after the raw host is gone, so no late acceptance can go unnoticed while
                // the host is still alive.
                Assert.False(anyController);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void StreamsNativeFirstThenRequestedSizeAndPausesOnZeros()
        {
            // The host is expected to capture the primary screen, so its bounds give the native
            // frame size.
            Rectangle screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            var frames = new ConcurrentQueue<Tuple<int, int, int, int, byte[]>>();
            using (var rig = new Rig())
            {
                // The tuple items are width, height, original width, original height and the JPEG
                // bytes, in the handler's argument order.
                rig.Client.OnScreenFrame += (id, jpeg, w, h, ow, oh) => frames.Enqueue(Tuple.Create(w, h, ow, oh, jpeg));
                Assert.True(WaitFor(() => !frames.IsEmpty));
                var first = frames.First();
                // Before any mode config the stream runs at native size, so the sent size and the
                // original size both equal the screen bounds.
                Assert.Equal(new[] { screen.Width, screen.Height, screen.Width, screen.Height }, new[] { first.Item1, first.Item2, first.Item3, first.Item4 });
                // 0xFF 0xD8 is the JPEG start-of-image marker. Decoding the bytes below also
                // confirms that the stated size matches the actual image.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, first.Item5.Take(2).ToArray());
                using (var bmp = new Bitmap(new MemoryStream(first.Item5)))
                    Assert.Equal(screen.Size, bmp.Size);

                // The arguments follow CreateStreamModeConfig: target width 320, height 180, frame
                // rate 10 and JPEG quality 50.
                Assert.True(rig.Client.SendStreamModeConfig(rig.PeerId, 320, 180, 10, 50));
                // Native frames may still be queued ahead of the scaled ones, so this searches for
                // the first 320-wide frame rather than taking the next one.
                Assert.True(WaitFor(() => frames.Any(f => f.Item1 == 320)));
                var scaled = frames.First(f => f.Item1 == 320);
                // Scaled frames still report the native screen size as their original size.
                Assert.Equal(new[] { 180, screen.Width, screen.Height }, new[] { scaled.Item2, scaled.Item3, scaled.Item4 });
                using (var bmp = new Bitmap(new MemoryStream(scaled.Item5)))
                    Assert.Equal(new Size(320, 180), bmp.Size);

                Assert.True(rig.Client.SendStreamModePause(rig.PeerId));
                // The first sleep lets frames already in flight arrive. After that, the count must
                // stay unchanged for another 800 ms.
                Thread.Sleep(700);
                int count = frames.Count;
                Thread.Sleep(800);
                Assert.Equal(count, frames.Count);
            }
        }

        [Fact]
        public void FileAndFolderArriveWholeWithEveryChunkAndFileAcked()
        {
            // A unique temp root per run keeps runs apart. Path targets save into "save", and cwd
            // becomes the process current directory for CurrentDir targets.
            string root = Path.Combine(Path.GetTempPath(), "pelsaTiaHost_" + Guid.NewGuid().ToString("N"));
            string saveDir = Path.Combine(root, "save");
            string cwd = Path.Combine(root, "cwd");
            Directory.CreateDirectory(saveDir);
            Directory.CreateDirectory(cwd);
            // Saved so the finally block can restore it, because CurrentDirectory is process-wide
            // and would otherwise carry over into other tests.
            string oldCwd = Environment.CurrentDirectory;
            var chunkAcks = new ConcurrentQueue<Tuple<int, long>>();
            var fileAcks = new ConcurrentQueue<int>();
            try
            {
                using (var rig = new Rig())
                {
                    rig.Client.OnFileChunkAck += (id, offset) => chunkAcks.Enqueue(Tuple.Create(id, offset));
                    rig.Client.OnFileTransferAck += id => fileAcks.Enqueue(id);
                    // send runs the full exchange for one item: metadata, then each chunk with a
                    // wait for its ack, then completion with a wait for the file ack.
                    Action<int, string, byte[], FileSaveTarget, string> send = (id, name, data, target, path) =>
                    {
                        // 与 vmMain 相同：元数据、512 KiB 分块逐块等确认、完成
                        Assert.True(rig.Client.SendFilePackage(rig.PeerId, UdpPackage.CreateFileMeta(id, name, data.Length, target, path)));
                        for (int offset = 0; offset < data.Length; offset += 512 * 1024)
                        {
                            byte[] chunk = data.Skip(offset).Take(512 * 1024).ToArray();
                            Assert.True(rig.Client.SendFilePackage(rig.PeerId, UdpPackage.CreateFileChunk(id, offset, chunk)));
                            long end = offset + chunk.Length;
                            // Each ack carries the end offset of the chunk just written. For the
                            // 600 KiB file the chunks span 0..524288 and 524288..614400, so acks
                            // 524288 and 614400 are expected.
                            Assert.True(WaitFor(() => chunkAcks.Contains(Tuple.Create(id, end))), "块确认 " + name + " " + end);
                        }
                        Assert.True(rig.Client.SendFilePackage(rig.PeerId, UdpPackage.CreateFileComplete(id)));
                        Assert.True(WaitFor(() => fileAcks.Contains(id)), "文件确认 " + name);
                    };

                    byte[] big = new byte[600 * 1024];
                    // A fixed seed makes the content repeatable, and 600 KiB forces a second,
                    // partial chunk.
                    new Random(5).NextBytes(big);
                    send(1, "a.bin", big, FileSaveTarget.Path, saveDir);
                    Assert.Equal(big, File.ReadAllBytes(Path.Combine(saveDir, "a.bin")));

                    Environment.CurrentDirectory = cwd;
                    byte[] small = System.Text.Encoding.UTF8.GetBytes("文件夹里的文件");
                    // A name ending in "/" with zero length describes a folder. The chunk loop
                    // never runs for empty data, so only the meta and complete packages go out.
                    send(2, "b/", new byte[0], FileSaveTarget.CurrentDir, null);
                    send(3, "b/x.txt", small, FileSaveTarget.CurrentDir, null);
                    send(4, "b/c/", new byte[0], FileSaveTarget.CurrentDir, null);
                    // With a null path and CurrentDir, items land under the directory set above
                    // and keep their "b/" subpath.
                    Assert.Equal(small, File.ReadAllBytes(Path.Combine(cwd, "b", "x.txt")));
                    Assert.True(Directory.Exists(Path.Combine(cwd, "b", "c")));

                    // 保存位置在普通文件 a.bin 之下：元数据一步失败，完成时不确认
                    foreach (var bad in new[] { Tuple.Create(5, "a.bin/sub/e.bin"), Tuple.Create(6, "a.bin/d/") })
                    {
                        // Bad items are sent without waiting for acks, since none may arrive.
                        Assert.True(rig.Client.SendFilePackage(rig.PeerId, UdpPackage.CreateFileMeta(bad.Item1, bad.Item2, 0, FileSaveTarget.Path, saveDir)));
                        Assert.True(rig.Client.SendFilePackage(rig.PeerId, UdpPackage.CreateFileComplete(bad.Item1)));
                    }
                    // Waiting for the ack of id 7 is the barrier for the checks below. Without it,
                    // the DoesNotContain asserts could pass merely because 5 and 6 had not been
                    // answered yet.
                    send(7, "ok/", new byte[0], FileSaveTarget.Path, saveDir); // 同一可靠通道按序处理，它的确认在前两个之后
                    Assert.DoesNotContain(5, fileAcks);
                    Assert.DoesNotContain(6, fileAcks);
                }
            }
            finally
            {
                Environment.CurrentDirectory = oldCwd;
                // Restoring the current directory first means cwd is no longer in use when the
                // whole tree is deleted.
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void BrowseListsRootsSubFoldersOrError()
        {
            string root = Path.Combine(Path.GetTempPath(), "pelsaTiaHost_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "s1"));
            Directory.CreateDirectory(Path.Combine(root, "s2"));
            var answers = new ConcurrentDictionary<string, Tuple<string[], string>>();
            try
            {
                using (var rig = new Rig())
                {
                    // Answers are keyed by the path echoed back in each response, so results are
                    // found regardless of arrival order.
                    rig.Client.OnFileBrowse += (id, path, dirs, error) => answers[path] = Tuple.Create(dirs, error);
                    string missing = Path.Combine(root, "missing");
                    // An empty path asks for the roots, an existing folder asks for its
                    // subfolders, and a missing folder must produce an error.
                    foreach (string p in new[] { "", root, missing })
                        Assert.True(rig.Client.SendFilePackage(rig.PeerId, UdpPackage.CreateFileBrowseRequest(p)));
                    Assert.True(WaitFor(() => answers.Count == 3));

                    Assert.NotEmpty(answers[""].Item1);
                    Assert.Equal("", answers[""].Item2);
                    // Sorted because listing order is not what is checked; full paths are
                    // expected, not bare folder names.
                    Assert.Equal(new[] { Path.Combine(root, "s1"), Path.Combine(root, "s2") }, answers[root].Item1.OrderBy(d => d));
                    Assert.Equal("", answers[root].Item2);
                    Assert.Empty(answers[missing].Item1);
                    // A failed browse gives an empty list and a non-empty error text, while
                    // successful browses report an empty error.
                    Assert.NotEqual("", answers[missing].Item2);
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ClipboardTextLandsInHostClipboard()
        {
            const string text = "剪贴板 pelsaTia 42";
            using (var rig = new Rig())
            {
                Assert.True(rig.Client.SendClipboardText(rig.PeerId, text));
                Assert.True(WaitFor(() =>
                {
                    string got = null;
                    // Clipboard access needs an STA thread, and test threads carry no such
                    // guarantee, so each poll reads the clipboard on a fresh STA thread.
                    // Exceptions, for example while another process holds the clipboard, are
                    // swallowed and the next poll retries.
                    var t = new Thread(() => { try { got = System.Windows.Forms.Clipboard.GetText(); } catch { } });
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                    t.Join();
                    return got == text;
                }, 3000));
            }
        }

        [Fact]
        public void StartOnPortInUseFails()
        {
            // The blocker holds a loopback UDP port for the whole test, so the server's bind to
            // that port must fail.
            using (var blocker = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)blocker.Client.LocalEndPoint).Port;
                var server = new UdpServer();
                Assert.False(server.Start("127.0.0.1", (ushort)port));
                Assert.False(server.IsRunning);
                // The error text must name the conflicting port.
                Assert.Contains(port.ToString(), server.LastStartError);
            }
        }
    }
}
