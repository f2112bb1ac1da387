using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace pelsaTia.Client.Core
{
    /// <summary>
    /// 把屏幕墙上的卡片弹出为独立窗口（每个被控端最多一个）。
    /// 打开时登记为独立 peer 并按单列策略推流，关闭时交还屏幕墙。
    /// </summary>
    public class StandaloneWindowManager
    {
        private readonly IScreenHost _host;
        private readonly Dictionary<uint, Window> _windows = new Dictionary<uint, Window>();

        public StandaloneWindowManager(IScreenHost host)
        {
            _host = host;
        }

        public void Detach(ScreenSession session)
        {
            uint peerId = session.PeerId;
            if (_windows.TryGetValue(peerId, out Window existing))
            {
                existing.Activate();
                return;
            }
            var window = new StandaloneWindow(_host, session, peerId);
            window.Closed += (s, e) =>
            {
                _windows.Remove(peerId);
                _host.RemoveStandalonePeer(peerId);
            };
            _windows[peerId] = window;
            _host.AddStandalonePeer(peerId);
            _host.SendStandaloneConfig(peerId);
            window.Show();
        }

        /// <summary>
        /// 会话断开时由网络线程调用，转到 UI 线程关闭窗口。
        /// </summary>
        public void Close(uint peerId)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_windows.TryGetValue(peerId, out Window window))
                    window.Close();
            }));
        }

        /// <summary>是否有独立窗口处于激活状态</summary>
        public bool HasForegroundWindow()
        {
            foreach (Window window in _windows.Values)
            {
                if (window.IsActive) return true;
            }
            return false;
        }

        /// <summary>
        /// 独立窗口：显示该会话的画面，鼠标、按键、文字转发给该被控端，Ctrl+V 粘贴本机复制的文件。
        /// </summary>
        private class StandaloneWindow : Window
        {
            private readonly IScreenHost _host;
            private readonly ScreenSession _session;
            private readonly uint _peerId;
            private readonly Image _image;

            public StandaloneWindow(IScreenHost host, ScreenSession session, uint peerId)
            {
                _host = host;
                _session = session;
                _peerId = peerId;
                Title = string.IsNullOrWhiteSpace(session.Remark) ? session.Address : session.Remark + " (" + session.Address + ")";
                Width = 1280;
                Height = 760;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                Background = Brushes.Black;

                // Uniform 缩放时 Image 的实际尺寸即画面尺寸，坐标按比例换算
                _image = new Image { Stretch = Stretch.Uniform };
                _image.SetBinding(Image.SourceProperty, new Binding(nameof(ScreenSession.Bitmap)) { Source = session });
                _image.MouseMove += Image_MouseMove;
                _image.MouseDown += Image_MouseDown;
                _image.MouseUp += Image_MouseUp;
                _image.MouseWheel += Image_MouseWheel;
                Content = _image;

                // 激活即成为活动会话，按键发往该被控端
                Activated += (s, e) => _host.SetActiveSession(_peerId);
                PreviewKeyDown += Window_PreviewKeyDown;
                PreviewKeyUp += Window_PreviewKeyUp;
                PreviewTextInput += Window_PreviewTextInput;
            }

            private bool MapPosition(MouseEventArgs e, out int sx, out int sy)
            {
                sx = 0;
                sy = 0;
                if (!_session.IsConnected || !_session.HasScreenInfo) return false;
                InputHelper.MapToServerCoords(e.GetPosition(_image), _image.ActualWidth, _image.ActualHeight,
                    _session.ServerScreenWidth, _session.ServerScreenHeight, out sx, out sy);
                return true;
            }

            private void Image_MouseMove(object sender, MouseEventArgs e)
            {
                if (MapPosition(e, out int sx, out int sy))
                    _host.SendMouseMove(_peerId, sx, sy);
            }

            private void Image_MouseDown(object sender, MouseButtonEventArgs e)
            {
                if (!MapPosition(e, out int sx, out int sy)) return;
                if (!_session.IsActive)
                    _host.SetActiveSession(_peerId);
                _host.SendMouseDown(_peerId, InputHelper.ConvertMouseButton(e.ChangedButton), sx, sy);
            }

            private void Image_MouseUp(object sender, MouseButtonEventArgs e)
            {
                if (MapPosition(e, out int sx, out int sy))
                    _host.SendMouseUp(_peerId, InputHelper.ConvertMouseButton(e.ChangedButton), sx, sy);
            }

            private void Image_MouseWheel(object sender, MouseWheelEventArgs e)
            {
                if (MapPosition(e, out int sx, out int sy))
                    _host.SendMouseWheel(_peerId, sx, sy, e.Delta);
            }

            private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
            {
                // Ctrl+V：本机剪切板有文件时粘贴到该被控端，不再作为按键发送
                if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) != 0
                    && (Keyboard.Modifiers & ModifierKeys.Shift) == 0
                    && (Keyboard.Modifiers & ModifierKeys.Alt) == 0
                    && _host.CanPasteFileToPeer(_peerId))
                {
                    // 先在被控端松开左右 Ctrl，免得对话框弹出后 Ctrl 一直按着
                    _host.SendKeyUp(0xA2, 29, 2);
                    _host.SendKeyUp(0xA3, 29, 3);
                    // 推迟到按键处理返回之后，再弹出浏览/进度对话框
                    Dispatcher.BeginInvoke(new Action(() => _host.PasteFileToPeer(_peerId, this)));
                    e.Handled = true;
                    return;
                }
                InputHelper.BuildKeyDownParams(InputHelper.ResolveKey(e.Key, e.SystemKey),
                    out int vk, out int sc, out int fl);
                if (vk == 0) return;
                _host.SendKeyDown(vk, sc, fl);
                e.Handled = true;
            }

            private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
            {
                InputHelper.BuildKeyUpParams(InputHelper.ResolveKey(e.Key, e.SystemKey),
                    out int vk, out int sc, out int fl);
                if (vk == 0) return;
                _host.SendKeyUp(vk, sc, fl);
                e.Handled = true;
            }

            private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
            {
                _host.SendTextInput(e.Text);
                e.Handled = true;
            }
        }
    }
}
