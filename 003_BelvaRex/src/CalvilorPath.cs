/*
 * Resolves every file and folder location the updater touches, rebuilding each path from system
 * folders on every property access. Downloads are staged as zips in a tmp folder under the current
 * user's application data folder. Installed components live in a bundle folder under Program
 * Files, and its lib folder is where the staged zips are extracted.
 */
using System;
using System.IO;

namespace BelvaRex
{
    class CalvilorPath
    {
        private const string plugin_dir = "CalvilorPlugin";
        private const string tmp_dir = "tmp";

        /// <summary>
        /// The roaming application data folder of the current user. The installer package sits
        /// directly in it rather than under plugin_dir, so no folder has to be created before that
        /// download.
        /// </summary>
        private static string AppDataDir => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        /// <summary>
        /// 插件临时储存目录
        /// </summary>
        public static string PluginTmpDir => Path.Combine(AppDataDir, plugin_dir, tmp_dir);
        /// <summary>
        /// 模型解析数据目录
        /// </summary>
        public static string ModelDataDir => Path.Combine(AppDataDir, plugin_dir, "model");

        /// <summary>
        /// 插件临时Zip路径
        /// </summary>
        public static string TmpDllZipPath => Path.Combine(AppDataDir, plugin_dir, tmp_dir, "dll.zip");
        /// <summary>
        /// CalvilorExecutor临时Zip路径
        /// </summary>
        public static string TmpExeZipPath => Path.Combine(AppDataDir, plugin_dir, tmp_dir, "exe.zip");
        /// <summary>
        /// SketchUp插件Zip路径
        /// </summary>
        public static string TmpSrcZipPath => Path.Combine(AppDataDir, plugin_dir, tmp_dir, "src.zip");
        /// <summary>
        /// 临时安装包路径
        /// </summary>
        public static string InstallerPath => Path.Combine(AppDataDir, "calvilor-installer.msi");

        /// <summary>
        /// 阿壳Bundle绝对路径
        /// </summary>
        public static string CalvilorBundleDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "ApplicationPlugins", "CalvilorHelper.bundle");

        /// <summary>
        /// LIB文件夹绝对路径
        /// </summary>
        public static string LibDir => Path.Combine(CalvilorBundleDir, "lib");
        public static string HelperDir => Path.Combine(CalvilorBundleDir, "helper");
        public static string CalvilorSuExportExePath => Path.Combine(HelperDir, "CalvilorSuExport.exe");
        /// <summary>
        /// SketchUp插件所在文件夹路径
        /// </summary>
        public static string SUSrcDir => Path.Combine(CalvilorBundleDir, "lib", "src");

        /// <summary>
        /// 插件文件绝对路径
        /// </summary>
        public static string SectionPath => Path.Combine(CalvilorBundleDir, "lib", "Section.dll");
        public static string BrareTecPath => Path.Combine(CalvilorBundleDir, "lib", "BrareTec.exe");
        /// <summary>
        /// The Ruby script whose "ex.version = '...'" line supplies the local version for the
        /// script upgrade check.
        /// </summary>
        public static string SUPluginSrcPath => Path.Combine(CalvilorBundleDir, "lib", "src", "calvilor_export.rb");
    }
}
