using System;
using System.Net;

namespace pelsaTia.Client.Core
{
    /// <summary>
    /// 远程开机（Wake-on-LAN）魔术包
    /// </summary>
    public static class WakeOnLan
    {
        private const int WolPort = 9;

        /// <summary>
        /// 向 ip 所在网段的定向广播地址（末段 255）的 UDP 9 端口发送魔术包：6 个 0xFF 后接 16 遍 MAC。
        /// 返回发出的魔术包个数。
        /// </summary>
        public static int SendWakeOnLan(string mac, string ip)
        {
            // MAC 可带 ':' '-' '.' 分隔符，须为 12 位十六进制
            string hex = mac.Replace(":", "").Replace("-", "").Replace(".", "").Trim();
            if (hex.Length != 12)
                throw new ArgumentException("MAC 地址格式不正确: " + mac);
            byte[] macBytes = new byte[6];
            for (int i = 0; i < 6; i++)
                macBytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);

            byte[] packet = new byte[6 + 16 * 6];
            for (int i = 0; i < 6; i++)
                packet[i] = 0xFF;
            for (int i = 0; i < 16; i++)
                Buffer.BlockCopy(macBytes, 0, packet, 6 + i * 6, 6);

            byte[] addr = IPAddress.Parse(ip).GetAddressBytes();
            addr[3] = 255;
            IPEndPoint target = new IPEndPoint(new IPAddress(addr), WolPort);

            using (var client = new System.Net.Sockets.UdpClient())
            {
                client.EnableBroadcast = true;
                int sent = client.Send(packet, packet.Length, target);
                return sent == packet.Length ? 1 : 0;
            }
        }
    }
}
