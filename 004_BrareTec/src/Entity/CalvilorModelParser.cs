/*
 * Turns one model file into exported 3D data inside a per-model folder under
 * CalvilorPath.ModelDataDir, then pushes that data to the server. A constructor loads the saved
 * model_info or creates fresh info. It then calls checkSkip, which sets two flags that ParseUpload
 * reads: whether the external exporter must run again, and whether the upload can be skipped.
 * Export starts CalvilorSuExportExePath with a mode argument, draws a console progress bar until
 * the process exits, and fails on a nonzero exit code. Upload copies or transfers data3d.bin,
 * registers the model over HTTP and saves the returned version back to model_info.
 */
using CALVILOR.EntityClass;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CALVILOR;
using System.Web.Script.Serialization;
using BrareTec.Utils;
using BelvaRex;

namespace BrareTec.Entity
{
    class CalvilorModelParser
    {
        /// <summary>
        /// True only when both output files exist, the saved struct version matches StructVersion
        /// and the model's modify time is unchanged; false makes ParseUpload run the exporter.
        /// </summary>
        bool _skip_parse;
        /// <summary>
        /// True only when parsing is skipped and the server reports 3D data with the same version
        /// as versionDB, so any parse forces an upload.
        /// </summary>
        bool _skip_upload;

        string _file_path;
        string _model_name;
        string _output_dir;

        CalvilorModelInfo _model_info;

        /// <summary>
        /// All three paths are built inside _output_dir, so a constructor must set it before any of
        /// them is read.
        /// </summary>
        string _model_info_path { get => Path.Combine(_output_dir, "model_info"); }
        string _data_path { get => Path.Combine(_output_dir, "data3d.bin"); }
        string _material_path { get => Path.Combine(_output_dir, "material.bin"); }

        public string OutputFolder { get => _output_dir; }

        /// <summary>
        /// With skip_check true, checkSkip never runs and both flags keep their default false, so
        /// ParseUpload always exports and uploads.
        /// </summary>
        public CalvilorModelParser(string file_path, bool skip_check = false)
        {
            _file_path = file_path;
            _model_name = Path.GetFileName(file_path);
            _output_dir = Path.Combine(CalvilorPath.ModelDataDir, _model_name);
            if (!Directory.Exists(_output_dir))
            {
                Directory.CreateDirectory(_output_dir);
            }
            // Reusing the saved info keeps the previous ModifyTime and versionDB, which checkSkip
            // compares against the current file and the server.
            if (File.Exists(_model_info_path))
            {
                _model_info = (CalvilorModelInfo)CalvilorSerializer.Deserialize(_model_info_path);
            }
            else
            {
                _model_info = new CalvilorModelInfo(file_path);
            }
            if (!skip_check)
            {
                checkSkip(true);
            }
        }
        /// <summary>
        /// Unlike the path constructor, this one does not create the output folder, and it calls
        /// checkSkip without the dialog, so a changed model is re-exported silently.
        /// </summary>
        public CalvilorModelParser(CalvilorModelInfo model_info)
        {
            _model_info = model_info;
            _model_name = model_info.FileName;
            _file_path = model_info.ModelPath;
            _output_dir = Path.Combine(CalvilorPath.ModelDataDir, _model_name);
            checkSkip(false);
        }

        bool _data_exists => File.Exists(_data_path) && File.Exists(_material_path);

        /// <summary>
        /// The checks run in order and the first match wins; for example, a missing data3d.bin
        /// forces a parse even when the times match. When the model changed and ask_parse is true,
        /// declining the dialog throws AKException, so construction fails and no parser is
        /// returned.
        /// </summary>
        void checkSkip(bool ask_parse)
        {
            var modifyTimeNow = _model_info.GetModelModifyTime();
            if (!_data_exists)
            {
                _skip_parse = false;
            }
            else if (_model_info.VersionNumber != CalvilorModelInfo.StructVersion)
            {
                _skip_parse = false;
            }
            else if (_model_info.ModifyTime == modifyTimeNow)
            {
                _skip_parse = true;
            }
            else if (ask_parse)
            {
                var dlgResult = MessageBox.Show("检测到模型变更，是否继续重新上传？", "阿壳提示", MessageBoxButtons.YesNo);
                if (dlgResult == DialogResult.Yes)
                {
                    _skip_parse = false;
                }
                else
                {
                    throw new AKException("用户放弃模型解析");
                }
            }
            else
            {
                _skip_parse = false;
            }
            if (!_skip_parse)
            {
                _skip_upload = false;
                return;
            }
            // The server is queried only when the parse was skipped; an exist3d of null counts as
            // false through GetValueOrDefault.
            var rlt = HttpHelper.GetModel(_model_info.ModelId);
            if (_skip_parse && rlt.success && rlt.data != null
                && rlt.data.exist3d.GetValueOrDefault() && rlt.data.modelVersion == _model_info.versionDB)
            {
                _skip_upload = true;
                return;
            }
            _skip_upload = false;
        }
        /// <summary>
        /// Call this after construction. Wait blocks the caller until the export ends, and a
        /// failure surfaces as an AggregateException wrapping the AKException. The new modify time
        /// is kept in memory and written to disk only when the server update in uploadData
        /// succeeds.
        /// </summary>
        public void ParseUpload()
        {
            if (!_skip_parse)
            {
                startSUExport().Wait();
                _model_info.UpdateModifyTime();
            }
            else
            {
                Console.WriteLine("模型未变动，无需解析");
            }
            if (!_skip_upload)
            {
                uploadData();
            }
            else
            {
                Console.WriteLine("数据已同步");
            }
        }
        /// <summary>
        /// Ignores both flags: it always runs the exporter in mode 7 and saves model_info after a
        /// successful export, without uploading anything.
        /// </summary>
        public void ParseWithPlan()
        {
            startSUExportPlan().Wait();
            _model_info.UpdateModifyTime();
            CalvilorSerializer.Serialize(_model_info, _model_info_path);
        }
        private async Task startSUExport()
        {
            // The arguments are the mode, then the model path and the output folder, each quoted
            // so that paths with spaces stay single arguments.
            var suArgs = "1 " + "\"" + _file_path + "\" " + "\"" + _output_dir + "\"";
            var info = new ProcessStartInfo(CalvilorPath.CalvilorSuExportExePath, suArgs);
            info.CreateNoWindow = true;
            // CreateNoWindow only takes effect when UseShellExecute is false.
            info.UseShellExecute = false;
            Console.WriteLine("模型解析已开始");
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            var p = new Process();
            p.StartInfo = info;
            p.Start();
            Task animationTask = showLoadingAnimationAsync(cancellationTokenSource.Token);

            // WaitForExit blocks, so it runs on a pool thread while the animation loop keeps
            // drawing. A failing exporter's exit code stops the parse before the 100% bar.
            await Task.Run(() =>
            {
                p.WaitForExit();
            });
            // Cancelling before awaiting the animation stops its redraws, so the full bar written
            // below is not overwritten; the await can take up to one 200 ms tick.
            cancellationTokenSource.Cancel();
            await animationTask;
            // The exit code is read before Dispose releases the process.
            int exit_code = p.ExitCode;
            p.Dispose();
            if (exit_code != 0)
            {
                throw new AKException($"\n\r模型解析失败，退出码：{exit_code}");
            }
            // 固定最大进度条已经满了
            Console.Write("\r[" + new string('#', 80) + "]  100%");
            
            Console.Write($"\n\r解析完成\n\r");
        }
        /// <summary>
        /// Redraws one console line every 200 ms until cancelled. The index counts ticks and maps
        /// to a percentage that slows in stages and never passes 79, which leaves 100% to the
        /// caller after success. With integer division, index 100 gives 20 + 30 / 10 = 23, and
        /// index 869 gives 50 + 399 / 40 = 59.
        /// </summary>
        private static async Task showLoadingAnimationAsync(CancellationToken token)
        {
            var symbols = new string[] { "|", "/", "-", "\\" };
            var index = 0;

            while (!token.IsCancellationRequested)
            {
                int progress;

                if (index < 20) // < 4s
                {
                    progress = index / 2;
                }
                else if (index < 70) // 4 ~ 14s
                {
                    progress = 10 + (index - 20) / 5;
                }                
                else if (index < 270) // 14 ~ 54s
                {
                    progress = 20 + (index - 70) / 10;
                }
                else if (index < 470) // 54 ~ 1.5min
                {
                    progress = 40 + (index - 270) / 20;
                }
                else if (index < 870)
                {
                    progress = 50 + (index - 470) / 40;
                }
                else if (index < 1820)
                {
                    progress = 60 + (index - 870) / 50;
                }
                else
                {
                    // From index 1820, about 364 seconds in, the bar holds at 79.
                    progress = 79;
                }

                // The carriage return rewinds to the start of the line; the # marks and the spaces
                // together always fill 80 columns, and the spinner cycles through the four
                // symbols.
                Console.Write($"\r[{new string('#', progress)}{new string(' ', 80 - progress)}] {symbols[index % 4]} {progress}%");
                index++;
                await Task.Delay(200);
            }
        }
        private async Task startSUExportPlan()
        {
            // Mode 7 instead of 1; the rest mirrors startSUExport, including the exit-code check.
            var suArgs = "7 " + "\"" + _file_path + "\" " + "\"" + _output_dir + "\"";
            var info = new ProcessStartInfo(CalvilorPath.CalvilorSuExportExePath, suArgs);
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            Console.WriteLine("新手指引-导出已开始，请稍等片刻");
            Console.WriteLine("初次导出完成后会自动切换至下一步");
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            var p = new Process();
            p.StartInfo = info;
            p.Start();
            Task animationTask = showLoadingAnimationAsync(cancellationTokenSource.Token);

            await Task.Run(() =>
            {
                p.WaitForExit();
            });
            cancellationTokenSource.Cancel();
            await animationTask;
            int exit_code = p.ExitCode;
            p.Dispose();
            if (exit_code != 0)
            {
                throw new AKException($"\n\r导出数据失败，退出码：{exit_code}");
            }
            // 固定最大进度条已经满了
            Console.Write("\r[" + new string('#', 80) + "]  100%");

            Console.Write($"\n\r导出数据完成\n\r");
        }
        /// <summary>
        /// Echoes each line to the console until the end of the stream; a read error is printed
        /// rather than thrown.
        /// </summary>
        private static async Task ReadStreamAsync(StreamReader streamReader)
        {
            try
            {
                while (!streamReader.EndOfStream)
                {
                    Console.WriteLine(await streamReader.ReadLineAsync());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading stream: " + ex.Message);
            }
        }
        /// <summary>
        /// Logs every line as an error under the parse-failure heading; read errors are printed,
        /// not thrown.
        /// </summary>
        private static async Task ReadErrorStreamAsync(StreamReader streamReader)
        {
            try
            {
                while (!streamReader.EndOfStream)
                {
                    CalvilorLog.Error(await streamReader.ReadLineAsync(), "解析模型出错！");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading stream: " + ex.Message);
            }
        }

        /// <summary>
        /// In local mode the copy overwrites any earlier data3d.bin and upload_success stays true;
        /// otherwise the result of RunData3d decides. A failed transfer skips the server update and
        /// leaves model_info on disk unchanged.
        /// </summary>
        private void uploadData()
        {
            Console.WriteLine("正在进行模型文件整理");
            var data3dId = _model_info.ModelId;
            bool upload_success = true;
            if (CalvilorConfig.LocalExecute)
            {
                var uid = CalvilorConfig.UserId;
                // The target folder is LocalDataPrefix, then the user id, then the model id, each
                // followed by a slash.
                var debug_dir = CalvilorConfig.LocalDataPrefix + uid + "/" + data3dId + "/";
                var aim_path = debug_dir + "data3d.bin";
                if (!Directory.Exists(debug_dir))
                {
                    Directory.CreateDirectory(debug_dir);
                }
                File.Copy(_data_path, aim_path, true);
            }
            else
            {
                upload_success = TransferUploadObjectModel.RunData3d(_data_path, data3dId);
            }
            if (upload_success)
            {
                // Errors from the server update are logged and swallowed, so ParseUpload still
                // returns normally.
                try
                {
                    var rlt = HttpHelper.UploadModel(data3dId, _model_name);
                    if (rlt.success && rlt.data.modelVersion != null)
                    {
                        // Persisting versionDB lets a later checkSkip skip the upload while the
                        // server version still matches.
                        _model_info.versionDB = rlt.data.modelVersion;
                        CalvilorSerializer.Serialize(_model_info, _model_info_path);
                    }
                    else
                    {
                        Console.WriteLine($"模型信息更新失败：{rlt.msg}");
                        CalvilorLog.Error(rlt, null);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    CalvilorLog.Error(ex, "更新模型失败");
                }
            }
        }
    }

    class ExportModelVo
    {
        public string id;
        public string alias;
        public int? modelVersion;
        public string modifyTime;
        public int? removed;
        public string removeTime;
        public string createTime;
        public string createBy;
        public int? projectType;
        public int? area;
        public int? extraFlags;
        public bool multiFloor;
        public bool hasTilted;
        public bool hasArcCurve;
        public bool? exist3d;
        /// <summary>
        /// Renders the public fields as JSON with JavaScriptSerializer.
        /// </summary>
        public override string ToString()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            return serializer.Serialize(this);
        }
    }

    class ExportDrawing
    {
        public string id;
        public string modelId;
        public int drawType;
        public int removed;
        public string removeTime;
        public string createTime;
        public string createBy;
        public string structVersion;
        public string pluginVersion;
    }

    public class PlanParamVo
    {
        public int crossHeight;
        public int depth;
    }

    class Resource
    {
        private string id;
        private string fileUrl;
        private int targetType;
        private string fileName;
    }
}
