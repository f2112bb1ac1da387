/*
 * Checks that HostConfig survives a save and load and falls back to defaults when its file is
 * gone. Also checks that IpcProtocol frames a command message losslessly and decodes truncated or
 * oversized frames to null instead of throwing.
 */
using System;
using System.IO;
using pelsaTia.Host.Core;
using pelsaTia.Host.Core.Ipc;
using Xunit;

namespace pelsaTia.Tests
{
    /// <summary>被控端设置文件与命名管道的消息帧</summary>
    public class HostSettingsTests
    {
        [Fact]
        public void HostConfigSavesAndLoadsAndDefaultsWhenMissing()
        {
            // The config file lives next to the test binaries; finally deletes it so saved
            // settings do not leak into later runs.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hostConfig.json");
            try
            {
                // Both values differ from the defaults checked below, so a load that ignored the
                // file would fail.
                new HostConfig { AutoStart = false, RequireConnectConfirmation = true }.Save();
                HostConfig loaded = HostConfig.Load();
                Assert.False(loaded.AutoStart);
                Assert.True(loaded.RequireConnectConfirmation);

                File.Delete(file);
                loaded = HostConfig.Load();
                Assert.True(loaded.AutoStart);
                Assert.False(loaded.RequireConnectConfirmation);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void IpcFrameRoundTripsAndBadFramesDecodeToNull()
        {
            byte[] frame = IpcProtocol.Encode(IpcProtocol.MakeCommand(IpcCommand.Start, 7, "127.0.0.1", 7777));
            IpcMessage msg = IpcProtocol.Decode(new MemoryStream(frame));
            Assert.Equal((int)IpcMsgType.Command, msg.MsgType);
            Assert.Equal((int)IpcCommand.Start, msg.Command);
            Assert.Equal(7, msg.Seq);
            Assert.Equal("127.0.0.1", msg.ListenIp);
            Assert.Equal(7777, msg.ListenPort);

            // 截断的帧、超过 4 MiB 的长度
            Assert.Null(IpcProtocol.Decode(new MemoryStream(frame, 0, frame.Length - 1)));
            byte[] huge = new byte[8];
            // Bytes 4 to 7 receive 5 * 1024 * 1024 = 5,242,880, which is above the 4 MiB limit,
            // and no payload follows.
            BitConverter.GetBytes(5 * 1024 * 1024).CopyTo(huge, 4);
            Assert.Null(IpcProtocol.Decode(new MemoryStream(huge)));
        }
    }
}
