/*
 * Loads the hotkey table before the hook that reads it may be installed, then runs the editing
 * dialog as the main window.
 */
namespace HotKeys
{
    using System;
    using System.Windows.Forms;

    static class Program
    {
        /// <summary>
        /// 程序入口：读取热键文件，按开关开启全局热键，打开热键编辑对话框
        /// </summary>
        [STAThread]
        static void Main()
        {
            HotKeys.Main.keysFile.reload();
            if (AppRegistry.KeysIsOn) HotKeys.Main.keysOn();
            Application.Run(new EditKeForm());
        }
    }
}
