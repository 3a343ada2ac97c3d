// Stand-in for the program that receives and runs the hotkeys' commands, which these machines
// lack: each command it is sent is written, alone, as one line on standard output.
namespace HotKeys
{
    using System;

    /// <summary>
    /// 命令接收端
    /// </summary>
    public static class CommandReceiver
    {
        public static void Send(string command)
        {
            Console.Out.WriteLine(command);
            Console.Out.Flush();
        }
    }
}
