/*
 * Card control for one remote screen session; its DataContext is a ScreenSession. Mouse events on
 * its image are forwarded to the vmMain that is the DataContext of the hosting window. The card's
 * actions are ICommand dependency properties set by the hosting view, and the code here never
 * invokes them. Each mouse handler checks the session state and maps the pointer with
 * InputHelper.MapToServerCoords against the image's rendered size and the session's server screen
 * size. It then calls the matching vmMain send method with the session's PeerId. IsMenuOpen
 * follows the "more" context menu's open state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using pelsaTia.Client.Core;

namespace pelsaTia.Client.Views
{
    /// <summary>
    /// 服务端屏幕卡片控件
    /// </summary>
    public partial class ucServerScreen : UserControl
    {
        /// <summary>断开命令</summary>
        public static readonly DependencyProperty DisconnectCommandProperty =
            DependencyProperty.Register("DisconnectCommand", typeof(ICommand), typeof(ucServerScreen));
        public ICommand DisconnectCommand
        {
            get => (ICommand)GetValue(DisconnectCommandProperty);
            set => SetValue(DisconnectCommandProperty, value);
        }

        /// <summary>关闭命令</summary>
        public static readonly DependencyProperty CloseCommandProperty =
            DependencyProperty.Register("CloseCommand", typeof(ICommand), typeof(ucServerScreen));
        public ICommand CloseCommand
        {
            get => (ICommand)GetValue(CloseCommandProperty);
            set => SetValue(CloseCommandProperty, value);
        }

        /// <summary>连接命令</summary>
        public static readonly DependencyProperty ConnectCommandProperty =
            DependencyProperty.Register("ConnectCommand", typeof(ICommand), typeof(ucServerScreen));
        public ICommand ConnectCommand
        {
            get => (ICommand)GetValue(ConnectCommandProperty);
            set => SetValue(ConnectCommandProperty, value);
        }

        /// <summary>独立开关命令</summary>
        public static readonly DependencyProperty StandaloneCommandProperty =
            DependencyProperty.Register("StandaloneCommand", typeof(ICommand), typeof(ucServerScreen));
        public ICommand StandaloneCommand
        {
            get => (ICommand)GetValue(StandaloneCommandProperty);
            set => SetValue(StandaloneCommandProperty, value);
        }

        /// <summary>重启命令</summary>
        public static readonly DependencyProperty RestartCommandProperty =
            DependencyProperty.Register("RestartCommand", typeof(ICommand), typeof(ucServerScreen));
        public ICommand RestartCommand
        {
            get => (ICommand)GetValue(RestartCommandProperty);
            set => SetValue(RestartCommandProperty, value);
        }

        /// <summary>注销命令</summary>
        public static readonly DependencyProperty LogoffCommandProperty =
            DependencyProperty.Register("LogoffCommand", typeof(ICommand), typeof(ucServerScreen));
        public ICommand LogoffCommand
        {
            get => (ICommand)GetValue(LogoffCommandProperty);
            set => SetValue(LogoffCommandProperty, value);
        }

        /// <summary>关机命令</summary>
        public static readonly DependencyProperty ShutdownCommandProperty =
            DependencyProperty.Register("ShutdownCommand", typeof(ICommand), typeof(ucServerScreen));
        public ICommand ShutdownCommand
        {
            get => (ICommand)GetValue(ShutdownCommandProperty);
            set => SetValue(ShutdownCommandProperty, value);
        }

        /// <summary>打开“更多”菜单的命令</summary>
        public static readonly DependencyProperty MoreOpenCommandProperty =
            DependencyProperty.Register("MoreOpenCommand", typeof(ICommand), typeof(ucServerScreen));
        public ICommand MoreOpenCommand
        {
            get => (ICommand)GetValue(MoreOpenCommandProperty);
            set => SetValue(MoreOpenCommandProperty, value);
        }

        /// <summary>唤醒命令</summary>
        public static readonly DependencyProperty WakeCommandProperty =
            DependencyProperty.Register("WakeCommand", typeof(ICommand), typeof(ucServerScreen));
        public ICommand WakeCommand
        {
            get => (ICommand)GetValue(WakeCommandProperty);
            set => SetValue(WakeCommandProperty, value);
        }

        /// <summary>屏幕图像高度</summary>
        public static readonly DependencyProperty ImageHeightProperty =
            DependencyProperty.Register("ImageHeight", typeof(double), typeof(ucServerScreen),
                new PropertyMetadata(90.0));
        /// <summary>
        /// Defaults to 90 device-independent units when the host sets no height.
        /// </summary>
        public double ImageHeight
        {
            get => (double)GetValue(ImageHeightProperty);
            set => SetValue(ImageHeightProperty, value);
        }

        /// <summary>菜单打开状态</summary>
        public static readonly DependencyProperty IsMenuOpenProperty =
            DependencyProperty.Register("IsMenuOpen", typeof(bool), typeof(ucServerScreen),
                new PropertyMetadata(false));
        /// <summary>
        /// Updated only by the menu handlers in the constructor, so bindings and triggers can react
        /// while the menu is open.
        /// </summary>
        public bool IsMenuOpen
        {
            get => (bool)GetValue(IsMenuOpenProperty);
            set => SetValue(IsMenuOpenProperty, value);
        }

        public ucServerScreen()
        {
            InitializeComponent();
            // ctxMore is a named element assigned by InitializeComponent, so these subscriptions
            // must come after that call or the field would still be null.
            ctxMore.Opened += (s, e) => IsMenuOpen = true;
            ctxMore.Closed += (s, e) => IsMenuOpen = false;
        }

        #region 鼠标键盘转发

        /// <summary>
        /// Moves are forwarded only for the active session. The window's view model is looked up on
        /// every event, and the handler does nothing if the card is not in a window or that
        /// window's DataContext is not a vmMain.
        /// </summary>
        private void ScreenImage_MouseMove(object sender, MouseEventArgs e)
        {
            var session = DataContext as ScreenSession;
            if (session == null || !session.HasScreenInfo || !session.IsActive) return;

            var img = sender as Image;
            var window = Window.GetWindow(this);
            var vm = window?.DataContext as vmMain;
            if (vm == null) return;

            // Passes the position inside the image, the image's displayed size and the session's
            // server screen size; the sx, sy it returns are the coordinates sent on.
            InputHelper.MapToServerCoords(e.GetPosition(img), img.ActualWidth, img.ActualHeight,
                session.ServerScreenWidth, session.ServerScreenHeight, out int sx, out int sy);
            vm.SendMouseMove(session.PeerId, sx, sy);
        }

        /// <summary>
        /// Unlike the other handlers, this one requires only IsConnected, so a press can reach a
        /// connected card that is not yet active.
        /// </summary>
        private void ScreenImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var session = DataContext as ScreenSession;
            if (session == null || !session.HasScreenInfo || !session.IsConnected) return;

            var img = sender as Image;
            var window = Window.GetWindow(this);
            var vm = window?.DataContext as vmMain;
            if (vm == null) return;

            // On an inactive card the first press only makes this session the active one through
            // vmMain and is not forwarded; later presses, after activation, go through to the
            // server.
            if (!session.IsActive)
            {
                vm.SetActiveSession(session.PeerId);
                return;
            }

            InputHelper.MapToServerCoords(e.GetPosition(img), img.ActualWidth, img.ActualHeight,
                session.ServerScreenWidth, session.ServerScreenHeight, out int sx, out int sy);
            // ConvertMouseButton translates WPF's ChangedButton into the button value the send
            // method takes.
            vm.SendMouseDown(session.PeerId, InputHelper.ConvertMouseButton(e.ChangedButton), sx, sy);
        }

        /// <summary>
        /// Release is forwarded under the same active-session rule as moves, with the released
        /// button and the mapped position.
        /// </summary>
        private void ScreenImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var session = DataContext as ScreenSession;
            if (session == null || !session.HasScreenInfo || !session.IsActive) return;

            var img = sender as Image;
            var window = Window.GetWindow(this);
            var vm = window?.DataContext as vmMain;
            if (vm == null) return;

            InputHelper.MapToServerCoords(e.GetPosition(img), img.ActualWidth, img.ActualHeight,
                session.ServerScreenWidth, session.ServerScreenHeight, out int sx, out int sy);
            vm.SendMouseUp(session.PeerId, InputHelper.ConvertMouseButton(e.ChangedButton), sx, sy);
        }

        /// <summary>
        /// Wheel events use the same checks and mapping as moves.
        /// </summary>
        private void ScreenImage_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var session = DataContext as ScreenSession;
            if (session == null || !session.HasScreenInfo || !session.IsActive) return;

            var img = sender as Image;
            var window = Window.GetWindow(this);
            var vm = window?.DataContext as vmMain;
            if (vm == null) return;

            InputHelper.MapToServerCoords(e.GetPosition(img), img.ActualWidth, img.ActualHeight,
                session.ServerScreenWidth, session.ServerScreenHeight, out int sx, out int sy);
            // e.Delta is passed unchanged: positive when the wheel turns away from the user,
            // usually 120 per notch.
            vm.SendMouseWheel(session.PeerId, sx, sy, e.Delta);
        }

        #endregion
    }
}
