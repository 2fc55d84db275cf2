/*
 * Each test runs BrareTec.exe end to end against the shared Server fixture, inside a fresh root
 * folder. XDG_CONFIG_HOME and TMPDIR point under that folder. CalvilorSuExport.exe is copied into
 * the CalvilorHelper.bundle/helper folder, and the user's token and id come from the environment.
 * Results are checked through three things: the model_info file in the model's data folder, the
 * files the COS stub writes under tmp/cos, and the program's printed output.
 */
using CALVILOR;
using CALVILOR.EntityClass;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own root, user and model
    /// file, while all of them share one server.
    /// </summary>
    public class ExecutorTests : IClassFixture<Server>
    {
        readonly Server _server;
        readonly string _root = Exe.NewDir();
        readonly string _user = Guid.NewGuid().ToString("N");
        readonly string _model;
        readonly Dictionary<string, string> _env;
        /// <summary>
        /// The model's data folder under XDG_CONFIG_HOME, named after the model file; parse prints
        /// this path.
        /// </summary>
        string DataDir => Path.Combine(_root, "config/CalvilorPlugin/model/house.skp");

        public ExecutorTests(Server server)
        {
            _server = server;
            _model = Path.Combine(_root, "house.skp");
            // The export helper copies the model's bytes into data3d.bin, so uploads are compared
            // with this text.
            File.WriteAllText(_model, "model v1");
            var helper = Path.Combine(_root, "Autodesk/ApplicationPlugins/CalvilorHelper.bundle/helper");
            Directory.CreateDirectory(helper);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalvilorSuExport.exe"), Path.Combine(helper, "CalvilorSuExport.exe"));
            Process.Start("chmod", "+x \"" + Path.Combine(helper, "CalvilorSuExport.exe") + "\"").WaitForExit();
            // TMPDIR moves the COS stub's store into the root, because the stub writes under the
            // temp path.
            _env = new Dictionary<string, string>
            {
                { "XDG_CONFIG_HOME", Path.Combine(_root, "config") },
                { "TMPDIR", Path.Combine(_root, "tmp") },
                { "CALVILOR_API", server.Url },
                { "CALVILOR_TOKEN", "token-" + _user },
                { "CALVILOR_USER_ID", _user },
            };
        }

        (int code, string output) Run(params string[] args) => Exe.Run("BrareTec.exe", _root, _env, args);

        /// <summary>
        /// model_info holds a BinaryFormatter-serialized CalvilorModelInfo.
        /// </summary>
        CalvilorModelInfo ModelInfo(string dir) => (CalvilorModelInfo)CalvilorSerializer.Deserialize(Path.Combine(dir, "model_info"));

        /// <summary>
        /// The COS stub's file for an upload: region, bucket, then the key su_export/user/model
        /// id/name.
        /// </summary>
        string Cos(string model_id, string name) => Path.Combine(_root, "tmp/cos/ap-shanghai/calvilor-data/su_export", _user, model_id, name);

        [Fact]
        public void ParseUploadsTheModelAndSkipsItWhenUnchanged()
        {
            // A first parse creates model_info with a new ModelId and uploads data3d.bin. It keeps
            // the server's first modelVersion, 1, as versionDB.
            var (code, output) = Run("parse", _model);
            Assert.Equal(0, code);
            Assert.Contains(DataDir, output);
            var info = ModelInfo(DataDir);
            Assert.Equal("model v1", File.ReadAllText(Cos(info.ModelId, "data3d.bin")));
            Assert.Equal(1, info.versionDB);

            // The model's write time is unchanged, so the second run skips parsing but still
            // reports that the data is synced.
            output = Run("parse", _model).output;
            Assert.Contains("模型未变动，无需解析", output);
            Assert.Contains("数据已同步", output);
        }

        [Fact]
        public void ParseUploadsAChangedModelOnceTheDialogIsAnsweredYes()
        {
            Run("parse", _model);
            File.WriteAllText(_model, "model v2");
            // Moving the write time a minute ahead marks the model as changed even if both writes
            // fall in the same clock tick.
            File.SetLastWriteTime(_model, DateTime.Now.AddMinutes(1));
            // With -displayfd 1, Xvfb prints the display number it picked on stdout, and the next
            // line reads it.
            var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true });
            Process yes = null;
            try
            {
                _env["DISPLAY"] = ":" + xvfb.StandardOutput.ReadLine();
                // xdotool waits for a window named exactly Yes and clicks inside it, which answers
                // the dialog a changed model raises.
                var click = new ProcessStartInfo("xdotool", "search --sync --name ^Yes$ mousemove --window %1 10 10 click 1") { UseShellExecute = false };
                click.EnvironmentVariables["DISPLAY"] = _env["DISPLAY"];
                yes = Process.Start(click);
                // The 30 second limit kills BrareTec if the click never lands, so the test fails
                // instead of hanging.
                Assert.Equal(0, Exe.Run("BrareTec.exe", _root, _env, 30000, "parse", _model).code);
                Assert.Equal("model v2", File.ReadAllText(Cos(ModelInfo(DataDir).ModelId, "data3d.bin")));
            }
            finally
            {
                if (yes != null && !yes.HasExited)
                    yes.Kill();
                xvfb.Kill();
            }
        }

        [Fact]
        public void LocalParseCopiesTheDataUnderThePrefix()
        {
            // In local mode nothing may reach the COS stub, so no tmp/cos folder may appear.
            _env["CALVILOR_LOCAL_EXECUTE"] = "true";
            _env["CALVILOR_LOCAL_DATA"] = _server.LocalData;
            Assert.Equal(0, Run("parse", _model).code);
            var model_id = ModelInfo(DataDir).ModelId;
            Assert.Equal("model v1", File.ReadAllText(Path.Combine(_server.LocalData, _user, model_id, "data3d.bin")));
            Assert.False(Directory.Exists(Path.Combine(_root, "tmp/cos")));

            // The server writes the drawing request's text into the output, where the HEIGHT
            // argument 1200 shows as crossHeight.
            Assert.Equal(0, Run("plan", DataDir, "1", "1200", "3000").code);
            Assert.Contains("\"crossHeight\":1200", File.ReadAllText(Path.Combine(DataDir, "out_plan.bin")));
        }

        [Fact]
        public void GuideExportsAndSavesTheModelInfoWithoutUpload()
        {
            Assert.Equal(0, Run("guide", _model).code);
            Assert.Equal("model v1", File.ReadAllText(Path.Combine(DataDir, "data3d.bin")));
            Assert.Equal(File.GetLastWriteTime(_model), ModelInfo(DataDir).ModifyTime);
            Assert.False(Directory.Exists(Path.Combine(_root, "tmp/cos")));

            var time = File.GetLastWriteTime(_model);
            File.Delete(_model);
            // With the model file gone guide returns 1, and model_info keeps the earlier time.
            Assert.Equal(1, Run("guide", _model).code);
            Assert.Equal(time, ModelInfo(DataDir).ModifyTime);
        }

        [Fact]
        public void DrawingsComeBackIntoTheModelFolder()
        {
            Run("parse", _model);
            var section = Path.Combine(_root, "section.bin");
            // The server records only the section part's length, so each section job's file ends
            // in a newline and 7.
            File.WriteAllBytes(section, new byte[7]);
            var (code, output) = Run("plan", DataDir, "1", "1200", "3000");
            Assert.Equal(0, code);
            Assert.Contains("绘图开始", output);
            Assert.Contains("\"crossHeight\":1200", File.ReadAllText(Path.Combine(DataDir, "out_plan.bin")));
            // Each section job writes its own output file in the data folder; DRAW_TYPE 2 is given
            // as a number.
            foreach (var (job, file) in new[] { ("elevation", "out_elevation.bin"), ("threeview", "three_view.bin"), ("update", "data2d.bin") })
            {
                Assert.Equal(0, Run(job, DataDir, "2", section).code);
                Assert.EndsWith("\n7", File.ReadAllText(Path.Combine(DataDir, file)));
            }
        }

        [Fact]
        public void Fcd2D3DDataParsesAndUploadsTheChangedModelFirst()
        {
            Run("parse", _model);
            File.WriteAllText(_model, "model v2");
            File.SetLastWriteTime(_model, DateTime.Now.AddMinutes(1));
            // The changed model is uploaded again first, which raises the server's modelVersion
            // from 1 to 2 before out_plan.bin is drawn.
            Assert.Equal(0, Run("plan", DataDir, "Fcd2D3DData", "1200", "3000").code);
            var info = ModelInfo(DataDir);
            Assert.Equal("model v2", File.ReadAllText(Cos(info.ModelId, "data3d.bin")));
            Assert.Equal(2, info.versionDB);
            Assert.True(File.Exists(Path.Combine(DataDir, "out_plan.bin")));

            // Without the model file the parse step fails, so plan returns 1 and versionDB stays
            // at 2.
            File.Delete(_model);
            var (code, output) = Run("plan", DataDir, "Fcd2D3DData", "1200", "3000");
            Assert.Equal(1, code);
            Assert.Contains("模型解析失败", output);
            Assert.Equal(2, ModelInfo(DataDir).versionDB);
        }

        [Fact]
        public void DrawingFailsWithoutModelInfoOrForAnUnknownModel()
        {
            // _root holds no model_info, so drawing fails at once.
            var (code, output) = Run("plan", _root, "1", "1200", "3000");
            Assert.Equal(1, code);
            Assert.Contains("model_info not exists", output);

            // This model_info's new ModelId was never registered with the server, which answers
            // that the model does not exist.
            CalvilorSerializer.Serialize(new CalvilorModelInfo(_model), Path.Combine(_root, "model_info"));
            (code, output) = Run("plan", _root, "1", "1200", "3000");
            Assert.Equal(1, code);
            Assert.Contains("模型不存在", output);
        }

        [Fact]
        public void Data3dAndSkpReachTheStoreAndData3dRegistersTheModel()
        {
            var dir = Path.Combine(_root, "export");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "data3d.bin"), "data v1");
            // The user suffix keeps the model id unique on the server that all tests share. The
            // data3d job reads model_info beside the data file and stores the server's new
            // modelVersion, 1, in it.
            CalvilorSerializer.Serialize(new CalvilorModelInfo(_model), Path.Combine(dir, "model_info"));
            Assert.Equal(0, Run("data3d", Path.Combine(dir, "data3d.bin"), "house.skp", "m1" + _user).code);
            Assert.Equal("data v1", File.ReadAllText(Cos("m1" + _user, "data3d.bin")));
            Assert.Equal(1, ModelInfo(dir).versionDB);

            // skp uploads the model file itself under its MODEL_NAME, in the same key folder as
            // data3d.bin.
            Assert.Equal(0, Run("skp", _model, "house.skp", "m1" + _user).code);
            Assert.Equal("model v1", File.ReadAllText(Cos("m1" + _user, "house.skp")));
        }

        [Fact]
        public void UploadsNeedTheUserAndTheToken()
        {
            _env.Remove("CALVILOR_USER_ID");
            var (code, output) = Run("skp", _model, "house.skp", "m1");
            Assert.Equal(1, code);
            Assert.Contains("未登录或登录信息已过期", output);

            _env["CALVILOR_USER_ID"] = _user;
            _env.Remove("CALVILOR_TOKEN");
            // Nothing listens on port 1, so the missing-token message must come from BrareTec
            // itself and not from the server.
            _env["CALVILOR_API"] = "http://127.0.0.1:1";
            (code, output) = Run("skp", _model, "house.skp", "m1");
            Assert.Equal(1, code);
            Assert.Contains("缺少token", output);
        }

        [Fact]
        public void NoJobPrintsTheUsage()
        {
            // With no arguments, Run prints the usage text and returns 1.
            var (code, output) = Run();
            Assert.Equal(1, code);
            Assert.Contains("用法", output);
        }
    }
}
