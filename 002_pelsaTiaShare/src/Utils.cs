/*
 * Holds the byte-backed protocol enums, whose numeric values are written as single bytes by
 * UdpPackage. It also has string helpers, a human-readable byte-size formatter, and a flat
 * string-to-string JSON config stored as appconfig.json in the application directory. Every config
 * change is a read-modify-write of the whole file. Loading returns null on I/O or permission
 * errors, and writers then skip saving rather than overwrite the file with an empty dictionary.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System;

namespace pelsaTia.Share
{
    /// <summary>
    /// Sent as one byte in the Meta stage of a file transfer.
    /// </summary>
    public enum FileSaveTarget : byte
    {
        /// <summary>保存到请求中的路径</summary>
        Path = 0,

        /// <summary>保存到当前目录</summary>
        CurrentDir = 1,
    }

    /// <summary>
    /// Each value is the first byte of a serialized packet, so renumbering these breaks
    /// compatibility between peers.
    /// </summary>
    public enum PackageType : byte
    {
        Broadcast = 0,
        ScreenFrame = 1,
        MouseEvent = 2,
        KeyboardEvent = 3,
        StreamMode = 4,
        FileTransfer = 5,
        FileBrowse = 6,
        PowerControl = 7,
        ServerOffline = 8,
        ConnectionReject = 9,
        ConnectionApproved = 10,
        FileTransferAck = 11,
        FileChunkAck = 12,
        Clipboard = 13,
        ClipboardStamp = 14
    }
    /// <summary>
    /// Implicit values Restart=0, Logoff=1, Shutdown=2 are what go on the wire.
    /// </summary>
    public enum PowerAction : byte { Restart, Logoff, Shutdown }

    public enum KeyboardAction : byte
    {
        KeyDown = 0,
        KeyUp = 1,
        TextInput = 2,
    }

    public enum MouseAction : byte
    {
        Move = 0,
        Down = 1,
        Up = 2,
        Click = 3,
        DoubleClick = 4,
        Wheel = 5
    }

    public enum MouseButton : byte
    {
        Left = 0,
        Right = 1,
        Middle = 2
    }

    public enum FileTransferStage : byte
    {
        Meta = 0,
        Chunk = 1,
        Complete = 2
    }
    public static class Utils
    {
        /// <summary>检查字符串是否为空或空白</summary>
        /// <param name="str">要检查的字符串</param>
        /// <returns>若字符串为空或空白，则为 true，否则为 false。</returns>
        public static bool IsNullOrWhiteSpace(this string str) => string.IsNullOrWhiteSpace(str);

        /// <summary>
        /// Null-safe through the extension method above. The trimmed text must be 11 characters: a
        /// 1, then a digit from 3 to 9, then nine digits. For example, " 13900000000 " passes and
        /// "12900000000" does not.
        /// </summary>
        public static bool IsPhoneNumber(this string phoneNumber)
        {
            //验证数字长度11
            if (phoneNumber.IsNullOrWhiteSpace() || phoneNumber.Trim().Length != 11)
            {
                return false;
            }
            //验证手机号格式
            string pattern = @"^1[3456789]\d{9}$";
            return Regex.IsMatch(phoneNumber.Trim(), pattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// 自动计算出字节数
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string FormatByteSize(long bytes)
        {
            if (bytes < 0)
                throw new ArgumentOutOfRangeException(nameof(bytes), "字节数不能为负数");

            if (bytes == 0)
                return "0 Byte";

            string[] sizeNames = { "T", "G", "M", "K", "Byte" };
            double[] sizeValues = { Math.Pow(1024, 4), Math.Pow(1024, 3), Math.Pow(1024, 2), 1024, 1 };

            for (int i = 0; i < sizeNames.Length; i++)
            {
                var size = sizeValues[i];
                if (bytes >= size)
                {
                    double num = Math.Round(bytes / size, 2);
                    return num % 1 == 0 ? $"{(long)num} {sizeNames[i]}" : $"{num} {sizeNames[i]}";
                }
            }

            return $"{bytes} Byte";
        }

        /// <summary>
        /// One JavaScriptSerializer instance is shared by all config reads and writes.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer _jsonSerializer =
            new System.Web.Script.Serialization.JavaScriptSerializer();

        /// <summary>
        /// Resolved once, against the application base directory.
        /// </summary>
        private static readonly string ConfigFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appconfig.json");

        // ---- Helper: app JSON config (via System.Web.Script.Serialization) ----
        /// <summary>文件被锁或无权读取时返回 null（调用方不得拿空字典覆盖它）；内容损坏视为空</summary>
        public static Dictionary<string, string> LoadJsonDict(string path)
        {
            var dict = new Dictionary<string, string>();
            try
            {
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    // A JSON body of null deserializes to null and falls back to the empty
                    // dictionary.
                    dict = _jsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? dict;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return null; }
            catch { /* 损坏 → 视为空 */ }
            return dict;
        }

        public static void SaveJsonDict(string path, Dictionary<string, string> dict)
        {
            try
            {
                // Replaces the whole file. Any failure is swallowed, so callers are never told a
                // write did not happen.
                File.WriteAllText(path, _jsonSerializer.Serialize(dict));
            }
            catch { /* 只读/锁 → 容错写入 */ }
        }

        public static string ReadAppConfig(string key)
        {
            var dict = LoadJsonDict(ConfigFilePath);
            // Returns null both for a missing key and for an unreadable file.
            return dict != null && dict.TryGetValue(key, out var val) ? val : null;
        }

        public static void WriteAppConfig(string key, string value)
        {
            var dict = LoadJsonDict(ConfigFilePath);
            if (dict == null) return; // 读不出时不写，免得丢掉其他设置
            // Adds the key or overwrites its existing value.
            dict[key] = value;
            SaveJsonDict(ConfigFilePath, dict);
        }

        public static void RemoveAppConfig(string key)
        {
            var dict = LoadJsonDict(ConfigFilePath);
            // The file is rewritten only when the key was actually present.
            if (dict != null && dict.Remove(key))
                SaveJsonDict(ConfigFilePath, dict);
        }
    }
}
