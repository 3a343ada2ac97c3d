/*
 * Owns the one hotkey table and the one keyboard hook shared by the program. keysOn and keysOff
 * save the switch and add or remove the hook.
 */
namespace HotKeys
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Linq;

    /// <summary>
    /// 主程序：热键集合和全局热键钩子
    /// </summary>
    public static class Main
    {
        public static KeysFile keysFile = new KeysFile();
        public static HookProcedures kbdHook = new HookProcedures();

        /// <summary>
        /// 开启全局热键
        /// </summary>
        public static void keysOn()
        {
            AppRegistry.KeysIsOn = true;
            // Skipping when a handle already exists keeps repeated calls from installing a second
            // hook.
            if (kbdHook.m_hHook == IntPtr.Zero) kbdHook.install();
        }

        /// <summary>
        /// 关闭全局热键
        /// </summary>
        public static void keysOff()
        {
            AppRegistry.KeysIsOn = false;
            kbdHook.uninstall();
        }
    }

    /// <summary>
    /// 热键文件中的热键，键为 Modifiers << 16 | VirtualKey，值为命令名
    /// </summary>
    public class KeysFile : Dictionary<int, string>
    {
        /// <summary>
        /// 重新读取热键文件
        /// </summary>
        public void reload()
        {
            this.Clear();
            foreach (XElement xe in XElement.Load(AppRegistry.keysFileName).Elements("HotKey"))
            {
                // Each entry's key is Modifiers<<16 | VirtualKey, so 2 and 65 give 131137. When a
                // combination appears twice, the last command wins.
                this[(int)xe.Element("Modifiers") << 16 | (int)xe.Element("VirtualKey")] = (string)xe.Element("Command");
            }
        }
    }
}
