/*
 * Runs drawing exports on the server for a model kept in a local data directory. The constructor
 * reads model_info, confirms the model exists on the server, uploads its config files and creates
 * one draw id, which every export from the instance reuses. For the Fcd2D3DData type it also
 * parses and uploads the model. Each Export method uploads drawing data to get a ticket, then
 * blocks on a websocket until the server closes it. It then asks the server for the drawing's URL
 * and saves the file into the data directory. An export returns true only when the drawing URL was
 * obtained and the download call completed.
 */
using CALVILOR;
using CALVILOR.EntityClass;
using BrareTec.Utils;
using System;
using System.IO;
using System.Threading;

namespace BrareTec.Entity
{
    class CalvilorExportDrawer
    {
        /// <summary>
        /// One per instance. It is set by the socket's OnClose, and startWebSocket resets it
        /// before connecting and then waits on it.
        /// </summary>
        private readonly ManualResetEvent _exit_event = new ManualResetEvent(false);
        /// <summary>
        /// The directory that holds model_info. Each export writes its output file here.
        /// </summary>
        private string _data_dir;
        private int _draw_type;
        /// <summary>
        /// This is read from model_info and confirmed on the server before any export can run.
        /// </summary>
        private string _model_id;
        /// <summary>
        /// A 32-character hex GUID made once per instance, so repeated exports on one object target
        /// the same drawing id.
        /// </summary>
        private string _draw_id;

        public CalvilorExportDrawer(string data_dir, int draw_type)
        {
            _data_dir = data_dir;
            _draw_type = draw_type;
            string model_path = Path.Combine(data_dir, "model_info");
            if (!File.Exists(model_path))
            {
                // The constructor throws in three cases: model_info is missing, model_info has no
                // ModelId, or the server's GetModel reply is not a success. In the last case the
                // server's msg becomes the exception text.
                throw new Exception("model_info not exists");
            }
            CalvilorModelInfo model_info = (CalvilorModelInfo)CalvilorSerializer.Deserialize(model_path);
            if (string.IsNullOrEmpty(model_info.ModelId))
            {
                throw new Exception("model_id not exists");
            }
            _model_id = model_info.ModelId;
            var result = HttpHelper.GetModel(_model_id);

            if (!result.success)
            {
                throw new Exception(result.msg);
            }

            HttpHelper.UploadModelConfigs(_data_dir, _model_id);

            _draw_id = Guid.NewGuid().ToString("N");
            // Only the Fcd2D3DData type parses the model and uploads it. Every other draw type
            // skips this step.
            if (draw_type == (int)DrawType.Fcd2D3DData)
            {
                CalvilorModelParser parser = new CalvilorModelParser(model_info);
                parser.ParseUpload();
            }
        }
        /// <summary>
        /// Blocks the calling thread until the server closes the socket. If the socket never
        /// closes, the export waits indefinitely. Incoming messages are only echoed to the console.
        /// </summary>
        void startWebSocket(string ticket)
        {
            using (WebSocketSharp.WebSocket ws = new WebSocketSharp.WebSocket(CalvilorWS.EXPORT_URL + "?ticket=" + ticket))
            {
                ws.OnMessage += (sender, e) =>
                {
                    Console.WriteLine(e.Data);
                };
                // The close handler is attached before Connect, so a close that happens during
                // connect still releases the wait below.
                ws.OnClose += (sender, e) =>
                {
                    _exit_event.Set();
                };
                // Reset comes before Connect. Without it, a Set left over from an earlier export
                // on the same instance would let WaitOne return at once.
                _exit_event.Reset();
                ws.Connect();
                _exit_event.WaitOne();
            }
        }
        /// <summary>
        /// 输出平面图
        /// </summary>
        /// <param name="height">截面高度</param>
        /// <param name="depth">投影深度</param>
        public bool ExportPlan(int height, int depth)
        {
            // Only the plan export sends plan parameters. It sends no section file, which is the
            // opposite of the other three exports.
            PlanParamVo plan_param = new PlanParamVo() { crossHeight = height, depth = depth };

            if (HttpHelper.UploadDrawingData(_model_id, _draw_id, _draw_type, plan_param, null, out var ticket))
            {
                CalvilorLog.Info("draw_id: " + _draw_id + " has been created on server.", null);
                startWebSocket(ticket);
                string data_url;
                // A result of 0 means not ready, or a null reply. A result of -1 means
                // DrawingAlreadyExistsSoonError. Both make the export return false, because only 1
                // counts as success.
                int res = getDrawingReady(_draw_id, out data_url);
                if (res == 1)
                {
                    string data_path = Path.Combine(_data_dir, "out_plan.bin");
                    downloadFile(data_url, data_path);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 输出立视图
        /// </summary>
        /// <param name="el_section_path">截面点文件路径</param>
        public bool ExportElevation(string el_section_path)
        {
            // Apart from the output file name, this is the same flow as ExportThreeView and
            // ExportUpdate: the section file is sent as the "section" part and no plan parameters
            // are sent.
            if (HttpHelper.UploadDrawingData(_model_id, _draw_id, _draw_type, null, el_section_path, out var ticket))
            {
                startWebSocket(ticket);
                string data_url;
                int res = getDrawingReady(_draw_id, out data_url);
                if (res == 1)
                {
                    string data_path = Path.Combine(_data_dir, "out_elevation.bin");
                    downloadFile(data_url, data_path);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 输出三视图
        /// </summary>
        /// <param name="tv_section_path">截面文件路径</param>
        public bool ExportThreeView(string tv_section_path)
        {
            if (HttpHelper.UploadDrawingData(_model_id, _draw_id, _draw_type, null, tv_section_path, out var ticket))
            {
                startWebSocket(ticket);
                string data_url;
                int res = getDrawingReady(_draw_id, out data_url);
                if (res == 1)
                {
                    string data_path = Path.Combine(_data_dir, "three_view.bin");
                    downloadFile(data_url, data_path);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 增量保存
        /// </summary>
        /// <param name="update_section_path">平面部分文件路径</param>
        public bool ExportUpdate(string update_section_path)
        {
            if (HttpHelper.UploadDrawingData(_model_id, _draw_id, _draw_type, null, update_section_path, out var ticket))
            {
                startWebSocket(ticket);
                string data_url;
                int res = getDrawingReady(_draw_id, out data_url);
                if (res == 1)
                {
                    // The incremental save result is written over data2d.bin in the data
                    // directory.
                    string data_path = Path.Combine(_data_dir, "data2d.bin");
                    downloadFile(data_url, data_path);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The server reply decides the result. Code 0 with non-null data returns 1 and puts the
        /// URL in data_url. Code DrawingAlreadyExistsSoonError returns -1. Anything else, including
        /// a null reply, returns 0. data_url stays null unless the result is 1.
        /// </summary>
        private int getDrawingReady(string draw_id, out string data_url)
        {
            var ret = HttpHelper.GetDrawing(draw_id);
            if (ret != null)
            {
                if (ret.code == 0 && ret.data != null)
                {
                    data_url = ret.data;
                    return 1;
                }

                if (ret.code == (int)ResultCode.DrawingAlreadyExistsSoonError)
                {
                    data_url = null;
                    return -1;
                }
            }
            data_url = null;
            return 0;
        }

        private void downloadFile(string data_url, string data_path)
        {
            // In local-execute mode no HTTP download happens and data_url is ignored. The file is
            // copied from LocalDataPrefix/UserId/model_id/draw_id/output.bin over data_path.
            if (CalvilorConfig.LocalExecute)
            {
                string local_save_path = Path.Combine(new string[] { CalvilorConfig.LocalDataPrefix, CalvilorConfig.UserId, _model_id, _draw_id, "output.bin" });
                File.Copy(local_save_path, data_path, true);
                return;
            }
            HttpHelper.DownloadFile(data_url, data_path);
        }

    }
}
