using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace pelsaTia.Host.Core
{
    public static class LocalNetwork
    {
        /// <summary>本机局域网 IPv4 地址（优先有网关的网卡），没有时返回 127.0.0.1</summary>
        public static string GetLocalIP()
        {
            string fallback = null;
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPInterfaceProperties props = ni.GetIPProperties();
                    foreach (UnicastIPAddressInformation ua in props.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ua.Address)) continue;
                        if (props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork)) return ua.Address.ToString();
                        if (fallback == null) fallback = ua.Address.ToString();
                    }
                }
            }
            catch { }
            return fallback ?? "127.0.0.1";
        }

        /// <summary>持有该 IPv4 地址的网卡 MAC（AA-BB-CC-DD-EE-FF），没有时返回空串</summary>
        public static string GetMacAddress(string ip)
        {
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (!ni.GetIPProperties().UnicastAddresses.Any(ua => ua.Address.ToString() == ip)) continue;
                    byte[] mac = ni.GetPhysicalAddress().GetAddressBytes();
                    return string.Join("-", mac.Select(b => b.ToString("X2")));
                }
            }
            catch { }
            return string.Empty;
        }
    }
}
