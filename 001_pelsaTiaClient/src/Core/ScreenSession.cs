using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace pelsaTia.Client.Core
{
    /// <summary>
    /// 屏幕墙上的一张卡片（一个被控端会话）。
    /// 网络线程写入最新一帧（LatestJpeg/HasLatestFrame/FrameCount 用 Interlocked 交接），
    /// UI 线程的渲染循环取走并画到 ScreenBitmap。
    /// </summary>
    public class ScreenSession : HostState
    {
        private uint _peerId;
        public uint PeerId { get => _peerId; set => Set(ref _peerId, value); }

        private string _address;
        public string Address { get => _address; set => Set(ref _address, value); }

        private string _ipAddress;
        public string IpAddress { get => _ipAddress; set => Set(ref _ipAddress, value); }

        private bool _isActive;
        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }

        private int _serverScreenWidth;
        /// <summary>被控端原始分辨率宽，收到第一帧前为 0</summary>
        public int ServerScreenWidth { get => _serverScreenWidth; set { if (Set(ref _serverScreenWidth, value)) RaisePropertyChanged(nameof(HasScreenInfo)); } }

        private int _serverScreenHeight;
        public int ServerScreenHeight { get => _serverScreenHeight; set { if (Set(ref _serverScreenHeight, value)) RaisePropertyChanged(nameof(HasScreenInfo)); } }

        /// <summary>已知被控端分辨率，可以换算鼠标坐标</summary>
        public bool HasScreenInfo => ServerScreenWidth > 0 && ServerScreenHeight > 0;

        private ImageSource _bitmap;
        /// <summary>卡片显示的画面</summary>
        public ImageSource Bitmap { get => _bitmap; set => Set(ref _bitmap, value); }

        /// <summary>复用的解码目标</summary>
        public WriteableBitmap ScreenBitmap;
        /// <summary>复用的像素缓冲</summary>
        public byte[] PixelBuffer;

        // 帧交接（网络线程 → 渲染循环）
        public byte[] LatestJpeg;
        public int HasLatestFrame;
        public long FrameCount;
        public int LatestWidth;
        public int LatestHeight;

        private int _fps;
        public int Fps { get => _fps; set => Set(ref _fps, value); }
        /// <summary>上次统计 FPS 的时间（毫秒）</summary>
        public long LastFpsUpdate;

        /// <summary>
        /// 断开后释放帧缓冲；下次连接从第一帧重新建立。
        /// </summary>
        public void Cleanup()
        {
            Interlocked.Exchange(ref HasLatestFrame, 0);
            Interlocked.Exchange(ref LatestJpeg, null);
            ScreenBitmap = null;
            PixelBuffer = null;
            Bitmap = null;
            ServerScreenWidth = 0;   // vmMain 以宽为 0 判断第一帧
            ServerScreenHeight = 0;
        }
    }
}
