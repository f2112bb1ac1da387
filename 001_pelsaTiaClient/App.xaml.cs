using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using pelsaTia.Client.Common;
using pelsaTia.Client.Views;
using pelsaTia.Share;

namespace pelsaTia.Client
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 设置文件里可选的 WebApiUrl（例如指向本机的 Web API）
            string webApiUrl = Utils.ReadAppConfig("WebApiUrl");
            if (!string.IsNullOrWhiteSpace(webApiUrl))
                Config.WebApiUrl = webApiUrl.Trim();

            // 更新器完成更新后在 exe 旁留下 update.ok：本次启动跳过检查，并删掉标记
            string marker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.ok");
            bool skipOnce = File.Exists(marker);
            if (skipOnce)
            {
                try { File.Delete(marker); } catch { }
            }
            AutoUpdater.Start(Config.WebApiUrl, "update/version.json",
                Path.GetFileName(Assembly.GetEntryAssembly().Location),
                skipOnce, false, ConfirmUpdateAsync,
                () => Dispatcher.BeginInvoke(new Action(() => Shutdown())));

            new MainView().Show();
        }

        /// <summary>
        /// 发现新版本：在 UI 线程弹出确认框，显示更新内容
        /// </summary>
        private Task<bool> ConfirmUpdateAsync(UpdateManifest manifest)
        {
            return Dispatcher.InvokeAsync(() =>
            {
                var vm = new vmDialogConfirmed { Message = $"发现新版本 {manifest.version}，是否立即更新？\n\n{manifest.changeLog}" };
                var dlg = new DialogConfirmedView { DataContext = vm };
                if (MainWindow != null && MainWindow.IsVisible)
                    dlg.Owner = MainWindow;
                vm.Close += () => dlg.Close();
                dlg.ShowDialog();
                return vm.Result;
            }).Task;
        }
    }
}
