/*
 * Tests the installer executable against a fake home built in a fresh folder. The constructor
 * makes two SketchUp plugin folders under the config folder and a bundle zip that holds one Ruby
 * file. Each test runs the tool with XDG_CONFIG_HOME pointed at that config folder, then checks
 * the files it left behind. xUnit creates a new instance for each test, so every test gets its own
 * root.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Tests
{
    public class InstallerTests
    {
        const string Bundle = "Autodesk/ApplicationPlugins/CalvilorHelper.bundle/lib";
        readonly string _root = Exe.NewDir();
        string Config => Path.Combine(_root, "config");
        string Src => Path.Combine(_root, Bundle, "src");
        /// <summary>
        /// This is where the tool is expected to write one version's loader, for example
        /// config/SketchUp/SketchUp 2021/SketchUp/Plugins/!calvilor_export.rb.
        /// </summary>
        string Loader(string version) => Path.Combine(Config, "SketchUp", version, "SketchUp", "Plugins", "!calvilor_export.rb");

        public InstallerTests()
        {
            foreach (var version in new[] { "SketchUp 2017", "SketchUp 2021" })
                Directory.CreateDirectory(Path.GetDirectoryName(Loader(version)));
            Directory.CreateDirectory(Path.Combine(_root, Bundle));
            using (var zip = ZipFile.Open(Path.Combine(_root, Bundle, "calvilor_export.zip"), ZipArchiveMode.Create))
                using (var w = new StreamWriter(zip.CreateEntry("calvilor_export.rb").Open()))
                    w.Write("ex.version = '1.0.0'");
        }

        string Run(params string[] args) =>
            Exe.Run("BelviVex.exe", _root, new Dictionary<string, string> { { "XDG_CONFIG_HOME", Config } }, args).output;

        [Fact]
        public void InstallExtractsTheSourceAndWritesALoaderForEachVersion()
        {
            Run("install");
            Assert.Equal("ex.version = '1.0.0'", File.ReadAllText(Path.Combine(Src, "calvilor_export.rb")));
            foreach (var version in new[] { "SketchUp 2017", "SketchUp 2021" })
                Assert.StartsWith("path = '" + Bundle + "/src'", File.ReadAllText(Loader(version)));

            File.WriteAllText(Path.Combine(Src, "calvilor_export.rb"), "stale");
            // With no arguments the tool does not extract again, so the edited file survives. Only
            // the extra unzip argument overwrites it.
            Run();
            Assert.Equal("stale", File.ReadAllText(Path.Combine(Src, "calvilor_export.rb")));
            Run("install", "unzip");
            Assert.Equal("ex.version = '1.0.0'", File.ReadAllText(Path.Combine(Src, "calvilor_export.rb")));
        }

        [Fact]
        public void UninstallDeletesTheLoadersAndRemoveDeletesTheSource()
        {
            Run("install");
            Run("uninstall");
            Assert.False(File.Exists(Loader("SketchUp 2017")));
            Assert.True(Directory.Exists(Src));
            Run("uninstall", "remove");
            Assert.False(Directory.Exists(Src));
        }

        [Fact]
        public void MissingSketchUpFolderChangesNothing()
        {
            // With every version folder removed there is nowhere to install a loader. The tool
            // must report that the folder does not exist and extract nothing.
            Directory.Delete(Path.Combine(Config, "SketchUp"), true);
            Assert.Contains("指定的文件夹不存在", Run("install"));
            Assert.False(Directory.Exists(Src));
        }
    }
}
