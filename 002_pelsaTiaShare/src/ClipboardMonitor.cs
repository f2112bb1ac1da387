/*
 * Detects clipboard changes by registering a hidden WinForms window as a clipboard format
 * listener. The window runs its own message loop on a dedicated background STA thread. Start
 * creates that thread once. Stop asks the window's message loop to exit, which destroys the handle
 * and unregisters the listener. OnClipboardChanged is raised on the monitor thread, once per
 * WM_CLIPBOARDUPDATE message.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace pelsaTia.Share
{
    public class ClipboardMonitor : IDisposable
    {
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool AddClipboardFormatListener(IntPtr hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        const int WM_CLIPBOARDUPDATE = 0x031D;

        public event Action OnClipboardChanged;

        private Thread _thread;
        private HiddenMessageWindow _window;

        public void Start()
        {
            // A second Start while running does nothing.
            if (_thread != null) return;
            _thread = new Thread(() =>
            {
                // _window is assigned on the monitor thread, and Stop reads it from another
                // thread, which is why Stop waits for it.
                _window = new HiddenMessageWindow(() => RaiseClipboardChanged());
                Application.Run(_window);
            });
            // The thread is set to STA because WinForms windows and the clipboard APIs expect a
            // single-threaded apartment.
            _thread.SetApartmentState(ApartmentState.STA);
            // As a background thread, it does not keep the process alive on exit.
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void Stop()
        {
            if (_thread == null) return;
            // 刚 Start 时线程可能还没建好窗口：等它建好（或线程已退出），否则消息循环无法结束
            SpinWait.SpinUntil(() => _window != null || !_thread.IsAlive, 5000);
            var win = _window;
            _window = null;
            if (win != null)
            {
                try
                {
                    // ExitThread ends the message loop of the thread it runs on, so it is
                    // marshalled onto the window's thread. A failure here, such as a handle
                    // already gone, is ignored.
                    win.BeginInvoke((Action)(() => Application.ExitThread()));
                }
                catch { }
            }
            // Stop does not join the thread; the loop finishes shutting down on its own.
            _thread = null;
        }

        private void RaiseClipboardChanged()
        {
            OnClipboardChanged?.Invoke();
        }

        public void Dispose()
        {
            Stop();
        }

        private class HiddenMessageWindow : Form
        {
            private readonly Action _onClipboardChanged;

            public HiddenMessageWindow(Action onClipboardChanged)
            {
                _onClipboardChanged = onClipboardChanged;
                ShowInTaskbar = false;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Minimized;
                // Reading Handle creates the window handle here, so the listener is registered
                // before the message loop starts.
                AddClipboardFormatListener(Handle);
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_CLIPBOARDUPDATE)
                {
                    _onClipboardChanged?.Invoke();
                    // The clipboard message is consumed here and not passed to the base handler.
                    return;
                }
                base.WndProc(ref m);
            }

            protected override void OnHandleDestroyed(EventArgs e)
            {
                // Unregisters while the handle is still valid, before the base class finishes
                // destroying it.
                RemoveClipboardFormatListener(Handle);
                base.OnHandleDestroyed(e);
            }
        }
    }
}
