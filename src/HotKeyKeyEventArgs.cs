/*
 * Carries a combined HotKeys value split into modifier and key parts, as an event-args type
 * derived from KeyEventArgs. One constructor takes a ready combination; the others take the key
 * code from wParam or from the low-level hook structure in lParam and read the modifiers from the
 * current key state through GetKeyModifiers. The Keys argument only initialises the base class;
 * the HotKeys-typed members read the fields set here. Members named like the base ones hide them,
 * so code holding a KeyEventArgs reference sees the base values instead.
 */
namespace HotKeys
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using FenlazaCommonLib;

    /// <summary>
    /// KeyEventArgs子类，增加HotKeys方法
    /// </summary>
    public class HotKeyKeyEventArgs : KeyEventArgs
    {
        /// <summary>
        /// Full combination, its modifier part and its key part; the Keys-only constructor leaves
        /// all three at their default.
        /// </summary>
        private HotKeys _keys;
        private HotKeys _key;
        private HotKeys _Modifiers;
        private bool _handled;
        private bool _suppressKeyPress;

        public HotKeyKeyEventArgs(Keys key) : base(key)
        {
        }

        public HotKeyKeyEventArgs(HotKeys hotKeys, Keys key) : base(key)
        {
            this._handled = false;
            this._suppressKeyPress = false;
            this._keys = hotKeys;
            // The two masks split one value; e.g. Control OR-ed with K gives Control as the
            // modifiers and K as the key.
            this._Modifiers = hotKeys & HotKeys.Modifiers;
            this._key = hotKeys & HotKeys.KeyCode;
        }

        public HotKeyKeyEventArgs(IntPtr wParam, Keys key) : base(key)
        {
            this._handled = false;
            this._suppressKeyPress = false;
            // Modifiers come from the key state when the object is built, not from wParam.
            this._Modifiers = GetKeyModifiers();
            this._key = (HotKeys)(int)wParam;
            this._keys = this._key | this._Modifiers;
        }

        public HotKeyKeyEventArgs(IntPtr wParam,IntPtr lParam, Keys key) : base(key)
        {
            // Reads vkCode from the KBDLLHOOKSTRUCT-shaped structure a low-level keyboard hook
            // passes in lParam.
            KeyboardHookStruct lKeyHook = (KeyboardHookStruct)Marshal.PtrToStructure(lParam, typeof(KeyboardHookStruct));
            this._handled = false;
            this._suppressKeyPress = false;
            this._Modifiers = GetKeyModifiers();
            this._key = (HotKeys)lKeyHook.vkCode;
            this._keys = this._key | this._Modifiers;
        }

        /// <summary>
        /// 当存在控制键时，获取 HotKeyKeyEventArgs 的组合快捷键 
        /// ModifierKeys 枚举分布表示组合键的状态
        /// </summary>
        /// <returns></returns>
        private HotKeys GetKeyModifiers()
        {
            HotKeys kbdmodifier = HotKeys.None;
            // A modifier counts as held when the down bit of its GetKeyState result is set.
            KeyState hasMod = WinApi.GetKeyState(VirtualKey.VK_CONTROL);
            if ((hasMod & KeyState.KEYSTATE_DOWN) == KeyState.KEYSTATE_DOWN)
                kbdmodifier |= HotKeys.Control;
            hasMod = WinApi.GetKeyState(VirtualKey.VK_SHIFT);
            if ((hasMod & KeyState.KEYSTATE_DOWN) == KeyState.KEYSTATE_DOWN)
                kbdmodifier |= HotKeys.Shift;
            hasMod = WinApi.GetKeyState(VirtualKey.VK_MENU);
            if ((hasMod & KeyState.KEYSTATE_DOWN) == KeyState.KEYSTATE_DOWN)
                kbdmodifier |= HotKeys.Alt;
            // The left and right Win states are OR-ed before the test, so either key sets the
            // single Lwin flag.
            hasMod = WinApi.GetKeyState(VirtualKey.VK_LWIN) | WinApi.GetKeyState(VirtualKey.VK_RWIN);
            if ((hasMod & KeyState.KEYSTATE_DOWN) == KeyState.KEYSTATE_DOWN)
                kbdmodifier |= HotKeys.Lwin;
            return kbdmodifier;
        }


        public virtual bool Alt
        {
            get
            {
                return ((this._Modifiers & HotKeys.Alt) == HotKeys.Alt);
            }
        }

        public bool Control
        {
            get
            {
                return ((this._Modifiers & HotKeys.Control) == HotKeys.Control);
            }
        }

        public bool Handled
        {
            get => this._handled;
            set => this._handled = value;
        }

        /// <summary>
        /// The mask is applied again on read, so any modifier bits placed in _key by the wParam
        /// constructors are dropped.
        /// </summary>
        public HotKeys KeyCode
        {
            get => (this._key & HotKeys.KeyCode);
        }

        public int KeyValue
        {
            get => (int)(this._key & HotKeys.KeyCode);
        }

        public HotKeys KeyData
        {
            get => this._keys;
        }

        public HotKeys Modifiers
        {
            get => this._Modifiers;
        }

        public virtual bool Shift
        {
            get
            {
                return ((this._Modifiers & HotKeys.Shift) == HotKeys.Shift);
            }
        }

        public bool SuppressKeyPress
        {
            get => this._suppressKeyPress;
            set => this._suppressKeyPress = value;
        }
    }
}
