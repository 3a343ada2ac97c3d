/*
 * Turns key-downs seen by a low-level keyboard hook into commands: KeyboardHookProc looks the
 * pressed combination up in Main.keysFile and, on a match, sends its command and swallows the key.
 * Main takes m_hHook being IntPtr.Zero to mean that no hook is installed.
 */
namespace HotKeys
{
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;
    using FenlazaCommonLib;

    /// <summary>
    /// 全局热键钩子：按下热键文件中的组合键时发送对应的命令
    /// </summary>
    public class HookProcedures
    {
        const int WM_KEYDOWN = 0x0100;
        const int WM_SYSKEYDOWN = 0x0104;
        public IntPtr m_hHook = IntPtr.Zero;
        private WindowsHook.HookProc _hookProc;

        public HookProcedures()
        {
            // Held in a field so the delegate lives as long as the hook that calls it.
            this._hookProc = new WindowsHook.HookProc(this.KeyboardHookProc);
        }

        /// <summary>
        /// 安装全局键盘钩子
        /// </summary>
        internal void install()
        {
            IntPtr hModuleInstance = WindowsHook.GetModuleHandle(Process.GetCurrentProcess().MainModule.ModuleName);
            this.m_hHook = WindowsHook.SetWindowsHookEx(HookType.WH_KEYBOARD_LL, this._hookProc, hModuleInstance, 0);
        }

        /// <summary>
        /// 卸下全局键盘钩子
        /// </summary>
        internal void uninstall()
        {
            WindowsHook.UnhookWindowsHookEx(this.m_hHook);
            this.m_hHook = IntPtr.Zero;
        }

        private int KeyboardHookProc(int code, IntPtr wParam, IntPtr lParam)
        {
            // A negative code is passed on untouched, and key-ups always fall through.
            if (code >= 0 && ((int)wParam == WM_KEYDOWN || (int)wParam == WM_SYSKEYDOWN))
            {
                HotKeyKeyEventArgs hke = new HotKeyKeyEventArgs(wParam, lParam, Keys.None);
                string command;
                // KeyData uses the table's packing: for example, Control (2<<16) plus A (65) is
                // 131137.
                if (Main.keysFile.TryGetValue((int)hke.KeyData, out command))
                {
                    // The key is swallowed once its command is sent
                    CommandReceiver.Send(command);
                    return 1;
                }
            }
            return WindowsHook.CallNextHookEx(this.m_hHook, code, wParam, lParam);
        }

        /// <summary>
        /// 当前按住的控制键（Control、Shift、Alt、Win），以 KeyModifier 标志表示
        /// </summary>
        public static KeyModifier GetKeyModifiers()
        {
            // Args built with no key read only the held modifiers, and shifting them down 16 bits
            // gives KeyModifier flags; for example, Control and Shift give 6.
            return (KeyModifier)((int)new HotKeyKeyEventArgs(IntPtr.Zero, Keys.None).Modifiers >> 16);
        }
    }
}
