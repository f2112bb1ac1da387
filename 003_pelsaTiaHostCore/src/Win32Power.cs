/*
 * Ends the Windows session from this process by logging off, restarting, or shutting down and
 * powering off. Each public method goes through DoExitWindows. That method first enables the
 * shutdown privilege on the process token through OpenProcessToken, LookupPrivilegeValue and
 * AdjustTokenPrivileges, then calls ExitWindowsEx with the force flag added.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace pelsaTia.Host.Core
{
    internal static class Win32Power
    {
        internal const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        internal const uint TOKEN_QUERY = 0x0008;
        internal const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        internal const uint EWX_LOGOFF = 0x00000000;
        internal const uint EWX_SHUTDOWN = 0x00000001;
        internal const uint EWX_REBOOT = 0x00000002;
        internal const uint EWX_FORCE = 0x00000004;
        internal const uint EWX_POWEROFF = 0x00000008;

        /// <summary>
        /// These packed sequential layouts mirror the Win32 LUID and TOKEN_PRIVILEGES structures
        /// that are passed by reference to the advapi32 calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct LUID_AND_ATTRIBUTES
        {
            public LUID Luid;
            public uint Attributes;
        }

        /// <summary>
        /// Holds exactly one privilege entry, matching the PrivilegeCount of 1 set in
        /// DoExitWindows.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public LUID_AND_ATTRIBUTES Privileges;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr ProcessHandle,
            uint DesiredAccess, out IntPtr TokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool LookupPrivilegeValue(string lpSystemName,
            string lpName, ref LUID lpLuid);

        /// <summary>
        /// Called with a zero buffer length and null pointers, so the previous privilege state is
        /// not returned.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr TokenHandle,
            bool DisableAllPrivileges,
            ref TOKEN_PRIVILEGES NewState,
            uint Zero,
            IntPtr Null1,
            IntPtr Null2);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool ExitWindowsEx(uint uFlags, uint dwReason);

        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        private static void DoExitWindows(uint flags, uint reason)
        {
            IntPtr hToken;
            // The token is opened with adjust and query rights, enough to change its privileges.
            // If opening fails, the privilege step is skipped and ExitWindowsEx is still called.
            if (OpenProcessToken(GetCurrentProcess(),
                TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out hToken))
            {
                try
                {
                    LUID luid = new LUID();
                    if (LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref luid))
                    {
                        TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES
                        {
                            PrivilegeCount = 1,
                            Privileges = new LUID_AND_ATTRIBUTES
                            {
                                Luid = luid,
                                Attributes = SE_PRIVILEGE_ENABLED
                            }
                        };
                        AdjustTokenPrivileges(hToken, false, ref tp,
                            0, IntPtr.Zero, IntPtr.Zero);
                    }
                }
                finally
                {
                    // The token handle is closed whether or not the privilege lookup or adjustment
                    // succeeded.
                    CloseHandle(hToken);
                }
            }
            // EWX_FORCE is always added, so applications are terminated rather than asked whether
            // they can close.
            ExitWindowsEx(flags | EWX_FORCE, reason);
        }

        public static void ExitWindowsLogoff()
        {
            DoExitWindows(EWX_LOGOFF, 0);
        }

        public static void ExitWindowsRestart()
        {
            DoExitWindows(EWX_REBOOT, 0);
        }

        public static void ExitWindowsShutdown()
        {
            // Combining the shutdown and power-off flags asks the system to turn the power off
            // once shutdown completes; the reason code is always 0.
            DoExitWindows(EWX_SHUTDOWN | EWX_POWEROFF, 0);
        }
    }
}
