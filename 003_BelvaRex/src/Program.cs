/*
 * Picks one upgrade routine from the first command-line argument. A true result from that routine
 * holds the console open for a keypress; false lets the program exit at once.
 */
using System;
using System.Threading;

namespace BelvaRex
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("阿壳更新程序：");
            Console.WriteLine("启动中...");
            Thread.Sleep(1000);
            if (Run(args))
            {
                Console.WriteLine("输入任意按键退出...");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// 根据指令执行对应更新
        /// </summary>
        /// <param name="args">[2]汇图更新 [20]更新组件 [21]阿壳专用可执行文件 [22]模型检查插件文件 其他:无更新</param>
        /// <returns>是否需要停止等待操作</returns>
        static bool Run(string[] args)
        {
            // With no arguments the dll upgrade runs without the seven-second wait that mode "2"
            // adds.
            if (args.Length == 0)
                return Utils.SectionUpgrade();
            switch (args[0])
            {
                case "2":
                    Console.WriteLine("自动更新启动中...");
                    return Utils.SectionUpgrade(true);
                case "20":
                    Utils.BrareTecUpgrade();
                    Utils.SUSrcUpgrade();
                    // Both results are ignored and false is returned, so the window closes without
                    // waiting for a key.
                    return false;
                case "21":
                    return Utils.BrareTecUpgrade();
                case "22":
                    return Utils.SUSrcUpgrade();
            }
            // An unknown mode returns true, so the message stays visible until a key is pressed.
            Console.WriteLine("无匹配的更新模式，程序已中止");
            return true;
        }
    }
}
