using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace pelsaTia.Client.Views
{
    /// <summary>
    /// 进度对话框 ViewModel 的共同部分：标题、结果文字、取消，以及从工作线程关闭窗口。
    /// </summary>
    public abstract class vmDialogBase : ViewModelBase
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

        protected vmDialogBase()
        {
            cmdCancel = new RelayCommand(() => OnCancel?.Invoke());
        }

        /// <summary>
        /// 延时后在界面线程触发 Close。调用方在界面线程上订阅 Close 后才 ShowDialog，
        /// 排队到界面线程的 Close 要等对话框的消息循环运行后才执行，所以不会在订阅前触发。
        /// </summary>
        protected void CloseAfter(int closeDelayMs)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            Task.Delay(Math.Max(0, closeDelayMs)).ContinueWith(_ =>
                dispatcher.BeginInvoke(new Action(() =>
                {
                    // 窗口已关闭（如用户点了标题栏关闭）时不再触发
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
