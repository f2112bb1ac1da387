using GalaSoft.MvvmLight;
using System.Threading;
using System.Threading.Tasks;

namespace pelsaTia.Client.Core
{
    /// <summary>
    /// 树上的主机与屏幕墙卡片共有的状态：备注、在线、已连接、远程开机中。不含 WPF 类型。
    /// </summary>
    public abstract class HostState : ObservableObject
    {
        private string _remark;
        public string Remark { get => _remark; set => Set(ref _remark, value); }

        private bool _isOnline;
        /// <summary>上线后结束"开机中"状态</summary>
        public bool IsOnline { get => _isOnline; set { if (Set(ref _isOnline, value) && value) IsWaking = false; } }

        private bool _isConnected;
        public bool IsConnected { get => _isConnected; set => Set(ref _isConnected, value); }

        private bool _isWaking;
        /// <summary>已发送远程开机，等待上线</summary>
        public bool IsWaking { get => _isWaking; private set => Set(ref _isWaking, value); }

        private int _wakeSeq;

        /// <summary>
        /// 进入"开机中"状态，seconds 秒内未上线则恢复。再次调用重新计时。
        /// </summary>
        public void BeginWake(int seconds)
        {
            int seq = Interlocked.Increment(ref _wakeSeq);
            IsWaking = true;
            Task.Delay(seconds * 1000).ContinueWith(_ =>
            {
                if (seq == _wakeSeq) IsWaking = false;
            });
        }
    }
}
