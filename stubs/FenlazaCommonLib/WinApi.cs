// Stand-in for the Win32 types and user32's GetKeyState of FenlazaCommonLib, the maker's Win32
// helper library, which can't be had. Values are those Windows gives them; GetKeyState answers
// from the key messages that the keyboard hook stand-in (WindowsHook) has seen.
namespace FenlazaCommonLib
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// 控制键标志（RegisterHotKey 的 MOD_ 值）
    /// </summary>
    [Flags]
    public enum KeyModifier
    {
        MOD_ALT = 0x1,
        MOD_CONTROL = 0x2,
        MOD_SHIFT = 0x4,
        MOD_WIN = 0x8,
        MOD_CONTEXT = 0x10,
    }

    /// <summary>
    /// 钩子类型
    /// </summary>
    public enum HookType
    {
        WH_KEYBOARD_LL = 13,
    }

    /// <summary>
    /// 低级键盘钩子的消息结构
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardHookStruct
    {
        public int vkCode;
    }

    /// <summary>
    /// 虚拟键码
    /// </summary>
    public enum VirtualKey
    {
        VK_SHIFT = 0x10,
        VK_CONTROL = 0x11,
        VK_MENU = 0x12,
        VK_LWIN = 0x5B,
        VK_RWIN = 0x5C,
    }

    /// <summary>
    /// 按键状态
    /// </summary>
    [Flags]
    public enum KeyState
    {
        KEYSTATE_DOWN = 0x8000,
    }

    /// <summary>
    /// Win32 接口
    /// </summary>
    public static class WinApi
    {
        // Key codes held down, after the key messages seen so far
        internal static readonly HashSet<int> keysDown = new HashSet<int>();

        /// <summary>
        /// Shift、Control、Alt 的通用键码（0x10 到 0x12）对应的左键键码（0xA0、0xA2、0xA4），其他键码不变
        /// </summary>
        internal static int LeftKey(int vk)
        {
            return vk >= 0x10 && vk <= 0x12 ? 0xA0 + 2 * (vk - 0x10) : vk;
        }

        public static KeyState GetKeyState(VirtualKey nVirtKey)
        {
            int vk = (int)nVirtKey;
            int left = LeftKey(vk);
            // Shift, Control and Alt stand for either key of their pair; the right key follows the left
            bool down = keysDown.Contains(vk) || (left != vk && (keysDown.Contains(left) || keysDown.Contains(left + 1)));
            return down ? KeyState.KEYSTATE_DOWN : 0;
        }
    }
}
