using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace pelsaTia.Client.Views
{
    /// <summary>
    /// 进度对话框 ViewModel。更新方法都在传输工作线程上调用：
    /// 绑定的标量属性由 WPF 绑定自行切回界面线程，关闭窗口的 Close 事件则经界面 Dispatcher 触发。
    /// </summary>
    public class vmDialogProgress : ViewModelBase
    {
        #region 属性
        private string _Title;
        public string Title
        {
            get { return _Title; }
            set { _Title = value; RaisePropertyChanged(() => Title); }
        }

        private string _Message;
        public string Message
        {
            get { return _Message; }
            set { _Message = value; RaisePropertyChanged(() => Message); }
        }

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

        #region 命令
        /// <summary>取消：只通知传输方停止，窗口由传输方随后调用 Fail 关闭</summary>
        public RelayCommand cmdCancel { get; set; }
        #endregion

        #region 事件
        public event Action OnCancel;
        public event Action Close;
        #endregion

        /// <summary>窗口是否已关闭（只在界面线程读写）</summary>
        private bool _closed;

        public vmDialogProgress()
        {
            cmdCancel = new RelayCommand(() => OnCancel?.Invoke());
        }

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

        /// <summary>
        /// 延时后在界面线程触发 Close。调用方在界面线程上订阅 Close 后才 ShowDialog，
        /// 排队到界面线程的 Close 要等对话框的消息循环运行后才执行，所以不会在订阅前触发。
        /// </summary>
        private void CloseAfter(int closeDelayMs)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            Task.Delay(Math.Max(0, closeDelayMs)).ContinueWith(_ =>
                dispatcher.BeginInvoke(new Action(() =>
                {
                    // 窗口已关闭（如用户点了标题栏关闭）时不再触发，对已关闭的窗口再调 Close 会抛异常
                    if (_closed) return;
                    _closed = true;
                    Close?.Invoke();
                })));
        }

        /// <summary>
        /// 视图在窗口关闭后调用（界面线程）。不是由 Close 关闭的（用户点了标题栏关闭）按取消处理。
        /// </summary>
        public void ViewClosed()
        {
            if (_closed) return;
            _closed = true;
            OnCancel?.Invoke();
        }
    }
}
