// 替身：代替厂商的更新器 Updater.exe。AutoUpdater.LaunchUpdater 从程序目录启动它，参数为
//   --url 更新包地址 [--hash SHA-256] --dir 程序目录 --exe 程序文件名 --pid 进程号 --marker 标记文件名
// 然后退出。本程序：等 --pid 进程结束，下载 --url，给了 --hash 时核对（SHA-256 十六进制，不分大小写），
// 把 zip 解开覆盖到 --dir，在 --dir 写标记文件，再从 --dir 启动 --exe。失败时打印原因，--dir 保持原样。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

namespace pelsaTia.Updater
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < args.Length; i += 2)
                opts[args[i].TrimStart('-')] = args[i + 1];
            opts.TryGetValue("url", out string url);
            opts.TryGetValue("hash", out string hash);
            opts.TryGetValue("dir", out string dir);
            opts.TryGetValue("exe", out string exe);
            opts.TryGetValue("marker", out string marker);
            opts.TryGetValue("pid", out string pidText);
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(exe))
            {
                Console.WriteLine("用法：Updater --url 更新包地址 [--hash SHA256] --dir 程序目录 --exe 程序文件名 [--pid 进程号] [--marker 标记文件名]");
                return 2;
            }

            string work = Path.Combine(Path.GetTempPath(), "pelsaTiaUpdate_" + Guid.NewGuid().ToString("N"));
            try
            {
                if (int.TryParse(pidText, out int pid)) WaitForExit(pid);

                Directory.CreateDirectory(work);
                string zip = Path.Combine(work, "package.zip");
                Console.WriteLine("正在下载 " + url);
                Download(url, zip);
                if (!string.IsNullOrEmpty(hash))
                {
                    string actual = Sha256(zip);
                    if (!string.Equals(actual, hash.Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new Exception($"更新包校验失败：应为 {hash}，实为 {actual}");
                }

                // 先整包解到临时目录（坏包在这里就失败，不动 --dir），标记文件随包一起装入
                string staging = Path.Combine(work, "files");
                ZipFile.ExtractToDirectory(zip, staging);
                if (!string.IsNullOrEmpty(marker))
                    File.WriteAllText(Path.Combine(staging, marker), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                Install(staging, dir);
                Console.WriteLine("更新完成，启动 " + exe);
            }
            catch (Exception ex)
            {
                Console.WriteLine("更新失败：" + ex.Message);
                return 1;
            }
            finally
            {
                TryDo(() => Directory.Delete(work, true));
            }

            try
            {
                Process.Start(new ProcessStartInfo(Path.Combine(dir, exe)) { WorkingDirectory = dir, UseShellExecute = false });
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("启动程序失败：" + ex.Message);
                return 1;
            }
        }

        /// <summary>轮询到进程不在为止（不是本进程的子进程时，Mono 上 WaitForExit 不可靠），最多两分钟</summary>
        private static void WaitForExit(int pid)
        {
            DateTime deadline = DateTime.Now.AddMinutes(2);
            bool told = false;
            while (IsRunning(pid))
            {
                if (!told) { Console.WriteLine($"等待进程 {pid} 退出…"); told = true; }
                if (DateTime.Now > deadline) throw new Exception($"进程 {pid} 两分钟内没有退出");
                Thread.Sleep(200);
            }
        }

        private static bool IsRunning(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                    return !p.HasExited;
            }
            catch (ArgumentException) { return false; } // 已经退出
        }

        private static void Download(string url, string path)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (var resp = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
            {
                resp.EnsureSuccessStatusCode();
                using (var file = File.Create(path))
                    resp.Content.CopyToAsync(file).GetAwaiter().GetResult();
            }
        }

        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
        }

        /// <summary>
        /// 把 staging 下的文件逐个复制到 dir；被覆盖的旧文件先移进 dir 里的备份目录（同一磁盘，正在运行的 exe 也能移），
        /// 中途出错就删掉新文件、移回旧文件、删掉新建的目录，再抛出。
        /// </summary>
        private static void Install(string staging, string dir)
        {
            string backup = Path.Combine(dir, ".update_backup_" + Guid.NewGuid().ToString("N"));
            var replaced = new List<string>();
            var added = new List<string>();
            var createdDirs = new List<string>();
            try
            {
                foreach (string src in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
                {
                    string rel = src.Substring(staging.Length).TrimStart(Path.DirectorySeparatorChar);
                    string dst = Path.Combine(dir, rel);
                    CreateDirs(Path.GetDirectoryName(dst), createdDirs);
                    if (File.Exists(dst))
                    {
                        string bak = Path.Combine(backup, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(bak));
                        File.Move(dst, bak);
                        replaced.Add(rel);
                    }
                    File.Copy(src, dst);
                    added.Add(dst);
                }
            }
            catch
            {
                foreach (string f in added) TryDo(() => File.Delete(f));
                foreach (string rel in replaced) TryDo(() => File.Move(Path.Combine(backup, rel), Path.Combine(dir, rel)));
                for (int i = createdDirs.Count - 1; i >= 0; i--) TryDo(() => Directory.Delete(createdDirs[i]));
                TryDo(() => Directory.Delete(backup, true));
                throw;
            }
            // 被替换的更新器自身还在运行时删不掉，留着无妨
            TryDo(() => Directory.Delete(backup, true));
        }

        private static void CreateDirs(string path, List<string> created)
        {
            if (Directory.Exists(path)) return;
            CreateDirs(Path.GetDirectoryName(path), created);
            Directory.CreateDirectory(path);
            created.Add(path);
        }

        private static void TryDo(Action action)
        {
            try { action(); } catch { }
        }
    }
}
