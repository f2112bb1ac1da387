/*
 * Code-behind for the login window. It builds its own vmLogin, passing itself, and makes that the
 * DataContext. Return in each form's inputs runs that form's action: login, password change,
 * register or recovery. Password changes prompt the matching command to re-check whether it can
 * run, and a focused input selects its text.
 */
using System.Windows;
using System.Windows.Input;
using pelsaTia.Client.Core;
using pelsaTia.Share;

namespace pelsaTia.Client.Views
{
    /// <summary>
    /// LoginView.xaml 的交互逻辑
    /// </summary>
    public partial class LoginView : Window
    {
        public vmLogin vm;
        public LoginView()
        {
            InitializeComponent();
            vm = new vmLogin(this);
            DataContext = vm;
        }

        /// <summary>
        /// 窗口拖动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MoveWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void Login_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return triggers the action; other keys pass through untouched.
            if (e.Key == Key.Return) vm.ExeLogin(false);
        }

        private void ModifyPwd_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) vm.ExeModifyPwd();
        }

        private void Register_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) vm.ExeRegister();
        }

        private void FindBack_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) vm.ExeFindBack();
        }

        /// <summary>密码框变化时触发按钮启用状态刷新</summary>
        private void RegisterPwd_PasswordChanged(object sender, RoutedEventArgs e) { vm?.cmdRegister?.RaiseCanExecuteChanged(); }
        /// <summary>
        /// A PasswordBox has no bindable password, so these handlers raise CanExecuteChanged by
        /// hand. The null-conditional calls keep them from throwing if they fire before vm or its
        /// commands are set.
        /// </summary>
        private void LoginPwd_PasswordChanged(object sender, RoutedEventArgs e) { vm?.cmdLogin?.RaiseCanExecuteChanged(); }
        private void ModifyPwd_PasswordChanged(object sender, RoutedEventArgs e) { vm?.cmdModifyPwd?.RaiseCanExecuteChanged(); }
        private void FindBackPwd_PasswordChanged(object sender, RoutedEventArgs e) { vm?.cmdFindBack?.RaiseCanExecuteChanged(); }

        /// <summary>
        /// 输入框获得焦点时全选
        /// </summary>
        private void Input_GotFocus(object sender, RoutedEventArgs e)
        {
            // Each control type needs its own cast, because TextBox and PasswordBox declare
            // SelectAll separately.
            if (sender is System.Windows.Controls.TextBox tb)
                tb.SelectAll();
            else if (sender is System.Windows.Controls.PasswordBox pb)
                pb.SelectAll();
        }
    }
}
