using System;
using System.Threading;
using System.Threading.Tasks;
using pelsaTia.Host.Core;
using pelsaTia.Host.Core.Ipc;

namespace pelsaTia.Host
{
    /// <summary>
    /// 被控端控制台程序：
    ///   serve [--ip IP] [--port PORT]     运行被控端（命名管道控制通道 + 服务器），Ctrl+C 停止
    ///   start IP PORT | stop | query | confirm on|off   通过命名管道控制正在运行的被控端
    /// </summary>
    internal static class Program
    {
        private const ushort DEFAULT_PORT = 7777;

        private static int Main(string[] args)
        {
            string cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            switch (cmd)
            {
                case "serve":
                    return Serve(args);
                case "start":
                    int port;
                    if (args.Length < 3 || !int.TryParse(args[2], out port)) return Usage();
                    return RunClient(c => c.SendStart(args[1], port));
                case "stop":
                    return RunClient(c => c.SendStop());
                case "query":
                    return Query();
                case "confirm":
                    if (args.Length < 2 || (args[1] != "on" && args[1] != "off")) return Usage();
                    bool on = args[1] == "on";
                    HostConfig config = HostConfig.Load();
                    config.RequireConnectConfirmation = on;
                    config.Save();
                    Console.WriteLine("已保存设置：连接需确认 = " + (on ? "是" : "否"));
                    return RunClient(c => c.SendSetRequireConfirm(on));
                default:
                    return Usage();
            }
        }

        private static int Usage()
        {
            Console.WriteLine("用法:");
            Console.WriteLine("  pelsaTiaHost serve [--ip IP] [--port PORT]   运行被控端（默认 IP 为本机局域网地址，端口 " + DEFAULT_PORT + "）");
            Console.WriteLine("  pelsaTiaHost start IP PORT                   启动服务器");
            Console.WriteLine("  pelsaTiaHost stop                            停止服务器");
            Console.WriteLine("  pelsaTiaHost query                           查询状态");
            Console.WriteLine("  pelsaTiaHost confirm on|off                  设置连接是否需要确认（同时保存设置）");
            return 2;
        }

        private static int Serve(string[] args)
        {
            string ip = null;
            ushort port = DEFAULT_PORT;
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--ip" && i + 1 < args.Length) ip = args[++i];
                else if (args[i] == "--port" && i + 1 < args.Length && ushort.TryParse(args[i + 1], out port)) i++;
                else return Usage();
            }

            HostConfig config = HostConfig.Load();
            UdpServer server = new UdpServer { RequireConnectConfirmation = config.RequireConnectConfirmation };
            server.OnStart += t => Log("启动", t);
            server.OnStop += t => Log("停止", t);
            server.OnMessageReceived += t => Log("消息", t);
            server.OnError += t => Log("错误", t);
            server.OnConnectionStateChanged += (r, c) => Log("状态", "运行中: " + (r ? "是" : "否") + "，有控制端连接: " + (c ? "是" : "否"));

            // Mono 下管道安全设置无法建立，StartListening 会一直重试，所以放在后台线程
            IpcPipeServer ipc = new IpcPipeServer(server);
            new Thread(ipc.StartListening) { IsBackground = true }.Start();

            if (config.AutoStart)
            {
                if (string.IsNullOrEmpty(ip)) ip = LocalNetwork.GetLocalIP();
                if (!server.Start(ip, port)) Log("错误", server.LastStartError);
            }
            else
            {
                Log("消息", "未设置自动启动，等待控制命令 start");
            }

            ManualResetEvent exit = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; exit.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => server.Stop();
            Console.WriteLine("按 Ctrl+C 停止");
            exit.WaitOne();
            server.Stop();
            ipc.Dispose();
            return 0;
        }

        private static void Log(string kind, string text)
        {
            Console.WriteLine("[{0:HH:mm:ss}] {1}: {2}", DateTime.Now, kind, text);
        }

        private static bool ConnectPipe(IpcPipeClient client)
        {
            client.Connect();
            for (int i = 0; i < 40 && !client.IsConnected; i++) Thread.Sleep(100);
            if (!client.IsConnected) Console.WriteLine("未连接到被控端服务进程");
            return client.IsConnected;
        }

        private static int RunClient(Func<IpcPipeClient, Task<IpcPipeClient.IpcResult>> send)
        {
            using (IpcPipeClient client = new IpcPipeClient())
            {
                if (!ConnectPipe(client)) return 1;
                IpcPipeClient.IpcResult r = send(client).GetAwaiter().GetResult();
                Console.WriteLine(r.Ok ? "成功" : "失败: " + r.Error);
                return r.Ok ? 0 : 1;
            }
        }

        private static int Query()
        {
            using (IpcPipeClient client = new IpcPipeClient())
            {
                bool running = false, connected = false;
                client.StateChanged += (r, c) => { running = r; connected = c; };
                if (!ConnectPipe(client)) return 1;
                client.QueryAsync().GetAwaiter().GetResult();
                Console.WriteLine("服务器运行中: " + (running ? "是" : "否") + "，有控制端连接: " + (connected ? "是" : "否"));
                return 0;
            }
        }
    }
}
