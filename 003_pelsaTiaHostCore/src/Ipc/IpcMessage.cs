/*
 * Defines the one message shape used for every command, response and event on the host pipe, plus
 * its wire framing. Encode serializes an IpcMessage to JSON with DataContractJsonSerializer and
 * puts an 8-byte header in front. Decode reads that header and then exactly the payload. It
 * returns null on end of stream or on an out-of-range length, so callers can treat null as a
 * closed connection.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace pelsaTia.Host.Core.Ipc
{
    /// <summary>
    /// Fields that don't apply to a given MsgType or Command stay at their defaults, and the
    /// SetRequireConfirm value travels in Running.
    /// </summary>
    [DataContract]
    public class IpcMessage
    {
        [DataMember] public int MsgType;
        [DataMember] public int Command;
        [DataMember] public int Seq;
        [DataMember] public bool Ok;
        [DataMember] public string Error;
        [DataMember] public bool Running;
        [DataMember] public bool Connected;
        [DataMember] public string Text;
        [DataMember] public int EvtKind;
        [DataMember] public string ListenIp;
        [DataMember] public int ListenPort;
    }

    public static class IpcProtocol
    {
        public static IpcMessage MakeCommand(IpcCommand cmd, int seq, string ip = null, int port = 0)
        {
            return new IpcMessage
            {
                MsgType = (int)IpcMsgType.Command,
                Command = (int)cmd,
                Seq = seq,
                ListenIp = ip,
                ListenPort = port
            };
        }

        private static readonly DataContractJsonSerializerSettings Settings = new DataContractJsonSerializerSettings
        {
            UseSimpleDictionaryFormat = false
        };

        public static byte[] Encode(IpcMessage msg)
        {
            byte[] json;
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(IpcMessage), Settings).WriteObject(ms, msg);
                json = ms.ToArray();
            }

            // Frame layout: bytes 0-3 hold MsgType and bytes 4-7 the JSON length, both in
            // BitConverter's native byte order, followed by the JSON. A 30-byte payload therefore
            // gives a 38-byte frame.
            byte[] frame = new byte[8 + json.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(msg.MsgType), 0, frame, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(json.Length), 0, frame, 4, 4);
            Buffer.BlockCopy(json, 0, frame, 8, json.Length);
            return frame;
        }

        public static IpcMessage Decode(Stream stream)
        {
            byte[] header = new byte[8];
            if (!ReadExactly(stream, header, 8)) return null;

            int type = BitConverter.ToInt32(header, 0);
            int len = BitConverter.ToInt32(header, 4);
            // A negative length or one above 4 MiB (4194304 bytes) is rejected before any buffer
            // is allocated, which ends the reader's loop.
            if (len < 0 || len > 4 * 1024 * 1024) return null;

            byte[] payload = new byte[len];
            if (!ReadExactly(stream, payload, len)) return null;

            using (MemoryStream ms = new MemoryStream(payload))
            {
                IpcMessage msg = (IpcMessage)new DataContractJsonSerializer(typeof(IpcMessage), Settings).ReadObject(ms);
                // The type from the header wins over any MsgType inside the JSON.
                if (msg != null) msg.MsgType = type;
                return msg;
            }
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so this loops until count bytes have
        /// arrived. A zero read means the peer closed mid-frame and yields false.
        /// </summary>
        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }
    }
}
