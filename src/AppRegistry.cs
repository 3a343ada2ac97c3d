/*
 * Holds the program's two settings: the hotkey file path, kept only in a static field, and the
 * global hotkey switch, kept as 1 or 0 under Software\HotKeys of the current user.
 */
namespace HotKeys
{
    using System;
    using System.IO;
    using Microsoft.Win32;

    /// <summary>
    /// 程序设置：热键文件和热键开关（保存在当前用户的注册表中）
    /// </summary>
    public static class AppRegistry
    {
        const string RegistryPath = @"Software\HotKeys";

        /// <summary>
        /// 热键文件，默认为程序目录下的 HotKeys.xml
        /// </summary>
        public static string keysFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HotKeys.xml");

        /// <summary>
        /// 全局热键开关，未设置时为关
        /// </summary>
        public static bool KeysIsOn
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    // Reading never creates the key. A missing key or value counts as off, and any
                    // nonzero number counts as on.
                    return key != null && Convert.ToInt32(key.GetValue("KeysIsOn", 0)) != 0;
                }
            }
            set
            {
                // CreateSubKey opens the key if it exists and creates it otherwise, so the first
                // write works too.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key.SetValue("KeysIsOn", value ? 1 : 0);
                }
            }
        }
    }
}
