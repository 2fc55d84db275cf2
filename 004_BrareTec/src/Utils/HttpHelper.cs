/*
 * Static HTTP helpers for the export service. They cover JSON GET, POST, PATCH and DELETE calls,
 * form and multipart posts, file downloads and an IP-location lookup. Every service call except
 * CheckDataVersion and the IP lookup takes its token from CalvilorConfig through getToken, which
 * throws before any request when the token is empty. The token is sent in a "token" header.
 * Replies are turned into Result<T> envelopes by one shared JavaScriptSerializer.
 * CalvilorExportDrawer uses GetModel, UploadModelConfigs, UploadDrawingData, GetDrawing and
 * DownloadFile, in that order.
 */
using BelvaRex;
using BrareTec.Entity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BrareTec.Utils
{
    class HttpHelper
    {
        /// <summary>
        /// This is in milliseconds, because HttpWebRequest.Timeout uses milliseconds. It gives 10
        /// seconds to each GET, POST, PATCH and DELETE helper here.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 10000;

        /// <summary>
        /// One serializer serves every JSON request body and every Result&lt;T&gt; reply in this
        /// class.
        /// </summary>
        public static JavaScriptSerializer _serializer = new JavaScriptSerializer();
        /// <summary>
        /// Filled by the first GetIpInfo call that succeeds. A failed lookup leaves it null, so the
        /// next call tries the network again.
        /// </summary>
        private static IpInfo _ip_info = null;

        public static string GetHttpResponse(string url)
        {
            return GetHttpResponse(url, DEFAULT_TIMEOUT);
        }

        /// <summary>
        /// The whole body is read as UTF-8. An HTTP error status or a timeout comes out of
        /// GetResponse as a WebException.
        /// </summary>
        public static string GetHttpResponse(string url, int Timeout)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
            httpWebRequest.Method = "GET";
            httpWebRequest.ContentType = "text/html;charset=UTF-8";
            httpWebRequest.UserAgent = null;
            httpWebRequest.Timeout = Timeout;

            Stream responseStream = ((HttpWebResponse)(httpWebRequest.GetResponse())).GetResponseStream();
            StreamReader streamReader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
            string content = streamReader.ReadToEnd();

            streamReader.Close();
            responseStream.Close();

            return content;
        }

        /// <summary>
        /// GETs url and parses the body as the Result&lt;T&gt; envelope. When with_token is true
        /// and no token is configured, getToken throws before any request is sent.
        /// </summary>
        public static Result<T> GetResponse<T>(string url, bool with_token)
        {
            string token = null;
            if (with_token)
            {
                token = getToken();
            }
            string resp_str = GetUrl(url, token);
            return _serializer.Deserialize<Result<T>>(resp_str);
        }

        /// <summary>
        /// Values are not URL-encoded. For {a:1, b:2} the builder holds "?a=1&amp;b=2&amp;", and
        /// the trailing "&amp;" is cut to give "?a=1&amp;b=2".
        /// </summary>
        public static string GenerateRequestParam(Dictionary<string, string> request_params)
        {
            StringBuilder param = new StringBuilder("?");
            foreach (var kv in request_params)
            {
                param.Append(kv.Key + "=" + kv.Value + "&");
            }
            // An empty dictionary leaves only "?". LastIndexOf then returns -1, and Substring(0,
            // -1) throws ArgumentOutOfRangeException.
            return param.ToString().Substring(0, param.ToString().LastIndexOf("&"));
        }

        /// <summary>
        /// Posts parameters as a form-urlencoded body. Keys and values are written as given,
        /// without escaping. The caller owns the returned response, and GetResponseString can read
        /// it and dispose it.
        /// </summary>
        public static HttpWebResponse CreatePostHttpResponse(string url, Dictionary<string, string> parameters, int timeout, string userAgent, CookieCollection cookies)
        {
            HttpWebRequest request = null;

            if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                request = WebRequest.Create(url) as HttpWebRequest;
            }
            else
            {
                request = WebRequest.Create(url) as HttpWebRequest;
            }
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            if (cookies != null)
            {
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(cookies);
            }

            //发送POST数据  
            if (!(parameters == null || parameters.Count == 0))
            {
                StringBuilder buffer = new StringBuilder();
                int i = 0;
                foreach (string key in parameters.Keys)
                {
                    // i is only raised in the first-key branch. After the first key it stays at 1,
                    // so every later key gets a leading "&". For {a:1, b:2} the result is
                    // "a=1&b=2".
                    if (i > 0)
                    {
                        buffer.AppendFormat("&{0}={1}", key, parameters[key]);
                    }
                    else
                    {
                        buffer.AppendFormat("{0}={1}", key, parameters[key]);
                        i++;
                    }
                }
                // UTF-8, so non-ASCII characters in a key or value arrive intact.
                byte[] data = Encoding.UTF8.GetBytes(buffer.ToString());
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            string[] values = request.Headers.GetValues("Content-Type");
            return request.GetResponse() as HttpWebResponse;
        }

        /// <summary>
        /// Reads the whole response body as UTF-8 and disposes the response stream, so the response
        /// can't be read a second time.
        /// </summary>
        public static string GetResponseString(HttpWebResponse web_response)
        {
            using (Stream s = web_response.GetResponseStream())
            {
                using (StreamReader sr = new StreamReader(s, System.Text.Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        // GET请求http接口 传入url
        public static string GetUrl(string url, string token)
        {
            // This is the GET used by most JSON calls. The token header is added only for a
            // non-empty token, so passing null makes an anonymous request.
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = DEFAULT_TIMEOUT;
            if (token != null && token != "")
                request.Headers["token"] = token;
            using (StreamReader reader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), System.Text.Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        //function:Post请求http接口 传入url和json体数据
        public static string PostUrl(string url, string post_data)
        {
            return PostUrl(url, post_data, null);
        }
        /// <summary>
        /// A body is sent only for non-empty post_data. A null or empty body sends a POST with no
        /// Content-Type, which SaveResource relies on.
        /// </summary>
        public static string PostUrl(string url, string post_data, string token)
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.Method = "POST";
            request.Timeout = DEFAULT_TIMEOUT;
            if (token != null && token != "")
                request.Headers["token"] = token;

            if (post_data != null && post_data != "")
            {
                request.ContentType = "application/json";
                byte[] btBodys = Encoding.UTF8.GetBytes(post_data);
                // ContentLength is the count of UTF-8 bytes, not characters. For example, "中"
                // counts as 3.
                request.ContentLength = btBodys.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(btBodys, 0, btBodys.Length);
                    stream.Close();
                }
            }

            using (StreamReader reader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), System.Text.Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        //function:Post请求http接口 传入url和文本数据
        public static string PostStringUrl(string url, string post_string, string token)
        {
            // Same as PostUrl except that the body is sent as text/plain and the response object
            // is disposed after it is read.
            string retString = "";

            // 初始化webRequest
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.Method = "POST";
            request.Timeout = DEFAULT_TIMEOUT;
            if (token != null && token != "")
                request.Headers["token"] = token;

            if (post_string != null && post_string != "")
            {
                // 设置提交的数据类型
                request.ContentType = "text/plain";
                // 把数据编码成UTF8
                byte[] btBodys = Encoding.UTF8.GetBytes(post_string);
                // 设置发送的长度
                request.ContentLength = btBodys.Length;
                // 把发送内容写到请求中
                using (Stream sending = request.GetRequestStream())
                {
                    sending.Write(btBodys, 0, btBodys.Length);
                    sending.Close();
                }
            }
            //获取请求的返回值
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                using (StreamReader dataReader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    retString = dataReader.ReadToEnd();
                }
            }
            return retString;
        }

        // function:Patch请求http接口 传入url和json体数据
        public static string PatchUrl(string url, string post_data)
        {
            return PatchUrl(url, post_data, null);
        }
        /// <summary>
        /// Same as PostUrl with the PATCH verb: a JSON body only when post_data is non-empty, and
        /// the token header only when it is set.
        /// </summary>
        public static string PatchUrl(string url, string post_data, string token)
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.Method = "PATCH";
            request.Timeout = DEFAULT_TIMEOUT;
            if (token != null && token != "")
                request.Headers["token"] = token;

            if (post_data != null && post_data != "")
            {
                request.ContentType = "application/json";
                byte[] btBodys = Encoding.UTF8.GetBytes(post_data);
                request.ContentLength = btBodys.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(btBodys, 0, btBodys.Length);
                    stream.Close();
                }
            }

            using (StreamReader reader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), System.Text.Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Delete请求http接口
        /// 传入url
        /// </summary>
        private static string DeleteUrl(string url, string token)
        {
            // The reply body is returned, but DeleteDrawing discards it. An error status surfaces
            // as WebException.
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.Method = "DELETE";
            request.Timeout = DEFAULT_TIMEOUT;
            if (!string.IsNullOrEmpty(token))
                request.Headers["token"] = token;

            using (StreamReader reader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), System.Text.Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Only non-text responses are saved. A Content-Type beginning with "text/" leaves no file
        /// and throws WebException. An existing file at fileName is overwritten.
        /// </summary>
        public static void DownloadFile(string url, string fileName)
        {
            using WebResponse response = ((HttpWebRequest)WebRequest.Create(url)).GetResponse();

            if (!response.ContentType.ToLower().StartsWith("text/"))
            {
                // Copies in 1 KB chunks until Read returns 0 at the end of the stream. File.Create
                // truncates any existing file first.
                byte[] buffer = new byte[1024];
                using (Stream outStream = File.Create(fileName))
                {
                    using (Stream inStream = response.GetResponseStream())
                    {
                        int l;
                        do
                        {
                            l = inStream.Read(buffer, 0, buffer.Length);
                            if (l > 0)
                                outStream.Write(buffer, 0, l);
                        }
                        while (l > 0);
                    }
                }
            }
            else
            {
                throw new WebException("下载失败：" + url);
            }
        }
        #region 自定义WEB请求发送对象

        /// <summary> 
        /// 新的上传方法：适用于MVC模型的Controller上传处理
        /// </summary>
        /// <param name="url">上传的URL地址</param>
        /// <param name="file_path">上传的文件</param>
        /// <param name="paramName">上传文件的参数名(对应Controller参数名)</param>
        /// <param name="contentType">文件的ContentType 例如‘image/Gif’</param>
        /// <returns>返回响应内容，失败时为null</returns>
        public static string PostUploadMultipartFile(string url, string file_path, string token, string paramName, string contentType)
        {
            // 时间戳，用做boundary 
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            // 根据uri创建HttpWebRequest对象
            HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(new Uri(url));
            // The body is a CRLF, then --boundary, then the part header, the raw file bytes, and
            // CRLF --boundary-- CRLF. The boundary uses hex ticks, so it changes from call to
            // call.
            httpReq.ContentType = "multipart/form-data; boundary=" + boundary;
            httpReq.Method = "POST";
            httpReq.KeepAlive = true;
            httpReq.Credentials = System.Net.CredentialCache.DefaultCredentials;
            if (token != null && token != "")
                httpReq.Headers["token"] = token;
            //头信息
            byte[] boundarybytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            //最后的结束信息
            byte[] endbytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            //表单模版
            const string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";

            //创建请求流
            Stream stream = httpReq.GetRequestStream();
            stream.Write(boundarybytes, 0, boundarybytes.Length);
            string fileName = Path.GetFileName(file_path);
            string formitem = string.Format(formdataTemplate, paramName, fileName, contentType);
            Console.WriteLine("file_name:" + fileName);
            // The part header is UTF-8, so a non-ASCII file name is kept as it is. The boundary
            // lines are ASCII.
            byte[] formitembytes = Encoding.UTF8.GetBytes(formitem);
            stream.Write(formitembytes, 0, formitembytes.Length);

            //写文件流
            FileStream fs = new FileStream(file_path, FileMode.Open, FileAccess.Read);
            byte[] buffer = new byte[4096];
            int bytesRead = 0;
            // Streams the file to the request in 4 KB chunks without loading all of it into
            // memory.
            while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) != 0)
            {
                stream.Write(buffer, 0, bytesRead);
            }
            fs.Close();
            stream.Write(endbytes, 0, endbytes.Length);
            stream.Close();

            System.Net.WebResponse wresp = null;
            string reCodeString = null;
            // Only getting and reading the response are guarded here. A failure there is printed
            // and the method returns null. Errors while opening the file or writing the body
            // propagate to the caller.
            try
            {
                wresp = httpReq.GetResponse();
                reCodeString = new StreamReader(wresp.GetResponseStream()).ReadToEnd();
                wresp.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                if (wresp != null)
                {
                    wresp.Close();
                    wresp = null;
                }
            }
            finally
            {
                httpReq = null;
            }
            return reCodeString;
        }

        #endregion

        /// <summary>
        /// Every token-requiring call goes through here. A null or empty CalvilorConfig.Token
        /// throws ArgumentNullException before any network access.
        /// </summary>
        private static string getToken()
        {
            string token = CalvilorConfig.Token;
            if (string.IsNullOrEmpty(token))
            {
                throw new ArgumentNullException("缺少token");
            }
            return token;
        }

        #region 上传转换模型文件
        /// <summary>
        /// 单文件上传
        /// </summary>
        public static Result<Resource> SaveResource(string request_param)
        {
            // request_param is appended to the URL as given, for example the output of
            // GenerateRequestParam. The POST has no body.
            string token = getToken();
            string resp_str = PostUrl(CalvilorUrl.RESOURCE_UPLOAD_URL + request_param, null, token);
            return _serializer.Deserialize<Result<Resource>>(resp_str);
        }
        #endregion

        #region 转换相关
        /// <summary>
        /// 申请上传响应资源ticket
        /// </summary>
        public static Result<CosTmpKey> GetCosTmpKey(CosTmpKeyType key_type)
        {
            var token = getToken();
            string resp_str;
            // Only CosTmpKeyType.Data uses the data key URL. Every other value falls back to the
            // resource key URL.
            if (key_type == CosTmpKeyType.Data)
            {
                resp_str = GetUrl(CalvilorUrl.TMP_KEY_DATA_URL, token);
            }
            else
            {
                resp_str = GetUrl(CalvilorUrl.TMP_KEY_RESOURCE_URL, token);
            }
            return _serializer.Deserialize<Result<CosTmpKey>>(resp_str);
        }

        public static Result<ExportModelVo> UploadModel(string model_id, string model_name)
        {
            ExportModelVo model = new ExportModelVo
            {
                id = model_id,
                alias = model_name
            };
            string token = getToken();
            // The body is the JSON of {id, alias} built from model_id and model_name.
            string data = _serializer.Serialize(model);
            string resp_str = PostUrl(CalvilorUrl.EXPORT_MODEL_UPLOAD_URL, data, token);
            return _serializer.Deserialize<Result<ExportModelVo>>(resp_str);
        }
        #endregion

        internal static bool? GetLocationInMainland()
        {
            var ip_info = GetIpInfo();
            // The result has three states: null when the lookup failed, true only when country is
            // exactly "CN", and false otherwise.
            return ip_info == null ? (bool?)null : ip_info.country == "CN";
        }

        public static Result<ExportModelVo> GetModel(string model_id)
        {
            // The model id is appended as a path segment after "/".
            string resp_str = GetUrl(CalvilorUrl.MODEL_EXPORT_URL + "/" + model_id, getToken());
            return _serializer.Deserialize<Result<ExportModelVo>>(resp_str);
        }

        /// <summary>
        /// Sends up to four optional config files from data_dir as one multipart POST. It returns
        /// false when none of them exists. In local-execute mode it copies the files instead and
        /// returns true without sending anything.
        /// </summary>
        public static bool UploadModelConfigs(string data_dir, string model_id)
        {
            // This is plain concatenation, so LocalDataPrefix must end with a path separator. The
            // result ends with "/", ready for a file name.
            string local_model_path = CalvilorConfig.LocalDataPrefix + CalvilorConfig.UserId + "/" + model_id + "/";
            using var client = new System.Net.Http.HttpClient();
            client.Timeout = TimeSpan.FromSeconds(10000);
            client.DefaultRequestHeaders.Add("token", getToken());
            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,
                CalvilorUrl.MODEL_CONFIG_UPLOAD_URL);
            using var multipartFormDataContent = new System.Net.Http.MultipartFormDataContent();
            bool has_upload_content = false;
            // This is also plain concatenation: data_dir must end with a separator, or the file
            // checks look at the wrong paths.
            string file_path = data_dir + "cpp_config.bin";
            if (File.Exists(file_path))
            {
                has_upload_content = true;
                if (CalvilorConfig.LocalExecute)
                {
                    File.Copy(file_path, local_model_path + "cpp_config.bin", true);
                }

                // The StreamContent owns the opened file stream. It is disposed with the multipart
                // content when the method exits.
                multipartFormDataContent.Add(new System.Net.Http.StreamContent(File.OpenRead(file_path)), "cppConfig",
                    "cpp_config.bin");
            }

            file_path = data_dir + "elevation_layers.json";
            if (File.Exists(file_path))
            {
                if (CalvilorConfig.LocalExecute)
                {
                    File.Copy(file_path, local_model_path + "elevation_layers.bin", true);
                }

                has_upload_content = true;
                multipartFormDataContent.Add(new System.Net.Http.StreamContent(File.OpenRead(file_path)),
                    "elevationLayers", "elevation_layers.json");
            }

            file_path = data_dir + "su_layers_map.json";
            if (File.Exists(file_path))
            {
                if (CalvilorConfig.LocalExecute)
                {
                    File.Copy(file_path, local_model_path + "su_layers_map.bin", true);
                }

                has_upload_content = true;
                multipartFormDataContent.Add(new System.Net.Http.StreamContent(File.OpenRead(file_path)), "suLayersMap",
                    "su_layers_map.json");
            }

            // su_id_map.json is added for upload without a matching local copy.
            file_path = data_dir + "su_id_map.json";
            if (File.Exists(file_path))
            {
                has_upload_content = true;
                multipartFormDataContent.Add(new System.Net.Http.StreamContent(File.OpenRead(file_path)), "suIdMap",
                    "su_id_map.json");
            }

            if (!has_upload_content)
            {
                return false;
            }

            // The local-execute check runs after the copies. The modelId part and the HTTP send
            // happen only in remote mode.
            if (CalvilorConfig.LocalExecute)
            {
                return true;
            }

            multipartFormDataContent.Add(
                new System.Net.Http.StringContent(model_id), //文本类型；
                "modelId");
            req.Content = multipartFormDataContent;

            // This blocks on the async send. A timeout or a network failure surfaces from Wait as
            // an AggregateException.
            var task_req = client.SendAsync(req);
            task_req.Wait();
            using var response = task_req.Result;
            if (task_req.Result.IsSuccessStatusCode)
            {
                // Only the status code decides the result. The reply body is read but not
                // inspected.
                var task = task_req.Result.Content.ReadAsStringAsync();
                task.Wait();
                return true;
            }
            else
            {
                Console.WriteLine("请求失败");
                return false;
            }
        }

        /// <summary>
        /// Posts one multipart form: a JSON "drawing" part, then a JSON "plan" part when plan_param
        /// is given, then a binary "section" part when file_path exists. On a 2xx reply, ticket
        /// holds the envelope's data and the method returns the envelope's success flag.
        /// </summary>
        public static bool UploadDrawingData(string model_id, string draw_id, int draw_type, PlanParamVo plan_param,
            string file_path, out string ticket)
        {
            ticket = null;
            using (var client = new System.Net.Http.HttpClient())
            {
                // Here 10000 means milliseconds, which is a 10-second limit that covers both
                // sending and the response.
                client.Timeout = TimeSpan.FromMilliseconds(10000);
                client.DefaultRequestHeaders.Add("token", getToken());

                using (var multipartFormDataContent = new System.Net.Http.MultipartFormDataContent())
                {
                    // The drawing metadata carries the struct version and the plugin version, so
                    // the server can match the uploaded data format.
                    var drawing = new ExportDrawing
                    {
                        id = draw_id,
                        modelId = model_id,
                        drawType = draw_type,
                        structVersion = CALVILOR.EntityClass.CalvilorModelInfo.StructVersion,
                        pluginVersion = BaseUtils.GetPluginVersion()
                    };

                    var content11 = new System.Net.Http.StringContent(_serializer.Serialize(drawing));
                    content11.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                    multipartFormDataContent.Add(content11, "drawing");

                    if (plan_param != null)
                    {
                        var planParam = new System.Net.Http.StringContent(_serializer.Serialize(plan_param));
                        planParam.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                        multipartFormDataContent.Add(planParam, "plan");
                    }

                    // A missing section file is left out without any error, so the request goes
                    // ahead without a "section" part.
                    if (file_path != null && File.Exists(file_path))
                    {
                        var dataContent = new System.Net.Http.ByteArrayContent(File.ReadAllBytes(file_path));
                        dataContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                        multipartFormDataContent.Add(dataContent, "section", Path.GetFileName(file_path));
                    }

                    var task_req = client.PostAsync(CalvilorUrl.DRAWING_UPLOAD_URL, multipartFormDataContent);
                    task_req.Wait();
                    if (task_req.Result.IsSuccessStatusCode)
                    {
                        var task = task_req.Result.Content.ReadAsStringAsync();
                        task.Wait();
                        var result = _serializer.Deserialize<Result<string>>(task.Result);
                        // ticket is taken from data even when success is false. When the status is
                        // not 2xx, ticket stays null.
                        ticket = result.data;
                        if (!result.success)
                        {
                            // Blocks on a Windows Forms message box that shows the server's msg
                            // before returning false.
                            System.Windows.Forms.MessageBox.Show(result.msg);
                        }

                        return result.success;
                    }
                    else
                    {
                        // A non-success status is only logged, with the draw, model and type ids.
                        CalvilorLog.Error($"draw_id:{draw_id}请求失败，model_id:{model_id},draw_type:{draw_type}", null);
                        return false;
                    }
                }
            }
        }
        #region 导出出图
        /// <summary>
        /// 查询导出绘图
        /// </summary>
        /// <param name="draw_id"></param>
        /// <returns></returns>
        public static Result<string> GetDrawing(string draw_id)
        {
            // draw_id is appended straight after the query URL, and the call requires a token.
            // CalvilorExportDrawer reads code and data from the result.
            return GetResponse<string>(CalvilorUrl.DRAWING_QUERY_URL + draw_id, true);
        }
        /// <summary>
        /// 删除导出绘图
        /// </summary>
        /// <param name="draw_id">绘图作业id</param>
        public static void DeleteDrawing(string draw_id)
        {
            // DELETE on the same URL that GetDrawing queries. Failures throw, and the response
            // text is ignored.
            DeleteUrl(CalvilorUrl.DRAWING_QUERY_URL + draw_id, getToken());

        }
        #endregion
        public static Result<object> CheckDataVersion(string data_version)
        {
            // The only service call here that sends no token, so it works before login.
            var resp_str = GetUrl(CalvilorUrl.CHECK_DATA_VERSION_URL + data_version, null);
            return _serializer.Deserialize<Result<object>>(resp_str);
        }

        /// <summary>
        /// JavaScriptSerializer fills these fields from the JSON keys of the same names. Keys that
        /// are missing leave a field null.
        /// </summary>
        internal class IpInfo
        {
            public string ip;
            public string country;
            public string region;
            public string city;
            public string loc;
            public string org;
        }

        /// <summary>
        /// A cached value is returned at once. Otherwise ipinfo.io is queried, and any failure is
        /// logged and gives null, which GetLocationInMainland reports as unknown.
        /// </summary>
        internal static IpInfo GetIpInfo()
        {
            if (_ip_info != null)
                return _ip_info;
            try
            {
                var location_msg = GetUrl("https://ipinfo.io/json", null);
                _ip_info = _serializer.Deserialize<IpInfo>(location_msg);
                return _ip_info;
            }
            catch (Exception ex)
            {
                CalvilorLog.Error(ex, "ip_info获取失败");
                return null;
            }
        }
    }
}
