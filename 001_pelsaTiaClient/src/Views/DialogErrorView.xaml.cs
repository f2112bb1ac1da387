using System.Windows;

namespace pelsaTia.Client.Views
{
    /// <summary>提示类型</summary>
    public enum HintType
    {
        Error,
        Warning
    }

    /// <summary>
    /// 模态提示框：显示一条消息和一个确定按钮（取消按钮，ShowDialog 时点击、回车或 Esc 都会关闭）。
    /// </summary>
    public partial class DialogErrorView : Window
    {
        public DialogErrorView(string message, HintType type)
        {
            InitializeComponent();
            // 标题按提示类型区分：错误 / 提示
            Title = type == HintType.Error ? "错误" : "提示";
            txtMessage.Text = message;
        }
    }
}
