namespace pelsaTia.Client.Core
{
    /// <summary>
    /// 被控主机（树叶子）。不含 WPF 类型。
    /// </summary>
    public class ServerInfo : HostState
    {
        private string _ip;
        public string Ip { get => _ip; set => Set(ref _ip, value); }

        private int _port;
        public int Port { get => _port; set => Set(ref _port, value); }

        private string _mac;
        public string Mac { get => _mac; set => Set(ref _mac, value); }

        private bool _isOnWall;
        public bool IsOnWall { get => _isOnWall; set => Set(ref _isOnWall, value); }
    }
}
