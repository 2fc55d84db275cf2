/*
 * Tests the updater executable against the shared server fixture. Offer writes zips and a
 * plugins.json catalogue into the server's folder, and Run points the updater at that server and
 * at a fresh root. Each test then checks which files in the bundle lib folder were replaced or
 * left alone. The first argument picks a mode: 2 for Section.dll, 21 for the executor, 22 for the
 * SketchUp source and 20 for the last two. Running with no argument also acts on Section.dll.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Tests
{
    /// <summary>
    /// IClassFixture makes xUnit create one Server for the whole class and dispose it after the
    /// last test. As a result, each Offer call overwrites the same folder across tests.
    /// </summary>
    public class UpdaterTests : IClassFixture<Server>
    {
        readonly Server _server;
        readonly string _root = Exe.NewDir();
        string Lib => Path.Combine(_root, "Autodesk/ApplicationPlugins/CalvilorHelper.bundle/lib");
        // Any assembly built here carries the file version 1.0.0.0.
        static string Versioned => Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "BelviVex.exe");

        public UpdaterTests(Server server)
        {
            _server = server;
            Directory.CreateDirectory(Lib);
        }

        /// <summary>Offers one zip of each type at the given version; each zip holds one file, name and content.</summary>
        void Offer(string version)
        {
            var entries = new[] { ("2", "dll.zip", "Section.dll"), ("21", "exe.zip", "BrareTec.exe"), ("22", "src.zip", "calvilor_export.rb") };
            var json = new List<string>();
            foreach (var (type, zip, file) in entries)
            {
                // ZipFile.Open in Create mode fails when the file already exists, and the fixture
                // folder is reused, so any earlier zip is removed first.
                File.Delete(Path.Combine(_server.Folder, zip));
                using (var archive = ZipFile.Open(Path.Combine(_server.Folder, zip), ZipArchiveMode.Create))
                    using (var w = new StreamWriter(archive.CreateEntry(file).Open()))
                        w.Write("ex.version = '" + version + "'");
                json.Add($"{{\"pluginType\":{type},\"versionNo\":\"{version}\",\"preRelease\":true,\"file\":\"{zip}\",\"updateContent\":\"{file} {version}\"}}");
                // Each type gets the offered release plus a 0.9.0 entry whose old.zip is never
                // written. The updater therefore has to pick the higher version, not the last
                // entry listed.
                json.Add($"{{\"pluginType\":{type},\"versionNo\":\"0.9.0\",\"preRelease\":true,\"file\":\"old.zip\"}}");
            }
            File.WriteAllText(Path.Combine(_server.Folder, "plugins.json"), "[" + string.Join(",", json) + "]");
        }

        string Run(params string[] args) => Exe.Run("BelvaRex.exe", _root, new Dictionary<string, string>
        {
            { "XDG_CONFIG_HOME", Path.Combine(_root, "config") },
            { "CALVILOR_API", _server.Url },
        }, args).output;

        string InLib(string file) => File.ReadAllText(Path.Combine(Lib, file));

        [Fact]
        public void SectionIsUpgradedFromAnOlderVersionAndLeftWhenNewest()
        {
            File.Copy(Versioned, Path.Combine(Lib, "Section.dll"));
            Offer("1.3.0");
            Assert.Contains("Section.dll 1.3.0", Run());
            Assert.Equal("ex.version = '1.3.0'", InLib("Section.dll"));

            File.Copy(Versioned, Path.Combine(Lib, "Section.dll"), true);
            Offer("1.0.0");
            Assert.Contains("当前已是最新的程序，无需更新！", Run("2"));
        }

        [Fact]
        public void MissingOrUnversionedSectionIsReported()
        {
            Offer("1.3.0");
            Assert.Contains("未能找到插件程序", Run());
            Assert.False(File.Exists(Path.Combine(Lib, "Section.dll")));

            // A file with no version resource makes the updater end at its press-any-key exit
            // prompt.
            File.WriteAllText(Path.Combine(Lib, "Section.dll"), "no version");
            Assert.Contains("输入任意按键退出", Run());
        }

        [Fact]
        public void ExecutorIsFetchedWhenMissingUpgradedWhenOlderAndLeftWhenNewest()
        {
            // Unlike Section.dll, a missing executor is downloaded rather than reported.
            Offer("1.3.0");
            Run("21");
            Assert.Equal("ex.version = '1.3.0'", InLib("BrareTec.exe"));

            File.Copy(Versioned, Path.Combine(Lib, "BrareTec.exe"), true);
            Assert.Contains("BrareTec.exe 1.3.0", Run("21"));
            Assert.Equal("ex.version = '1.3.0'", InLib("BrareTec.exe"));

            File.Copy(Versioned, Path.Combine(Lib, "BrareTec.exe"), true);
            Offer("1.0.0");
            Assert.DoesNotContain("解压新程序", Run("21"));
            Assert.NotEqual("ex.version = '1.0.0'", InLib("BrareTec.exe"));
        }

        [Fact]
        public void SketchUpSourceIsFetchedWhenMissingUpgradedWhenOlderAndLeftWhenNewest()
        {
            Offer("2.1.0");
            Run("22");
            Assert.Equal("ex.version = '2.1.0'", InLib("src/calvilor_export.rb"));

            // The source's version comes from its ex.version text, so writing 2.0.5 makes the
            // offered 2.1.0 newer and triggers an upgrade.
            File.WriteAllText(Path.Combine(Lib, "src/calvilor_export.rb"), "ex.version = '2.0.5'");
            Assert.Contains("calvilor_export.rb 2.1.0", Run("22"));
            Assert.Equal("ex.version = '2.1.0'", InLib("src/calvilor_export.rb"));

            Assert.DoesNotContain("解压新程序", Run("22"));
        }

        [Fact]
        public void ModeTwentyUpdatesBothAndAnUnknownModeStops()
        {
            Offer("1.3.0");
            Run("20");
            Assert.Equal("ex.version = '1.3.0'", InLib("BrareTec.exe"));
            Assert.Equal("ex.version = '1.3.0'", InLib("src/calvilor_export.rb"));
            Assert.Contains("无匹配的更新模式，程序已中止", Run("9"));
        }
    }
}
