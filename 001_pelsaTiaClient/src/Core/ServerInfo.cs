using GalaSoft.MvvmLight;
using System.Threading;
using System.Threading.Tasks;

namespace pelsaTia.Client.Core
{
    /// <summary>
    /// 被控主机（树叶子）。不含 WPF 类型。
    /// </summary>
    public class ServerInfo : ObservableObject
    {
        private string _ip;
        public string Ip { get => _ip; set => Set(ref _ip, value); }

        private int _port;
        public int Port { get => _port; set => Set(ref _port, value); }

        private string _mac;
        public string Mac { get => _mac; set => Set(ref _mac, value); }

        private string _remark;
        public string Remark { get => _remark; set => Set(ref _remark, value); }

        private bool _isOnline;
        /// <summary>上线后结束"开机中"状态</summary>
        public bool IsOnline { get => _isOnline; set { if (Set(ref _isOnline, value) && value) IsWaking = false; } }

        private bool _isConnected;
        public bool IsConnected { get => _isConnected; set => Set(ref _isConnected, value); }

        private bool _isOnWall;
        public bool IsOnWall { get => _isOnWall; set => Set(ref _isOnWall, value); }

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
