// 替身：代替 ENet-CSharp 库（命名空间 ENet），只含本项目调用的成员，
// 通过 P/Invoke 调用 Debian libenet-dev 提供的 ENet C 库（libenet.so，1.3.x，64 位布局）。
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace ENet
{
    /// <summary>
    /// On an unset packet, Length gives 0 and CopyTo does nothing in this stub, whereas ENet-CSharp
    /// throws InvalidOperationException for a packet that was not created.
    /// </summary>
    public enum EventType { None = 0, Connect = 1, Disconnect = 2, Receive = 3, Timeout = 4 }

    [Flags]
    public enum PacketFlags { None = 0, Reliable = 1 << 0, Unsequenced = 1 << 1, NoAllocate = 1 << 2, UnreliableFragmented = 1 << 3 }

    public static class Library
    {
        public static bool Initialize() => Native.enet_initialize() == 0;
        public static void Deinitialize() => Native.enet_deinitialize();
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Address
    {
        private uint host;   // 网络字节序
        private ushort port;

        public ushort Port { get => port; set => port = value; }

        public bool SetIP(string ip)
        {
            if (!IPAddress.TryParse(ip, out IPAddress parsed)) return false;
            host = BitConverter.ToUInt32(parsed.GetAddressBytes(), 0);
            return true;
        }
    }

    public struct Packet : IDisposable
    {
        internal IntPtr nativePacket;

        public bool IsSet => nativePacket != IntPtr.Zero;
        public int Length => IsSet ? (int)Marshal.ReadInt64(nativePacket, 24) : 0;

        public void Create(byte[] data, PacketFlags flags)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            nativePacket = Native.enet_packet_create(data, (IntPtr)data.Length, (uint)flags);
        }

        public void CopyTo(byte[] destination)
        {
            if (IsSet) Marshal.Copy(Marshal.ReadIntPtr(nativePacket, 16), destination, 0, Math.Min(Length, destination.Length));
        }

        public void Dispose()
        {
            if (!IsSet) return;
            Native.enet_packet_destroy(nativePacket);
            nativePacket = IntPtr.Zero;
        }
    }

    public struct Peer
    {
        internal IntPtr nativePeer;

        internal Peer(IntPtr peer) { nativePeer = peer; }

        /// <summary>
        /// On an unset peer, the members here give 0, an empty string or false, or do nothing,
        /// whereas ENet-CSharp throws InvalidOperationException for a peer that was not created.
        /// </summary>
        public bool IsSet => nativePeer != IntPtr.Zero;
        public uint ID => IsSet ? (uint)(ushort)Marshal.ReadInt16(nativePeer, 26) : 0;
        public string IP => IsSet ? new IPAddress(BitConverter.GetBytes((uint)Marshal.ReadInt32(nativePeer, 36))).ToString() : string.Empty;
        public ushort Port => IsSet ? (ushort)Marshal.ReadInt16(nativePeer, 40) : (ushort)0;

        public bool Send(byte channelID, ref Packet packet)
        {
            if (!IsSet || !packet.IsSet) return false;
            return Native.enet_peer_send(nativePeer, channelID, packet.nativePacket) == 0;
        }

        public void PingInterval(uint interval) { if (IsSet) Native.enet_peer_ping_interval(nativePeer, interval); }
        public void Timeout(uint limit, uint minimum, uint maximum) { if (IsSet) Native.enet_peer_timeout(nativePeer, limit, minimum, maximum); }
        public void Disconnect(uint data) { if (IsSet) Native.enet_peer_disconnect(nativePeer, data); }
        public void DisconnectNow(uint data) { if (IsSet) Native.enet_peer_disconnect_now(nativePeer, data); }
    }

    public struct Event
    {
        internal EventType type;
        internal Peer peer;
        internal byte channelID;
        internal uint data;
        internal Packet packet;

        public EventType Type => type;
        public Peer Peer => peer;
        public byte ChannelID => channelID;
        public uint Data => data;
        public Packet Packet => packet;
    }

    public class Host : IDisposable
    {
        private IntPtr nativeHost;

        public bool IsSet => nativeHost != IntPtr.Zero;

        public void Create(Address? address, int peerLimit, int channelLimit)
        {
            if (IsSet) throw new InvalidOperationException("Host already created");
            if (address.HasValue)
            {
                Address bind = address.Value;
                nativeHost = Native.enet_host_create(ref bind, (IntPtr)peerLimit, (IntPtr)channelLimit, 0, 0);
            }
            else
            {
                nativeHost = Native.enet_host_create(IntPtr.Zero, (IntPtr)peerLimit, (IntPtr)channelLimit, 0, 0);
            }
            if (!IsSet) throw new InvalidOperationException("Host creation call failed");
        }

        public Peer Connect(Address address, int channelLimit, uint data)
        {
            if (!IsSet) throw new InvalidOperationException("Host not created");
            IntPtr peer = Native.enet_host_connect(nativeHost, ref address, (IntPtr)channelLimit, data);
            if (peer == IntPtr.Zero) throw new InvalidOperationException("Host connect call failed");
            return new Peer(peer);
        }

        public int Service(int timeout, out Event netEvent)
        {
            netEvent = default;
            if (!IsSet) throw new InvalidOperationException("Host not created");
            // This stub clamps a negative timeout to 0, whereas ENet-CSharp throws
            // ArgumentOutOfRangeException for it.
            int result = Native.enet_host_service(nativeHost, out NativeEvent native, (uint)Math.Max(0, timeout));
            if (result > 0)
            {
                netEvent.type = (EventType)native.type;
                netEvent.peer = new Peer(native.peer);
                netEvent.channelID = native.channelID;
                netEvent.data = native.data;
                netEvent.packet = new Packet { nativePacket = native.packet };
            }
            return result;
        }

        /// <summary>
        /// On a host that was not created, Flush does nothing in this stub, whereas ENet-CSharp
        /// throws InvalidOperationException.
        /// </summary>
        public void Flush() { if (IsSet) Native.enet_host_flush(nativeHost); }

        public void Dispose()
        {
            if (!IsSet) return;
            Native.enet_host_destroy(nativeHost);
            nativeHost = IntPtr.Zero;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeEvent
    {
        public int type;
        public IntPtr peer;
        public byte channelID;
        public uint data;
        public IntPtr packet;
    }

    internal static class Native
    {
        private const string Lib = "enet";

        [DllImport(Lib)] public static extern int enet_initialize();
        [DllImport(Lib)] public static extern void enet_deinitialize();
        [DllImport(Lib)] public static extern IntPtr enet_host_create(ref Address address, IntPtr peerCount, IntPtr channelLimit, uint incomingBandwidth, uint outgoingBandwidth);
        [DllImport(Lib)] public static extern IntPtr enet_host_create(IntPtr address, IntPtr peerCount, IntPtr channelLimit, uint incomingBandwidth, uint outgoingBandwidth);
        [DllImport(Lib)] public static extern IntPtr enet_host_connect(IntPtr host, ref Address address, IntPtr channelCount, uint data);
        [DllImport(Lib)] public static extern int enet_host_service(IntPtr host, out NativeEvent netEvent, uint timeout);
        [DllImport(Lib)] public static extern void enet_host_flush(IntPtr host);
        [DllImport(Lib)] public static extern void enet_host_destroy(IntPtr host);
        [DllImport(Lib)] public static extern IntPtr enet_packet_create(byte[] data, IntPtr dataLength, uint flags);
        [DllImport(Lib)] public static extern void enet_packet_destroy(IntPtr packet);
        [DllImport(Lib)] public static extern int enet_peer_send(IntPtr peer, byte channelID, IntPtr packet);
        [DllImport(Lib)] public static extern void enet_peer_ping_interval(IntPtr peer, uint interval);
        [DllImport(Lib)] public static extern void enet_peer_timeout(IntPtr peer, uint limit, uint minimum, uint maximum);
        [DllImport(Lib)] public static extern void enet_peer_disconnect(IntPtr peer, uint data);
        [DllImport(Lib)] public static extern void enet_peer_disconnect_now(IntPtr peer, uint data);
    }
}
