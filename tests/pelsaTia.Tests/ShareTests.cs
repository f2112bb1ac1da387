/*
 * Round-trips every UdpPackage factory through Serialize and Deserialize and rejects browse
 * responses whose directory count cannot fit. It also checks small shared helpers: the
 * phone-number extension, byte-size formatting, app-config write/read/remove and JPEG encoding
 * with quality clamping. The last test covers the AutoUpdater manual-check flow, driven by
 * FakeWebApi. RoundTrip is the common path for the package checks and asserts Type and Timestamp
 * for every package.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using pelsaTia.Share;
using Xunit;

namespace pelsaTia.Tests
{
    public class ShareTests
    {
        static UdpPackage RoundTrip(UdpPackage p)
        {
            var back = new UdpPackage();
            byte[] data = p.Serialize();
            // 放在缓冲区中间，检查 offset/length 的处理
            byte[] padded = new byte[data.Length + 6];
            // The data sits with 3 spare bytes before and 3 after it, so reading from index 0 or
            // past the given length would corrupt the result.
            Buffer.BlockCopy(data, 0, padded, 3, data.Length);
            back.Deserialize(padded, 3, data.Length);
            Assert.Equal(p.Type, back.Type);
            Assert.Equal(p.Timestamp, back.Timestamp);
            return back;
        }

        [Fact]
        public void EveryPackageTypeRoundTrips()
        {
            Assert.Equal("1.2.3.4:7777|AA-BB", RoundTrip(UdpPackage.CreateBroadcast("1.2.3.4:7777|AA-BB")).Data);
            Assert.Equal("1.2.3.4:7777", RoundTrip(UdpPackage.CreateOffline("1.2.3.4:7777")).Data);

            var frame = RoundTrip(UdpPackage.CreateScreenFrame(320, 200, new byte[] { 1, 2, 3 }, 1920, 1080));
            Assert.Equal(new[] { 320, 200, 1920, 1080 }, new[] { frame.Width, frame.Height, frame.OriginalWidth, frame.OriginalHeight });
            Assert.Equal(new byte[] { 1, 2, 3 }, frame.ScreenData);
            // Without explicit original dimensions, the original size must come back equal to the
            // frame size.
            var native = RoundTrip(UdpPackage.CreateScreenFrame(640, 480, new byte[0]));
            Assert.Equal(new[] { 640, 480 }, new[] { native.OriginalWidth, native.OriginalHeight });

            var mouse = RoundTrip(UdpPackage.CreateMouseEvent(MouseAction.Wheel, MouseButton.Middle, 10, 20, -120));
            Assert.Equal((MouseAction.Wheel, MouseButton.Middle, 10, 20, -120), (mouse.MouseAction, mouse.MouseButton, mouse.MouseX, mouse.MouseY, mouse.MouseWheelDelta));

            var key = RoundTrip(UdpPackage.CreateKeyboardEvent(KeyboardAction.TextInput, 65, 30, 3, "中文"));
            Assert.Equal((KeyboardAction.TextInput, 65, 30, 3, "中文"), (key.KeyboardAction, key.KeyCode, key.ScanCode, key.Flags, key.KeyText));

            var mode = RoundTrip(UdpPackage.CreateStreamModeConfig(800, 600, 15, 70));
            Assert.Equal(new[] { 800, 600, 15, 70 }, new[] { mode.ConfigTargetWidth, mode.ConfigTargetHeight, mode.ConfigFrameRate, mode.ConfigJPEGQuality });

            var meta = RoundTrip(UdpPackage.CreateFileMeta(7, "a/b.txt", 12345, FileSaveTarget.CurrentDir, @"C:\x"));
            Assert.Equal((FileTransferStage.Meta, 7, "a/b.txt", 12345L, FileSaveTarget.CurrentDir, @"C:\x"),
                (meta.FileStage, meta.FileTransferId, meta.FileName, meta.FileSize, meta.FileSaveTarget, meta.FileSavePath));
            // 1L << 33 = 8,589,934,592 is beyond int range, so this proves chunk offsets travel as
            // 64-bit values.
            var chunk = RoundTrip(UdpPackage.CreateFileChunk(7, 1L << 33, new byte[] { 9, 8 }));
            Assert.Equal((FileTransferStage.Chunk, 7, 1L << 33), (chunk.FileStage, chunk.FileTransferId, chunk.ChunkOffset));
            Assert.Equal(new byte[] { 9, 8 }, chunk.ChunkData);
            var complete = RoundTrip(UdpPackage.CreateFileComplete(7));
            Assert.Equal((FileTransferStage.Complete, 7), (complete.FileStage, complete.FileTransferId));

            var browse = RoundTrip(UdpPackage.CreateFileBrowseResponse(@"C:\", new[] { @"C:\a", @"C:\b" }, "错误"));
            Assert.Equal((@"C:\", "错误"), (browse.BrowsePath, browse.BrowseError));
            Assert.Equal(new[] { @"C:\a", @"C:\b" }, browse.BrowseDirs);
            // A null request path still round-trips, giving an empty directory array rather than
            // null.
            Assert.Empty(RoundTrip(UdpPackage.CreateFileBrowseRequest(null)).BrowseDirs);

            Assert.Equal(PowerAction.Logoff, RoundTrip(UdpPackage.CreatePowerControlRequest(PowerAction.Logoff)).PowerAction);
            // Package types without a factory are built directly with a Timestamp, so RoundTrip
            // still has one to compare.
            RoundTrip(new UdpPackage { Type = PackageType.ConnectionReject, Timestamp = 1 });
            RoundTrip(new UdpPackage { Type = PackageType.ConnectionApproved, Timestamp = 2 });
            Assert.Equal(7, RoundTrip(UdpPackage.CreateFileTransferAck(7)).FileTransferId);
            var chunkAck = RoundTrip(UdpPackage.CreateFileChunkAck(7, 4096));
            Assert.Equal((7, 4096L), (chunkAck.FileTransferId, chunkAck.ChunkOffset));
            Assert.Equal("剪贴板", RoundTrip(UdpPackage.CreateClipboard("剪贴板")).ClipboardText);
            // A clipboard stamp carries its value in Timestamp.
            Assert.Equal(123456789L, RoundTrip(UdpPackage.CreateClipboardStamp(123456789L)).Timestamp);
        }

        [Fact]
        public void FileBrowseWithImpossibleCountIsRejected()
        {
            byte[] data = UdpPackage.CreateFileBrowseResponse("p", new[] { "a" }).Serialize();
            // 路径 "p" 占 2 字节，目录数量紧随类型字节之后的路径
            BitConverter.GetBytes(1000).CopyTo(data, 1 + 2);
            // A count of 1000 directories cannot fit in the bytes that remain, and -1 is never a
            // valid count, so both must throw InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new UdpPackage().Deserialize(data, 0, data.Length));
            BitConverter.GetBytes(-1).CopyTo(data, 1 + 2);
            Assert.Throws<InvalidDataException>(() => new UdpPackage().Deserialize(data, 0, data.Length));
        }

        [Fact]
        public void PhoneNumberRule()
        {
            // Accepted numbers are 11 digits starting with 1 with a second digit of 3 to 9.
            // Surrounding whitespace is tolerated, and null gives false rather than throwing.
            Assert.True("13812345678".IsPhoneNumber());
            Assert.True(" 19912345678 ".IsPhoneNumber());
            Assert.False("12812345678".IsPhoneNumber());   // 第二位不是 3-9
            Assert.False("1381234567".IsPhoneNumber());    // 10 位
            Assert.False("1381234567a".IsPhoneNumber());
            Assert.False(((string)null).IsPhoneNumber());
        }

        [Fact]
        public void FormatByteSize()
        {
            Assert.Equal("0 Byte", Utils.FormatByteSize(0));
            Assert.Equal("512 Byte", Utils.FormatByteSize(512));
            // Units step by 1024: 1024 * 1536 = 1,572,864 bytes is "1.5 M", and 2L << 30 =
            // 2,147,483,648 bytes, beyond int range, is "2 G". Negative sizes throw.
            Assert.Equal("1 K", Utils.FormatByteSize(1024));
            Assert.Equal("1.5 M", Utils.FormatByteSize(1024 * 1536));
            Assert.Equal("2 G", Utils.FormatByteSize(2L << 30));
            Assert.Throws<ArgumentOutOfRangeException>(() => Utils.FormatByteSize(-1));
        }

        [Fact]
        public void AppSettingsWriteReadRemove()
        {
            // A GUID key cannot clash with real settings; after removal, the next read must return
            // null.
            string key = "test_" + Guid.NewGuid().ToString("N");
            Utils.WriteAppConfig(key, "值");
            Assert.Equal("值", Utils.ReadAppConfig(key));
            Utils.RemoveAppConfig(key);
            Assert.Null(Utils.ReadAppConfig(key));
        }

        [Fact]
        public void ToJpegMakesJpegAndClampsQuality()
        {
            using (var bmp = new Bitmap(64, 48))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.CornflowerBlue);
                byte[] low = ImageEncode.ToJpeg(bmp, -5);
                byte[] high = ImageEncode.ToJpeg(bmp, 500);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, low.Take(2));
                // Out-of-range qualities are clamped: -5 gives the same bytes as 1, and 500 the
                // same as 100. This comparison relies on repeated encodes of the same bitmap being
                // byte-identical.
                Assert.Equal(ImageEncode.ToJpeg(bmp, 1), low);
                Assert.Equal(ImageEncode.ToJpeg(bmp, 100), high);
                using (var decoded = (Bitmap)Image.FromStream(new MemoryStream(high)))
                    Assert.Equal(new Size(64, 48), decoded.Size);
            }
            Assert.Throws<ArgumentNullException>(() => ImageEncode.ToJpeg(null));
        }

        [Fact]
        public void ManualCheckWithoutNewerVersionRunsCallbackAndNewerAsksConfirmation()
        {
            // version is captured by the handler lambda, so changing it later changes what the
            // server reports without restarting FakeWebApi.
            string version = "0.0.0";
            using (var api = new FakeWebApi(req => (200, "{\"version\":\"" + version + "\",\"packageUrl\":\"update/p.zip\",\"changeLog\":\"修复\"}")))
            {
                var confirmed = new TaskCompletionSource<UpdateManifest>();
                bool exited = false;
                // The confirmation callback records the manifest and returns false, meaning the
                // update is declined. The last callback sets exited if the updater ever asks to
                // quit.
                AutoUpdater.Start(api.Url, "update/version.json", "pelsaTiaClient.exe", true, false,
                    m => { confirmed.TrySetResult(m); return Task.FromResult(false); }, () => exited = true);

                var noUpdate = new ManualResetEventSlim();
                // With version 0.0.0 there is nothing newer, so the manual check must end by
                // invoking the supplied callback.
                AutoUpdater.ManualCheck(noUpdate.Set);
                Assert.True(noUpdate.Wait(10000));

                version = "999.0.0";
                // 上一次检查在回调之后才清除"检查中"标记，期间的 ManualCheck 会被忽略，所以重试
                for (int i = 0; i < 50 && !confirmed.Task.IsCompleted; i++)
                {
                    AutoUpdater.ManualCheck(null);
                    confirmed.Task.Wait(200);
                }
                Assert.True(confirmed.Task.IsCompleted);
                Assert.Equal("修复", confirmed.Task.Result.changeLog);
                // The short pause gives a wrongly triggered exit time to happen before asserting
                // that it did not.
                Thread.Sleep(200);
                Assert.False(exited); // 用户拒绝后不退出
            }
        }
    }
}
