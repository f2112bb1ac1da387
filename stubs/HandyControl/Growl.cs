// 替身：代替 HandyControl 控件库的 Growl 通知，只含本项目调用的四个成员。
// 每条消息在屏幕右上角的小窗口里显示几秒后自动关闭，不阻塞调用方。
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace HandyControl.Controls
{
    public static class Growl
    {
        public static void SuccessGlobal(string message) => Show(message, Colors.SeaGreen);
        public static void InfoGlobal(string message) => Show(message, Colors.SteelBlue);
        public static void ErrorGlobal(string message) => Show(message, Colors.IndianRed);
        /// <summary>
        /// In this stub, Warning opens the same top-right desktop window as the Global methods,
        /// whereas HandyControl's non-global Warning appears inside the panel that the
        /// application's window marks as growl parent.
        /// </summary>
        public static void Warning(string message) => Show(message, Colors.DarkOrange);

        private static void Show(string message, Color color)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            dispatcher.BeginInvoke(new Action(() =>
            {
                var window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ShowInTaskbar = false,
                    ShowActivated = false,
                    Topmost = true,
                    Background = new SolidColorBrush(color),
                    Content = new TextBlock { Text = message, Foreground = Brushes.White, Margin = new Thickness(16, 10, 16, 10), MaxWidth = 360, TextWrapping = TextWrapping.Wrap },
                };
                window.Loaded += (s, e) =>
                {
                    window.Left = SystemParameters.WorkArea.Right - window.ActualWidth - 12;
                    window.Top = SystemParameters.WorkArea.Top + 12;
                };
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                timer.Tick += (s, e) => { timer.Stop(); window.Close(); };
                window.Show();
                timer.Start();
            }));
        }
    }
}
