/*
 * Persists two host switches, AutoStart and RequireConnectConfirmation, as a small JSON object in
 * hostConfig.json beside the application. Load reads the values back by plain text search rather
 * than with a JSON parser. Save writes the exact compact form that this search expects. Any
 * failure in either method falls back silently, to defaults when loading or to leaving the file as
 * it is when saving.
 */
using System;
using System.IO;

namespace pelsaTia.Host.Core
{
    public class HostConfig
    {
        /// <summary>
        /// Defaults to true, so a missing file or a missing key means the host starts
        /// automatically.
        /// </summary>
        public bool AutoStart { get; set; } = true;
        public bool RequireConnectConfirmation { get; set; }

        private static string ConfigPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hostConfig.json"); }
        }

        public static HostConfig Load()
        {
            try
            {
                string p = ConfigPath;
                if (!File.Exists(p)) return new HostConfig();
                string raw = File.ReadAllText(p);
                HostConfig c = new HostConfig();
                // The match ignores case but not spaces, so "AutoStart": true with a space after
                // the colon matches neither branch and the default is kept.
                if (raw.IndexOf("\"AutoStart\":true", StringComparison.OrdinalIgnoreCase) >= 0) c.AutoStart = true;
                else if (raw.IndexOf("\"AutoStart\":false", StringComparison.OrdinalIgnoreCase) >= 0) c.AutoStart = false;
                if (raw.IndexOf("\"RequireConnectConfirmation\":true", StringComparison.OrdinalIgnoreCase) >= 0) c.RequireConnectConfirmation = true;
                else if (raw.IndexOf("\"RequireConnectConfirmation\":false", StringComparison.OrdinalIgnoreCase) >= 0) c.RequireConnectConfirmation = false;
                return c;
            }
            catch { return new HostConfig(); }
        }

        public void Save()
        {
            try
            {
                string p = ConfigPath;
                // The new content is written to a .tmp file first, so the old file is deleted only
                // after the new content is fully on disk.
                string tmp = p + ".tmp";
                File.WriteAllText(tmp, "{\"AutoStart\":" + (AutoStart ? "true" : "false") + ",\"RequireConnectConfirmation\":" + (RequireConnectConfirmation ? "true" : "false") + "}");
                if (File.Exists(p)) File.Delete(p);
                File.Move(tmp, p);
            }
            catch { }
        }
    }
}
