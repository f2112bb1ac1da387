using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace pelsaTia.Client.Views
{
    /// <summary>
    /// 批量传输进度对话框 ViewModel，每个目标 IP 一行（BatchTransferItem）。
    /// 更新方法在各目标的传输线程上调用：行和文字属性由 WPF 绑定切回界面线程，
    /// 集合的增删与关闭窗口的 Close 事件经界面 Dispatcher 执行。
    /// </summary>
    public class vmDialogBatchProgress : vmDialogBase
    {
        #region 属性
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
    }
}
