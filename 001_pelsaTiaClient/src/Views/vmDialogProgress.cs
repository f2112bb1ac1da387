namespace pelsaTia.Client.Views
{
    /// <summary>
    /// 进度对话框 ViewModel。更新方法都在传输工作线程上调用：
    /// 绑定的标量属性由 WPF 绑定自行切回界面线程，关闭窗口的 Close 事件则经界面 Dispatcher 触发。
    /// </summary>
    public class vmDialogProgress : vmDialogBase
    {
        #region 属性
        private string _Detail;
        public string Detail
        {
            get { return _Detail; }
            set { _Detail = value; RaisePropertyChanged(() => Detail); }
        }

        private double _Progress;
        /// <summary>总进度 0~100</summary>
        public double Progress
        {
            get { return _Progress; }
            set { _Progress = value; RaisePropertyChanged(() => Progress); }
        }
        #endregion

        /// <summary>更新总进度，detail 不为 null 时同时更新详情</summary>
        public virtual void UpdateProgress(double percent, string detail = null)
        {
            Progress = percent;
            if (detail != null)
                Detail = detail;
        }

        public virtual void UpdateDetail(string detail)
        {
            Detail = detail;
        }

        public virtual void UpdateMessage(string message)
        {
            Message = message;
        }

        /// <summary>
        /// 单个文件的进度。单窗口模式下 UpdateProgress 的总进度已包含当前文件的进度，这里不另外显示；
        /// 批量模式（BatchWindowAdapter）把它显示到对应行。
        /// </summary>
        public virtual void UpdateFileProgress(double percent)
        {
        }

        /// <summary>完成：进度置满，显示结果，closeDelayMs 毫秒后关闭窗口</summary>
        public void Complete(string message, string detail, int closeDelayMs)
        {
            Progress = 100;
            Message = message;
            if (detail != null)
                Detail = detail;
            CloseAfter(closeDelayMs);
        }

        /// <summary>失败或取消：显示结果，closeDelayMs 毫秒后关闭窗口</summary>
        public void Fail(string message, string detail, int closeDelayMs)
        {
            Message = message;
            if (detail != null)
                Detail = detail;
            CloseAfter(closeDelayMs);
        }
    }
}
