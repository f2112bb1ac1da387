using System.Linq;
using System.Net;
using System.Threading.Tasks;
using pelsaTia.Client.Core;
using Xunit;

namespace pelsaTia.Tests
{
    public class WakeOnLanTests
    {
        [Fact]
        public async Task MagicPacketArrivesAtDirectedBroadcastPort9()
        {
            // 只收发往 127.0.0.255:9 的包
            using (var receiver = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.255"), 9)))
            {
                Assert.Equal(1, WakeOnLan.SendWakeOnLan("00:11:22:AA:BB:CC", "127.0.0.1"));

                var receive = receiver.ReceiveAsync();
                // Waits at most 3 seconds, so a lost packet fails the test instead of hanging it.
                Assert.Same(receive, await Task.WhenAny(receive, Task.Delay(3000)));
                byte[] packet = (await receive).Buffer;
                // 6 bytes of 0xFF plus 16 copies of the 6-byte MAC gives 6 + 96 = 102.
                Assert.Equal(102, packet.Length);
                Assert.All(packet.Take(6), b => Assert.Equal(0xFF, b));
                byte[] mac = { 0x00, 0x11, 0x22, 0xAA, 0xBB, 0xCC };
                // Copy i starts at 6 + i * 6, so the last copy fills bytes 96 to 101.
                for (int i = 0; i < 16; i++)
                    Assert.Equal(mac, packet.Skip(6 + i * 6).Take(6));
            }
        }
    }
}
