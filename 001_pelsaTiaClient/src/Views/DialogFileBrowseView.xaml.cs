/*
 * Code-behind for the server folder picker. On load it takes its view model from DataContext and
 * asks it for the root list, then relays the up button, double-clicks, OK and Cancel to it. OK
 * closes only when Confirm accepts the name and folder, and closing disposes the view model so it
 * stops handling browse responses.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace pelsaTia.Client.Views
{
    /// <summary>
    /// 浏览服务器磁盘/文件夹窗口。
    /// 通过 UDP 文件浏览请求列出服务器目录下的文件夹/磁盘，
    /// 选择目录后 + 文件名得到完整保存路径。
    /// </summary>
    public partial class DialogFileBrowseView : Window
    {
        private vmDialogFileBrowse _vm;

        public DialogFileBrowseView()
        {
            InitializeComponent();
            Loaded += DialogFileBrowseView_Loaded;
            Closed += DialogFileBrowseView_Closed;
        }

        private void DialogFileBrowseView_Loaded(object sender, RoutedEventArgs e)
        {
            // DataContext must be set before the window loads; otherwise _vm stays null and the
            // navigation handlers do nothing.
            _vm = DataContext as vmDialogFileBrowse;
            if (_vm != null)
            {
                _vm.NavigateTo(""); // 加载盘符列表
            }
        }

        private void DialogFileBrowseView_Closed(object sender, EventArgs e)
        {
            _vm?.Dispose();
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            _vm?.NavigateUp();
        }

        private void lstDirs_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = lstDirs.SelectedItem as string;
            if (item != null)
            {
                _vm?.EnterSubDir(item);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The path from Confirm is discarded here because Confirm also stores it in
            // SelectedPath for the caller.
            if (_vm != null && _vm.Confirm(out _))
            {
                Close();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            _vm?.Cancel();
            Close();
        }
    }
}
