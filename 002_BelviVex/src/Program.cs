/*
 * Installs or removes a Ruby loader script in each subfolder of the per-user SketchUp data folder.
 * Install first unpacks calvilor_export.zip from the bundle's lib folder into its src folder,
 * either when forced or when calvilor_export.rb is missing there. It then writes
 * !calvilor_export.rb into each subfolder's SketchUp\Plugins folder so that the scripts in src are
 * loaded. Uninstall deletes those loader files and, when given "remove", also deletes the src
 * folder. Paths are rebuilt from ApplicationData and ProgramFiles on every call, so the only state
 * the calls share is the filesystem.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace BelviVex
{
    class Program
    {
        /// <summary>
        /// eg:  BelviVex install unzip 解压后进行安装
        /// </summary>
        /// <param name="args">install/uninstall</param>
        static void Main(string[] args)
        {
            // With no arguments the program acts like "install" without unzip; an unrecognised
            // first argument does nothing at all.
            if (args.Length > 0)
            {
                var action = args[0];
                if (action == "install")
                {
                    // Only the exact second argument "unzip" forces re-extraction: "install unzip"
                    // unpacks the archive again even if src already holds calvilor_export.rb.
                    if (args.Length > 1 && args[1] == "unzip")
                    {
                        calvilorInstallSUPlugin(true);
                    }
                    else
                    {
                        calvilorInstallSUPlugin();
                    }
                }
                else if (action == "uninstall")
                {
                    calvilorUninstallSUPlugin();
                    // The loader files are removed first; "uninstall" alone leaves the unpacked
                    // scripts in place, and "uninstall remove" also deletes them.
                    if (args.Length > 1 && args[1] == "remove")
                    {
                        removeSrcFolder();
                    }
                }
            }
            else
            {
                // 默认的 BelviVex = BelviVex install
                calvilorInstallSUPlugin();
            }
        }

        /// <summary>
        /// Computed again on each access; install and uninstall treat every subfolder under it as
        /// one place to put a loader.
        /// </summary>
        private static string su_folder
        {
            get
            {
                // %APPDATA%\SketchUp
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SketchUp");
            }
        }

        private static void removeSrcFolder()
        {
            // This is the Program Files folder, despite the variable name; the path must match the
            // src folder used by install, or "remove" deletes nothing.
            var programDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // 获取 AutoCAD 插件目录
            var src_folder = Path.Combine(programDataFolder, "Autodesk", "ApplicationPlugins", "CalvilorHelper.bundle", "lib", "src");
            // 删除指定目录，递归删除所有子文件和子目录
            if (Directory.Exists(src_folder))
            {
                // Failures are only printed and not rethrown, so the program still exits normally
                // after a failed delete.
                try
                {
                    Directory.Delete(src_folder, true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("删除su plugin目录失败");
                    Console.WriteLine(e.ToString());
                }
            }
        }

        /// <summary>
        /// 解压程序
        /// </summary>
        /// <param name="zip_path"></param>
        /// <param name="extract_dir"></param>
        private static void ExtractZipFile(string zip_path, string extract_dir)
        {
            Console.WriteLine($"解压新程序，从{zip_path}到{extract_dir}...");
            // The target is created before the archive is opened, so it exists even if the zip is
            // empty or cannot be read.
            if (!Directory.Exists(extract_dir))
            {
                Directory.CreateDirectory(extract_dir);
            }
            try
            {
                // The archive is disposed when the extraction ends or fails, closing the zip file.
                using var archive = ZipFile.OpenRead(zip_path);
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entry names are combined as stored, with their forward slashes kept, so
                    // nested entries land in matching subfolders.
                    string entry_dest_path = Path.Combine(extract_dir, entry.FullName);

                    // 确保子目录也被创建
                    string directory = Path.GetDirectoryName(entry_dest_path);
                    // Directory entries reach this point too, so their folders are created even
                    // though nothing is extracted for them.
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // 检查是否是文件
                    if (!entry.FullName.EndsWith("/") && !entry.FullName.EndsWith("\\"))
                    {
                        try
                        {
                            entry.ExtractToFile(entry_dest_path, true);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // 文件可能是只读的，重置为普通属性并重试
                            var fileInfo = new FileInfo(entry_dest_path);
                            // The retry happens only once; if it fails again, the exception goes
                            // to the outer handlers and the remaining entries are not extracted.
                            fileInfo.Attributes = FileAttributes.Normal;
                            entry.ExtractToFile(entry_dest_path, true);
                        }
                    }
                }
            }
            catch (IOException e)
            {
                // IOException is caught before the general handler so that the in-use hint is
                // added; in both cases any partly extracted files stay, and install goes on to
                // write the loaders.
                Console.WriteLine();
                Console.WriteLine("！！解压失败！！");
                Console.WriteLine("！！请检查文件是否占用！！");
                Console.WriteLine(e.ToString());
                Console.WriteLine();
            }
            catch (Exception e)
            {
                Console.WriteLine();
                Console.WriteLine("！！解压失败！！");
                Console.WriteLine(e.ToString());
                Console.WriteLine();
            }
        }

        private static void calvilorInstallSUPlugin(bool unzip_anyway = false)
        {
            // 检查su文件夹是否存在
            var folder = su_folder;
            // If the SketchUp data folder is missing, nothing is extracted and no loader is
            // written.
            if (Directory.Exists(folder))
            {
                // %APPDATA%\SketchUp\SketchUp 2017\SketchUp\Plugins
                var allSubFolders = Directory.GetDirectories(folder);
                var programDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // 获取 AutoCAD 插件目录
                var zipExportPath = Path.Combine(programDataFolder, "Autodesk", "ApplicationPlugins", "CalvilorHelper.bundle", "lib", "calvilor_export.zip");
                var src_folder = Path.Combine(programDataFolder, "Autodesk", "ApplicationPlugins", "CalvilorHelper.bundle", "lib", "src");
                // su 的load_path 的时候，windows 的\ 只有转义方式 "\\" 才能表达正确，所以搞成如下方式
                src_folder = src_folder.Replace("\\", "/");
                // The existence check uses the slash-converted path, which the Windows file APIs
                // accept.
                var firstMainFile = Path.Combine(src_folder, "calvilor_export.rb");
                if (unzip_anyway || !File.Exists(firstMainFile))
                {
                    ExtractZipFile(zipExportPath, src_folder);
                }
                // Each subfolder gets its own try block, so a subfolder without a SketchUp\Plugins
                // folder makes only that write fail.
                foreach (var subFolder in allSubFolders)
                {
                    var loadFilePath = Path.Combine(subFolder, "SketchUp", "Plugins", "!calvilor_export.rb");
                    Console.WriteLine(loadFilePath);

                    // 写入从代码路径加载文件的脚本
                    try
                    {
                        // StreamWriter overwrites an existing loader, so running install again
                        // refreshes the embedded path.
                        using (StreamWriter writer = new StreamWriter(loadFilePath))
                        {
                            // The generated script adds the source folder to the load path, then
                            // requires every .rb and .rbe file in it, so all unpacked top-level
                            // scripts load, not only calvilor_export.rb.
                            writer.WriteLine("path = '" + src_folder + "'  # 代码路径");
                            // Adding the folder to $LOAD_PATH lets a plain require of a sibling
                            // script's name resolve inside src.
                            writer.WriteLine("$LOAD_PATH << path");
                            writer.WriteLine("Dir.glob(\"#{path}/*.{rb,rbe}\") { |file|");
                            writer.WriteLine("  Sketchup.require(file)");
                            writer.WriteLine("}");
                        }
                        Console.WriteLine("文件写入成功.");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("发生错误: " + e.Message);
                    }
                }
            }
            else
            {
                // 处理文件夹不存在的情况
                Console.WriteLine("指定的文件夹不存在");
            }
        }

        /// <summary>
        /// Only files named !calvilor_export.rb are removed; the unpacked src folder stays unless
        /// removeSrcFolder runs.
        /// </summary>
        private static void calvilorUninstallSUPlugin()
        {
            // 检查文件夹是否存在
            var folder = su_folder;
            if (Directory.Exists(folder))
            {
                // %APPDATA%\SketchUp\SketchUp 2017\SketchUp\Plugins
                var allSubFolders = Directory.GetDirectories(folder);
                // 遍历所有子文件夹
                foreach (var subFolder in allSubFolders)
                {
                    // 构建文件路径
                    var loadFilePath = Path.Combine(subFolder, "SketchUp", "Plugins", "!calvilor_export.rb");
                    // Subfolders that never got a loader are skipped; unlike install, a failing
                    // delete here is not caught and ends the program.
                    if (File.Exists(loadFilePath))
                    {
                        File.Delete(loadFilePath);
                        Console.WriteLine($"{loadFilePath}:已删除");
                    }
                }
            }
            else
            {
                // 处理文件夹不存在的情况
                Console.WriteLine("指定的文件夹不存在");
            }
        }
    }
}
