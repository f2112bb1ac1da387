/*
 * Converts WPF input into the values the client sends to a remote server. Pointer positions are
 * scaled from the displayed control to the server's native resolution, WPF mouse buttons become
 * the shared MouseButton type, and keys become a virtual-key code, scan code and flags triple. The
 * key-building methods combine KeyToVk, IsExtendedKey and the user32 MapVirtualKey call, so
 * callers should pass a key already run through ResolveKey when WPF reports Key.System.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using pelsaTia.Share;

namespace pelsaTia.Client.Core
{
    internal static class InputHelper
    {
        /// <summary>
        /// With map type 0, MapVirtualKey translates a virtual-key code into a scan code; both
        /// Build methods use it that way.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MapVirtualKey", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int MapVirtualKey(int uCode, int uMapType);
        /// <summary>
        /// 将WPF鼠标坐标转换为服务器坐标
        /// </summary>
        /// <param name="pos">相对于控件的坐标</param>
        /// <param name="actualWidth">控件显示宽度</param>
        /// <param name="actualHeight">控件显示高度</param>
        /// <param name="screenW">服务器原始分辨率宽度</param>
        /// <param name="screenH">服务器原始分辨率高度</param>
        /// <param name="serverX">输出：服务器X坐标</param>
        /// <param name="serverY">输出：服务器Y坐标</param>
        public static void MapToServerCoords(Point pos, double actualWidth, double actualHeight, int screenW, int screenH, out int serverX, out int serverY)
        {
            // Scales proportionally and truncates toward zero: with pos.X 400 on an 800-wide
            // control and a 1920-wide server, serverX is 960. This assumes the control has been
            // laid out with a nonzero size.
            serverX = (int)(pos.X / actualWidth * screenW);
            serverY = (int)(pos.Y / actualHeight * screenH);
        }

        /// <summary>
        /// WPF鼠标按键转换为Share层的MouseButton
        /// </summary>
        public static pelsaTia.Share.MouseButton ConvertMouseButton(System.Windows.Input.MouseButton button)
        {
            // Only Middle and Right are mapped explicitly, so Left, XButton1 and XButton2 all come
            // out as Left.
            switch (button)
            {
                case System.Windows.Input.MouseButton.Middle: return pelsaTia.Share.MouseButton.Middle;
                case System.Windows.Input.MouseButton.Right: return pelsaTia.Share.MouseButton.Right;
                default: return pelsaTia.Share.MouseButton.Left;
            }
        }

        /// <summary>
        /// WPF键盘按键转换为虚拟键码
        /// </summary>
        public static int KeyToVk(Key key)
        {
            return KeyInterop.VirtualKeyFromKey(key);
        }

        /// <summary>
        /// 判断是否为扩展按键（需要设置KEYEVENTF_EXTENDEDKEY标志）
        /// </summary>
        public static bool IsExtendedKey(Key key)
        {
            // Navigation keys, Windows keys, the lock keys and the right-hand modifiers get the
            // extended flag; left modifiers and all other keys do not.
            switch (key)
            {
                case Key.Prior: case Key.Next: case Key.End: case Key.Home:
                case Key.Left: case Key.Up: case Key.Right: case Key.Down:
                case Key.Insert: case Key.Delete:
                case Key.LWin: case Key.RWin:
                case Key.NumLock: case Key.Scroll:
                case Key.RightShift: case Key.RightCtrl: case Key.RightAlt:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 解析Alt等系统按键，返回实际按下的键
        /// </summary>
        public static Key ResolveKey(Key key, Key systemKey)
        {
            // WPF reports Key.System while Alt is involved and puts the real key in SystemKey;
            // without this swap, Alt combinations would map to the wrong virtual key.
            return key == Key.System ? systemKey : key;
        }

        /// <summary>
        /// 构建keyDown/keyUp的发送参数
        /// </summary>
        public static void BuildKeyDownParams(Key key, out int keyCode, out int scanCode, out int flags)
        {
            keyCode = KeyToVk(key);
            // Bit 0x01 marks an extended key, so a key press carries flags 0 or 1.
            flags = IsExtendedKey(key) ? 0x01 : 0x00;
            scanCode = MapVirtualKey(keyCode, 0);
        }

        public static void BuildKeyUpParams(Key key, out int keyCode, out int scanCode, out int flags)
        {
            keyCode = KeyToVk(key);
            // A release also sets bit 0x02 on top of the extended bit, so releasing an arrow key
            // gives flags 3 and releasing a letter gives 2.
            flags = (IsExtendedKey(key) ? 0x01 : 0x00) | 0x02;
            scanCode = MapVirtualKey(keyCode, 0);
        }
    }
}
