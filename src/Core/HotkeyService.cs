/*
 * Registers one system-wide hotkey on the native handle of a WPF window and raises Pressed when
 * Windows delivers the matching WM_HOTKEY message to that window's hook. Register replaces any
 * earlier binding, and Dispose removes both the registration and the hook.
 */
using System;
using System.Windows.Interop;

namespace Sellelix.Core
{
    /// <summary>
    /// Глобальная горячая клавиша: срабатывает, даже когда фокус в любой другой программе.
    /// </summary>
    public sealed class HotkeyService : IDisposable
    {
        private const int WM_HOTKEY = 0x0312;
        private const int HotkeyId = 0xE1A;
        private readonly HwndSource _source;
        private bool _registered;

        public HotkeyService(System.Windows.Window window)
        {
            // EnsureHandle creates the native window if it doesn't exist yet, so the hotkey can be
            // registered before the window is shown.
            var handle = new WindowInteropHelper(window).EnsureHandle();
            _source = HwndSource.FromHwnd(handle);
            _source.AddHook(WndProc);
        }

        public event EventHandler? Pressed;

        public bool Register(uint modifiers, uint virtualKey)
        {
            Unregister();
            // MOD_NOREPEAT stops Windows from sending repeated messages while the keys are held
            // down.
            _registered = Native.RegisterHotKey(_source.Handle, HotkeyId,
                modifiers | Native.MOD_NOREPEAT, virtualKey);
            return _registered;
        }

        /// <summary>Alt+E — горячая клавиша по умолчанию.</summary>
        public bool RegisterDefault() => Register(0x0001, 0x45); // Alt, E

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Messages for other hotkey ids pass through unhandled.
            if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
            {
                Pressed?.Invoke(this, EventArgs.Empty);
                handled = true;
            }
            return IntPtr.Zero;
        }

        public void Unregister()
        {
            if (!_registered) return;
            Native.UnregisterHotKey(_source.Handle, HotkeyId);
            _registered = false;
        }

        public void Dispose()
        {
            Unregister();
            _source.RemoveHook(WndProc);
        }
    }
}
