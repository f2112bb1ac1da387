using System.Windows;
using pelsaTia.Share;

namespace pelsaTia.Client.Core
{
    /// <summary>
    /// 独立窗口调用的主界面能力（由 vmMain 实现）
    /// </summary>
    public interface IScreenHost
    {
        void AddStandalonePeer(uint peerId);
        void RemoveStandalonePeer(uint peerId);
        void SendStandaloneConfig(uint peerId);
        void SetActiveSession(uint peerId);
        void SendMouseMove(uint peerId, int serverX, int serverY);
        void SendMouseDown(uint peerId, MouseButton button, int serverX, int serverY);
        void SendMouseUp(uint peerId, MouseButton button, int serverX, int serverY);
        void SendMouseWheel(uint peerId, int serverX, int serverY, int delta);
        void SendKeyDown(int keyCode, int scanCode, int flags);
        void SendKeyUp(int keyCode, int scanCode, int flags);
        void SendTextInput(string text);
        bool CanPasteFileToPeer(uint peerId);
        void PasteFileToPeer(uint peerId, Window owner);
    }
}
