using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace pelsaTia.Client.Views
{
    /// <summary>
    /// 批量传输进度对话框 ViewModel，每个目标 IP 一行（BatchTransferItem）。
    /// 更新方法在各目标的传输线程上调用：行和文字属性由 WPF 绑定切回界面线程，
    /// 集合的增删与关闭窗口的 Close 事件经界面 Dispatcher 执行。
    /// </summary>
    public class vmDialogBatchProgress : ViewModelBase
    {
        #region 属性
        private string _Title;
        public string Title
        {
            get { return _Title; }
            set { _Title = value; RaisePropertyChanged(() => Title); }
        }

        private string _Message;
        /// <summary>结束时的结果文字（Complete / Fail）</summary>
        public string Message
        {
            get { return _Message; }
            set { _Message = value; RaisePropertyChanged(() => Message); }
        }

        private string _OverallDetail;
        /// <summary>总体进度文字，如 "3 / 12 ｜ 成功 2  失败 1"</summary>
        public string OverallDetail
        {
            get { return _OverallDetail; }
            set { _OverallDetail = value; RaisePropertyChanged(() => OverallDetail); }
        }

        /// <summary>每个目标一行，顺序与 InitItems 的 ips 相同</summary>
        public ObservableCollection<BatchTransferItem> Items { get; } = new ObservableCollection<BatchTransferItem>();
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

        public vmDialogBatchProgress()
        {
            cmdCancel = new RelayCommand(() => OnCancel?.Invoke());
        }

        /// <summary>按目标 IP 建立各行（等待中）</summary>
        public void InitItems(string[] ips)
        {
            RunOnUi(() =>
            {
                Items.Clear();
                foreach (string ip in ips)
                    Items.Add(new BatchTransferItem { IpAddress = ip });
            });
        }

        /// <summary>更新第 index 行的进度和状态文字；"完成" 显示绿色，"失败" 显示红色，其余蓝色</summary>
        public void SetItemProgress(int index, double percent, string status)
        {
            // 各行只在 InitItems 时建立，传输线程只读取
            BatchTransferItem item = Items[index];
            item.Progress = percent;
            item.Status = status;
            item.StatusBrush = status == "完成" ? Brushes.SeaGreen : status == "失败" ? Brushes.IndianRed : Brushes.DodgerBlue;
        }

        /// <summary>只更新第 index 行的进度</summary>
        public void SetItemProgressOnly(int index, double percent)
        {
            Items[index].Progress = percent;
        }

        public void UpdateOverall(string text)
        {
            OverallDetail = text;
        }

        /// <summary>全部完成：显示结果，closeDelayMs 毫秒后关闭窗口</summary>
        public void Complete(string message, string detail, int closeDelayMs)
        {
            Message = message;
            if (detail != null)
                OverallDetail = detail;
            CloseAfter(closeDelayMs);
        }

        /// <summary>有失败或已取消：显示结果，closeDelayMs 毫秒后关闭窗口</summary>
        public void Fail(string message, string detail, int closeDelayMs)
        {
            Message = message;
            if (detail != null)
                OverallDetail = detail;
            CloseAfter(closeDelayMs);
        }

        private static void RunOnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        /// <summary>延时后在界面线程触发 Close（见 vmDialogProgress.CloseAfter）</summary>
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
