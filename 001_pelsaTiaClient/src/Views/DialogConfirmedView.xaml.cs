using System.Windows;

namespace pelsaTia.Client.Views
{
    /// <summary>
    /// 确认对话框（DataContext 为 vmDialogConfirmed，由调用方订阅其 Close 关闭窗口）
    /// </summary>
    public partial class DialogConfirmedView : Window
    {
        public DialogConfirmedView()
        {
            InitializeComponent();
        }
    }
}
