using System.Windows;

namespace pelsaTia.Client.Views
{
    /// <summary>
    /// 文件传输进度对话框（DataContext 为 vmDialogProgress，由调用方订阅其 Close 关闭窗口）
    /// </summary>
    public partial class DialogProgressView : Window
    {
        public DialogProgressView()
        {
            InitializeComponent();
            Closed += (s, e) => (DataContext as vmDialogProgress)?.ViewClosed();
        }
    }
}
