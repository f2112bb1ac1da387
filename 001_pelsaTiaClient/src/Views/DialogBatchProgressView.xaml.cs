using System.Windows;

namespace pelsaTia.Client.Views
{
    /// <summary>
    /// 批量文件传输进度对话框（DataContext 为 vmDialogBatchProgress，由调用方订阅其 Close 关闭窗口）
    /// </summary>
    public partial class DialogBatchProgressView : Window
    {
        public DialogBatchProgressView()
        {
            InitializeComponent();
            Closed += (s, e) => (DataContext as vmDialogBatchProgress)?.ViewClosed();
        }
    }
}
