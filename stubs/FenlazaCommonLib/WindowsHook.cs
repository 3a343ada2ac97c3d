// Stand-in for the Windows low-level keyboard hook (user32's SetWindowsHookEx, CallNextHookEx and
// UnhookWindowsHookEx) of FenlazaCommonLib, the maker's Win32 helper library; these machines have
// neither. The hooks are fed by this program's own WinForms message loop through Filter.
namespace FenlazaCommonLib
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>
    /// 键盘钩子
    /// </summary>
    public static class WindowsHook
    {
        public delegate int HookProc(int code, IntPtr wParam, IntPtr lParam);

        const int WM_KEYDOWN = 0x0100;
        const int WM_KEYUP = 0x0101;
        const int WM_SYSKEYDOWN = 0x0104;
        const int WM_SYSKEYUP = 0x0105;

        /// <summary>
        /// 把消息循环中的按键消息交给钩子的消息筛选器
        /// </summary>
        public static readonly KeyMessageFilter Filter = new KeyMessageFilter();

        // Hooks set, newest first
        static readonly List<KeyValuePair<IntPtr, HookProc>> hooks = new List<KeyValuePair<IntPtr, HookProc>>();
        static int lastHandle;
        static bool filterAdded;
        // The chain of the message being handed on, and the place in it of the hook being called
        static HookProc[] chain;
        static int current;

        public static IntPtr GetModuleHandle(string lpModuleName)
        {
            foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
            {
                if (lpModuleName == null || string.Equals(module.ModuleName, lpModuleName, StringComparison.OrdinalIgnoreCase))
                    return module.BaseAddress;
            }
            return IntPtr.Zero;
        }

        public static IntPtr SetWindowsHookEx(HookType idHook, HookProc lpfn, IntPtr hMod, int dwThreadId)
        {
            if (idHook != HookType.WH_KEYBOARD_LL || lpfn == null) return IntPtr.Zero;
            if (!filterAdded)
            {
                Application.AddMessageFilter(Filter);
                filterAdded = true;
            }
            IntPtr hhk = new IntPtr(++lastHandle);
            hooks.Insert(0, new KeyValuePair<IntPtr, HookProc>(hhk, lpfn));
            return hhk;
        }

        public static bool UnhookWindowsHookEx(IntPtr hhk)
        {
            return hooks.RemoveAll(hook => hook.Key == hhk) > 0;
        }

        public static int CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam)
        {
            // hhk is ignored, as Windows does: the next hook is the one after the caller
            return chain == null ? 0 : Call(chain, current + 1, nCode, wParam, lParam);
        }

        static int Call(HookProc[] hookChain, int index, int code, IntPtr wParam, IntPtr lParam)
        {
            if (index >= hookChain.Length) return 0;
            HookProc[] outerChain = chain;
            int outerIndex = current;
            chain = hookChain;
            current = index;
            try
            {
                return hookChain[index](code, wParam, lParam);
            }
            finally
            {
                chain = outerChain;
                current = outerIndex;
            }
        }

        /// <summary>
        /// 按键消息筛选器：每个按键消息依次调用钩子，返回非零时吞掉消息
        /// </summary>
        public class KeyMessageFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != WM_KEYDOWN && m.Msg != WM_KEYUP && m.Msg != WM_SYSKEYDOWN && m.Msg != WM_SYSKEYUP) return false;
                // Mono reports Shift, Control and Alt as 0x10 to 0x12; the low-level hook reports the left keys
                int vkCode = WinApi.LeftKey((int)m.WParam & 0xFFFF);
                if (m.Msg == WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN)
                    WinApi.keysDown.Add(vkCode);
                else
                    WinApi.keysDown.Remove(vkCode);
                if (hooks.Count == 0) return false;
                HookProc[] hookChain = hooks.ConvertAll(hook => hook.Value).ToArray();
                IntPtr lParam = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(KeyboardHookStruct)));
                try
                {
                    Marshal.StructureToPtr(new KeyboardHookStruct { vkCode = vkCode }, lParam, false);
                    return Call(hookChain, 0, 0, (IntPtr)m.Msg, lParam) != 0;
                }
                finally
                {
                    Marshal.FreeHGlobal(lParam);
                }
            }
        }
    }
}
