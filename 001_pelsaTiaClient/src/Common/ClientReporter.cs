/*
 * Produces a stable machine code for this computer and reports the client's online and offline
 * state to the ClientOnline endpoints. GetMachineCode tries hardware identifiers in a fixed order
 * (baseboard serial, then processor ID, then system volume serial) and hashes the first usable
 * one. When none qualifies, it falls back to a random GUID kept in the app config, so the value
 * survives restarts. The result is cached in a static field under a lock, so every report sends
 * the same code. Both report methods swallow all errors, so reporting never interrupts the caller.
 */
using System;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using pelsaTia.Client.Common;
using pelsaTia.Share;

namespace pelsaTia.Client.Common
{
    public static class ClientReporter
    {
        private static readonly object _lock = new object();
        private const string MachineCodeKey = "MachineCode";

        /// <summary>
        /// Cache of the computed code; once it is set, GetMachineCode returns it without querying
        /// hardware or config again.
        /// </summary>
        private static string? _machineCode;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetVolumeInformation(
            string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength,
            out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        /// <summary>
        /// 机器码 = SHA256(主板序列号 → 处理器ID → 系统盘卷序列号)
        /// </summary>
        public static string GetMachineCode()
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(_machineCode))
                    return _machineCode!;

                string hardware = GetHardwareFingerprint();
                // Hardware-derived codes are not written to the app config; the same hardware
                // gives the same hash on each start.
                if (hardware != null)
                {
                    _machineCode = hardware;
                    return _machineCode;
                }

                string existing = SafeRead(MachineCodeKey);
                if (!string.IsNullOrWhiteSpace(existing))
                {
                    _machineCode = existing;
                    return _machineCode;
                }

                // Format N gives 32 hex digits with no hyphens, the same length as a hash from
                // HashId.
                _machineCode = Guid.NewGuid().ToString("N");
                SafeWrite(MachineCodeKey, _machineCode);
                return _machineCode;
            }
        }

        /// <summary>
        /// 只返回 SHA256 哈希，保护原始硬件 ID 不暴露
        /// </summary>
        private static string? GetHardwareFingerprint()
        {
            // 1. 主板序列号
            string board = QueryWmi("Win32_BaseBoard", "SerialNumber");
            if (IsValidHardwareId(board)) return HashId(board!);

            // 2. CPU ID
            string cpu = QueryWmi("Win32_Processor", "ProcessorId");
            if (IsValidHardwareId(cpu)) return HashId(cpu!);

            // 3. 系统盘卷序列号（最稳定，虚拟机也有）
            string volume = GetSystemVolumeSerial();
            if (IsValidHardwareId(volume)) return HashId(volume!);

            return null;
        }

        private static string? QueryWmi(string className, string property)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {className}");
                using var results = searcher.Get();
                foreach (var obj in results)
                {
                    // The first instance with a non-blank value wins; any WMI failure is caught
                    // and treated as no value.
                    string? val = obj[property]?.ToString();
                    if (!string.IsNullOrWhiteSpace(val))
                        return val.Trim();
                }
            }
            catch { }
            return null;
        }

        private static string? GetSystemVolumeSerial()
        {
            // The root of the system directory is the drive Windows runs from, such as C:\.
            string root = Path.GetPathRoot(Environment.SystemDirectory)!;
            var volumeName = new StringBuilder(256);
            var fsName = new StringBuilder(256);
            if (GetVolumeInformation(root, volumeName, 256,
                    out uint serial, out _, out _, fsName, 256))
            {
                // The 32-bit serial becomes eight uppercase hex digits; for example, 439041101
                // becomes 1A2B3C4D.
                return serial.ToString("X8");
            }
            return null;
        }

        private static bool IsValidHardwareId(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string lower = value.Trim().ToLowerInvariant();
            // Matching is case-insensitive and by substring, so a value like To Be Filled By
            // O.E.M. is rejected through the entry to be filled.
            string[] invalid = { "default string", "to be filled", "o.e.m.", "none", "n/a", "not applicable", "system serial number", "unknown" };

            foreach (var keyword in invalid)
            {
                if (lower.Contains(keyword))
                    return false;
            }

            return true;
        }

        private static string HashId(string raw)
        {
            using var sha = SHA256.Create();
            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            var sb = new StringBuilder(32);
            // Only the first 16 of the 32 hash bytes are kept, giving 32 lowercase hex characters.
            for (int i = 0; i < 16; i++)
                sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        private static string? SafeRead(string key)
        {
            // A read failure counts as no stored value, which leads GetMachineCode to create and
            // store a new GUID.
            try { return Utils.ReadAppConfig(key); }
            catch { return null; }
        }

        private static void SafeWrite(string key, string value)
        {
            try { Utils.WriteAppConfig(key, value); }
            catch { }
        }

        /// <summary>
        /// 向服务端上报在线状态
        /// </summary>
        public static async Task ReportOnlineAsync(string userName, int hostCount, int onlineHostCount)
        {
            try
            {
                string machineCode = GetMachineCode();
                // Values go in the escaped query string, and a null userName is sent as empty; the
                // request has no body.
                string url = $"{Config.WebApiUrl}/api/ClientOnline/report?machineCode={Uri.EscapeDataString(machineCode)}&userName={Uri.EscapeDataString(userName ?? "")}&hostCount={hostCount}&onlineHostCount={onlineHostCount}";
                await HttpClientHelper.RequestAsync<ApiResult>(url, HttpMethod.Post, null, null, "application/json", 300, true).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// 向服务端上报离线状态（仅用于程序正常退出）
        /// </summary>
        public static void ReportOfflineSync()
        {
            try
            {
                string machineCode = GetMachineCode();
                string url = $"{Config.WebApiUrl}/api/ClientOnline/offline?machineCode={Uri.EscapeDataString(machineCode)}";
                // Running the request on the thread pool means its awaits do not need the calling
                // thread, so blocking on it below cannot deadlock a UI thread.
                var task = Task.Run(async () =>
                {
                    try
                    {
                        await HttpClientHelper.RequestAsync<ApiResult>(url, HttpMethod.Post, null, null, "application/json", 300, true);
                    }
                    catch { }
                    return;
                });
                // Waits at most three seconds so exit is not held up; if the request is still
                // running, it is abandoned.
                task.Wait(3000);
            }
            catch { }
        }
    }
}
