using BrareTec.Entity;
using BrareTec.Utils;
using System;
using System.IO;
using System.Threading;

namespace BrareTec
{
    class Program
    {
        static void Main(string[] args)
        {
            int exit_code = 1;
            try
            {
                exit_code = Run(args) ? 0 : 1;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetBaseException().Message);
            }
            // Exit does not wait for the web socket's pool threads, which Mono can keep for up to a minute.
            Environment.Exit(exit_code);
        }

        /// <summary>
        /// 根据指令执行对应作业
        /// </summary>
        /// <returns>作业是否成功</returns>
        static bool Run(string[] args)
        {
            switch (args.Length > 0 ? args[0] : null)
            {
                case "parse" when args.Length == 2:
                    var parser = new CalvilorModelParser(args[1]);
                    // A MessageBox leaves its Windows Forms context on this thread, and ParseUpload's Wait would block the awaits posted to it.
                    SynchronizationContext.SetSynchronizationContext(null);
                    parser.ParseUpload();
                    Console.WriteLine(parser.OutputFolder);
                    return true;
                case "guide" when args.Length == 2:
                    new CalvilorModelParser(args[1], true).ParseWithPlan();
                    return true;
                case "plan" when args.Length == 5:
                    return drawer(args).ExportPlan(int.Parse(args[3]), int.Parse(args[4]));
                case "elevation" when args.Length == 4:
                    return drawer(args).ExportElevation(args[3]);
                case "threeview" when args.Length == 4:
                    return drawer(args).ExportThreeView(args[3]);
                case "update" when args.Length == 4:
                    return drawer(args).ExportUpdate(args[3]);
                case "data3d" when args.Length == 4:
                    return SolriNo.Utils.TransferUploadObjectModel.RunData3d(args[1], args[2], args[3]);
                case "skp" when args.Length == 4:
                    return SolriNo.Utils.TransferUploadObjectModel.RunSkp(args[1], args[2], args[3]);
            }
            Console.WriteLine("用法: BrareTec parse MODEL | guide MODEL | plan DATA_DIR DRAW_TYPE HEIGHT DEPTH");
            Console.WriteLine("      | elevation|threeview|update DATA_DIR DRAW_TYPE SECTION_FILE");
            Console.WriteLine("      | data3d DATA3D_FILE MODEL_NAME MODEL_ID | skp MODEL MODEL_NAME MODEL_ID");
            return false;
        }

        /// <summary>
        /// DATA_DIR gets a trailing separator, since the config files' paths are concatenated to it.
        /// </summary>
        static CalvilorExportDrawer drawer(string[] args)
        {
            string data_dir = args[1].EndsWith(Path.DirectorySeparatorChar.ToString()) ? args[1] : args[1] + Path.DirectorySeparatorChar;
            return new CalvilorExportDrawer(data_dir, (int)Enum.Parse(typeof(DrawType), args[2]));
        }
    }
}
