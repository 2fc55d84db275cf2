/*
 * Checks a remote version service for newer builds of three installed components, downloads them
 * to staging zips and unpacks them into the bundle folder. Each upgrade routine reads a local
 * version from the file's version resource or from a script line. It then sends major, minor and
 * build in a GET query, and the matching check method downloads the payload as a side effect
 * before returning a result code. The routine extracts the staged zip only after that download has
 * finished. Exceptions from the service requests and downloads propagate to the caller, and the
 * boolean results only decide whether the console stays open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace BelvaRex
{
    class Utils
    {
        /// <summary>
        /// Read once when the class is first used, from the CALVILOR_API environment variable with
        /// a built-in fallback. Both service paths are appended to this base.
        /// </summary>
        private static string LATEST_PLUGIN_VERSION_URL = (Environment.GetEnvironmentVariable("CALVILOR_API") ?? "https://api.vendor.example") + "/api/version/plugin";
        /// <summary>
        /// One shared serializer maps JSON keys by name onto the public members of Result,
        /// VersionUpgrade and PluginVersion, so those names must match the service's keys.
        /// </summary>
        public static JavaScriptSerializer serializer = new JavaScriptSerializer();

        /// <summary>
        /// 验证是否有新版插件并下载
        /// </summary>
        /// <param name="waiting">是否静默等待AutoCAD退出后再进行更新</param>
        /// <returns>如果返回false则继续往下执行 如果返回true则中止来等待指令操作</returns>
        public static bool SectionUpgrade(bool waiting = false)
        {
            string path = CalvilorPath.SectionPath;
            // Without the dll there is no local version to compare, so the run ends with a
            // keypress prompt.
            if (!File.Exists(path))
            {
                Console.WriteLine($"未能找到插件程序({path}))");
                Console.WriteLine("程序提前终止");
                Console.WriteLine("建议您卸载后重新安装【阿壳制图】");
                return true;
            }
            VersionVo local_version;
            try
            {
                local_version = GetBinaryVersion(CalvilorPath.SectionPath);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                Console.WriteLine("程序提前终止");
                return true;
            }
            // CheckUpgrade has already downloaded the zip or the installer before returning. Code
            // 1 therefore means the dll zip is staged in tmp and only extraction remains.
            int result_code = CheckUpgrade(local_version);
            if (result_code == 0)
            {
                Console.WriteLine("当前已是最新的程序，无需更新！");
                Console.WriteLine("程序提前终止");
                return true;
            }
            else if (result_code == 2)
            {
                // The installer is opened through the shell and false is returned, so the console
                // closes while the installer runs.
                Console.WriteLine("启动安装包");
                Process.Start(CalvilorPath.InstallerPath);
                return false;
            }
            else if (result_code == 3)
            {
                Console.WriteLine("程序版本号查询失败");
                Console.WriteLine("如需更新，请前往官网下载！");
                Console.WriteLine("输入【GO】加回车即可前往官网");
                // The input is upper-cased before comparing, so "go" also opens the site.
                if (Console.ReadLine().ToUpper() == "GO")
                {
                    Process.Start(new Uri("https://www.vendor.example", UriKind.Absolute).ToString());
                }
                Console.WriteLine("程序提前终止");
                return true;
            }
            // In mode "2" a seven-second pause comes before the process check, matching the
            // message about waiting for the host program to exit.
            if (waiting)
            {
                Console.WriteLine("正在等待AutoCAD完全退出...");
                Thread.Sleep(7 * 1000);
            }
            // Extraction is skipped while any process named acad is running. The staged zip stays
            // in tmp, and a later manual run calls CheckUpgrade again, which downloads it again.
            if (Process.GetProcessesByName("acad").Length > 0)
            {
                Console.WriteLine("检测到AutoCAD仍在(后台)运行中");
                Console.WriteLine("更新自动终止");
                Console.WriteLine("请确认AutoCAD已经完全退出后，再手动运行【阿壳更新】程序即可自动更新");
                return true;
            }
            else
            {
                Console.WriteLine("AutoCAD已退出");
                Thread.Sleep(1000);
            }

            // Extraction errors are printed inside ExtractZipFile, so false is returned whether or
            // not the files were replaced.
            ExtractZipFile(CalvilorPath.TmpDllZipPath, CalvilorPath.LibDir);

            return false;
        }

        /// <summary>
        /// Returns true only when the local executable's version cannot be read; every other path
        /// returns false.
        /// </summary>
        public static bool BrareTecUpgrade()
        {
            string path = CalvilorPath.BrareTecPath;
            bool needUpgrade = false;
            // With no local executable there is nothing to compare. The latest type-21 build is
            // downloaded unconditionally whenever the service reports success with data.
            if(!File.Exists(path))
            {
                var result = GetLatestPlugin(21);
                if(result.success && result.data!=null)
                {
                    needUpgrade = true;
                    Directory.CreateDirectory(CalvilorPath.PluginTmpDir);
                    DownloadFile(result.data.url, CalvilorPath.TmpExeZipPath);
                }
            }
            else
            {
                VersionVo local_version;
                try
                {
                    local_version = GetBinaryVersion(path);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    Console.WriteLine("程序提前终止");
                    return true;
                }
                int result_code = CheckExeUpgrade(local_version);
                // Only code 1 triggers extraction. Codes 0 and 3 leave the executable as it is,
                // and with 3 nothing was downloaded.
                needUpgrade = result_code == 1;
            }

            if (needUpgrade)
            {
                ExtractZipFile(CalvilorPath.TmpExeZipPath, CalvilorPath.LibDir);
            }

            return false;
        }

        public static bool SUSrcUpgrade()
        {
            // eom stays true, sending control to the fetch-latest branch, unless the script exists
            // and yields a version. A parsed version that needs no upgrade therefore skips any
            // download.
            bool eom = true;//跳过本地插件校验阶段
            bool needUpgrade = false;
            if (Directory.Exists(CalvilorPath.SUSrcDir) && File.Exists(CalvilorPath.SUPluginSrcPath))
            {
                var version = GetSrcVersion();
                if(version!=null)
                {
                    eom= false;
                    needUpgrade = CheckSrcUpgrade(version) == 1;
                }
            }

            if(eom)
            {
                var result = GetLatestPlugin(22);
                if (result.success && result.data != null)
                {
                    Directory.CreateDirectory(CalvilorPath.PluginTmpDir);
                    DownloadFile(result.data.url, CalvilorPath.TmpSrcZipPath);
                    needUpgrade = true;
                }
            }

            if (needUpgrade)
            {
                // The script zip unpacks into the src folder itself, so its entries are laid out
                // relative to that folder, unlike the other two payloads, which unpack into lib.
                ExtractZipFile(CalvilorPath.TmpSrcZipPath, CalvilorPath.SUSrcDir);
            }

            return false;
        }

        public static VersionVo GetSrcVersion()
        {
            using (var sr = new StreamReader(CalvilorPath.SUPluginSrcPath))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // All whitespace is removed before splitting. "ex.version = '1.4.2'" becomes
                    // "ex.version='1.4.2'", which splits into "ex.version" and "'1.4.2'", and
                    // trimming the quotes leaves 1.4.2.
                    string[] lcsp = Regex.Replace(line, @"\s", "").Split('=');
                    if(lcsp.Length>1 && lcsp[0]== "ex.version")
                    {
                        // The first matching line wins. A value with fewer than three dot parts
                        // throws from the VersionVo constructor, and that exception is not caught
                        // here.
                        return new VersionVo(lcsp[1].Trim('\''));
                    }
                }
                // Null means no version line was found, and SUSrcUpgrade then treats the script
                // like a missing one.
                return null;
            }
        }

        /// <summary>
        /// 升级插件知识：Section.dll更新使用临时文件夹 其余直接解压过去
        /// </summary>
        /// <param name="version_vo"></param>
        /// <returns>[0]:无需升级 [1]:静默升级 [2]:弹出手动安装 [3]:版本号解析失败</returns>
        public static int CheckUpgrade(VersionVo version_vo)
        {
            // Service type "2" selects the dll package. A null or unsuccessful response, or
            // needUpgrade false, falls through to 0.
            var result = CheckPluginUpgrade("2", version_vo);
            if (result != null && result.success)
            {
                var data = result.data;
                if (data != null && data.needUpgrade)
                {
                    // A version with any null part is reported as 3 before anything is downloaded.
                    if (data.version.HasNull())
                    {
                        return 3;
                    }
                    // A preRelease build is staged as a zip for silent extraction into lib and
                    // reported as 1. Any other build is downloaded as the installer package to
                    // InstallerPath and reported as 2 for SectionUpgrade to launch.
                    if (data.preRelease)
                    {
                        if (!Directory.Exists(CalvilorPath.PluginTmpDir))
                        {
                            Directory.CreateDirectory(CalvilorPath.PluginTmpDir);
                        }
                        DownloadFile(data.url, CalvilorPath.TmpDllZipPath);
                        Console.WriteLine($"阿壳助手将自动升级至版本{data.version}");
                    }
                    else
                    {
                        DownloadFile(data.url, CalvilorPath.InstallerPath);
                        Console.WriteLine($"\n即将弹出安装程序，请根据提示升级至新版本{data.version}");
                        return 2;
                    }
                    if (data.updateContent != null && data.updateContent != "")
                    {
                        Console.WriteLine("本次更新内容如下：");
                        Console.WriteLine(data.updateContent);
                    }
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// 升级插件知识：Section.dll更新使用临时文件夹 其余直接解压过去
        /// </summary>
        /// <param name="version_vo"></param>
        /// <returns>[0]:无需升级 [1]:静默升级 </returns>
        public static int CheckExeUpgrade(VersionVo version_vo)
        {
            // Same flow as CheckUpgrade with service type "21", but there is no installer branch.
            // A needed upgrade is downloaded as the exe zip and reported as 1, and 3 is still
            // returned when the version is incomplete.
            var result = CheckPluginUpgrade("21", version_vo);
            if (result != null && result.success)
            {
                var data = result.data;
                if (data != null && data.needUpgrade)
                {
                    if (data.version.HasNull())
                    {
                        return 3;
                    }
                   
                    if (!Directory.Exists(CalvilorPath.PluginTmpDir))
                    {
                        Directory.CreateDirectory(CalvilorPath.PluginTmpDir);
                    }
                    DownloadFile(data.url, CalvilorPath.TmpExeZipPath);
                    Console.WriteLine($"阿壳云可执行程序将自动升级至版本{data.version}");
                    

                    if (data.updateContent != null && data.updateContent != "")
                    {
                        Console.WriteLine("本次更新内容如下：");
                        Console.WriteLine(data.updateContent);
                    }
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Same as CheckExeUpgrade for service type "22", staging the script zip at TmpSrcZipPath.
        /// The possible codes are 0, 1 and 3.
        /// </summary>
        public static int CheckSrcUpgrade(VersionVo version_vo)
        {
            var result = CheckPluginUpgrade("22", version_vo);
            if (result != null && result.success)
            {
                var data = result.data;
                if (data != null && data.needUpgrade)
                {
                    if (data.version.HasNull())
                    {
                        return 3;
                    }
                    if (!Directory.Exists(CalvilorPath.PluginTmpDir))
                    {
                        Directory.CreateDirectory(CalvilorPath.PluginTmpDir);
                    }
                    DownloadFile(data.url, CalvilorPath.TmpSrcZipPath);
                    Console.WriteLine($"阿壳模型检查插件将自动升级至版本{data.version}");

                    if (data.updateContent != null && data.updateContent != "")
                    {
                        Console.WriteLine("本次更新内容如下：");
                        Console.WriteLine(data.updateContent);
                    }
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// 获取可执行文件的版本
        /// </summary>
        /// <param name="dll_path"></param>
        /// <returns></returns>
        public static VersionVo GetBinaryVersion(string dll_path)
        {

            var info = FileVersionInfo.GetVersionInfo(dll_path);
            Console.WriteLine("当前版本：" + info.FileVersion);
            try
            {
                return new VersionVo(info.FileVersion);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                Console.WriteLine("程序提前终止");
                // The error is printed here and rethrown. Both callers print it again and return
                // true, so the console stays open.
                throw;
            }
        }

        public static void ExtractZipFile(string zip_path, string extract_dir)
        {
            Console.WriteLine("解压新程序，从" + zip_path + "到" + extract_dir + "...");
            if (!Directory.Exists(extract_dir))
            {
                Directory.CreateDirectory(extract_dir);
            }

            try
            {
                // 打开Zip文件并读取其中的所有条目
                using var archive = ZipFile.OpenRead(zip_path);
                // A trailing separator is added so that the prefix test below rejects sibling
                // folders, such as lib2 next to lib.
                var baseDir = Path.GetFullPath(extract_dir);
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseDir += Path.DirectorySeparatorChar;
                }
                foreach (var entry in archive.Entries)
                {
                    // 构造目标文件的路径
                    var destinationPath = Path.GetFullPath(Path.Combine(extract_dir, entry.FullName));
                    // Entries whose resolved path falls outside extract_dir are skipped silently.
                    // For example, "../Section.dll" resolves into the bundle folder and is
                    // skipped.
                    if (!destinationPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // 创建目标文件所在的目录
                    var destinationDir = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(destinationDir))
                    {
                        Directory.CreateDirectory(destinationDir);
                    }

                    // 如果不是目录，则提取文件
                    if (!entry.FullName.EndsWith("/") && !entry.FullName.EndsWith("\\"))
                    {
                        // Only file entries get here; directory entries end in a slash and are
                        // covered by the folder creation above. Existing files are overwritten.
                        try
                        {
                            entry.ExtractToFile(destinationPath, true);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            // After an access denial, attributes such as read-only are cleared and
                            // the extraction is retried once. A second failure goes to the outer
                            // handlers.
                            FileInfo fileInfo = new FileInfo(destinationPath);
                            fileInfo.Attributes = FileAttributes.Normal;
                            entry.ExtractToFile(destinationPath, true);
                        }
                    }
                }
            }
            catch (IOException ioEx)
            {
                // A failure ends extraction of the remaining entries and is only printed, never
                // rethrown. IOException gets its own handler to add the hint about programs or
                // antivirus holding the files.
                Console.WriteLine();
                Console.WriteLine("！！程序更新失败！！");
                Console.WriteLine("！！请检查CAD是否完全退出，或者杀毒软件是否关闭！！");
                Console.WriteLine(ioEx.ToString());// 捕获文件被占用的各种IO出错
                Console.WriteLine();
            }
            catch (Exception e)
            {
                Console.WriteLine();
                Console.WriteLine("！！程序更新失败！！");
                Console.WriteLine(e.ToString());
                Console.WriteLine();
            }
        }

        /// <summary>
        /// 纯网络操作
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static Result<PluginVersion> GetLatestPlugin(int type)
        {
            // Asks for the newest build of a type without sending any local version; for example,
            // type=21 is used when the BrareTec executable is missing. The reply is deserialized
            // directly, so a failed request throws from GetUrl.
            var httpUrl = LATEST_PLUGIN_VERSION_URL + $"?type={type}";
            var result = GetUrl(httpUrl, null);
            return serializer.Deserialize<Result<PluginVersion>>(result);
        }

        /// <summary>
        /// 纯网络操作
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static Result<VersionUpgrade> CheckPluginUpgrade(string type, VersionVo version)
        {
            // Builds a query such as "?type=22&major=1&minor=4&build=2" for the /upgrade path. A
            // null version part is sent as an empty value, because a null int? renders as an empty
            // string.
            var requestParams = GenerateRequestParam(new Dictionary<string, string>
            {
                {"type", type},
                {"major", version.major.ToString()},
                {"minor", version.minor.ToString()},
                {"build", version.build.ToString()}
            });
            var httpUrl = LATEST_PLUGIN_VERSION_URL + "/upgrade" + requestParams;
            var result = GetUrl(httpUrl, null);
            return serializer.Deserialize<Result<VersionUpgrade>>(result);
        }

        public static void DownloadFile(string url, string fileName)
        {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            using var respons = httpWebRequest.GetResponse();
            // A text content type is treated as an error reply rather than a payload. Nothing is
            // written, and a WebException carrying the url is thrown.
            if (!respons.ContentType.ToLower().StartsWith("text/"))
            {
                var buffer = new byte[1024];
                // File.Create truncates any earlier staged file. The response is then copied in
                // 1024-byte blocks until Read returns 0.
                using (var outStream = File.Create(fileName))
                {
                    using (var inStream = respons.GetResponseStream())
                    {
                        int l;
                        do
                        {
                            l = inStream.Read(buffer, 0, buffer.Length);
                            if (l > 0)
                                outStream.Write(buffer, 0, l);

                        } while (l > 0);
                    }
                }
            }
            else
            {
                throw new WebException("下载失败：" + url);
            }
        }

        public static string GenerateRequestParam(Dictionary<string, string> request_params)
        {
            StringBuilder sb = new StringBuilder("?");
            foreach (var item in request_params)
            {
                sb.Append(item.Key + "=" + item.Value + "&");
            }
            // Each pair is written with a trailing "&", and the string is cut at the last one, so
            // {type:2, major:1} gives "?type=2&major=1". An empty dictionary has no "&", so
            // Substring(0, -1) throws. Keys and values are appended exactly as given.
            return sb.ToString().Substring(0, sb.ToString().LastIndexOf("&"));
        }

        /// <summary>
        /// 兼容GET HTTP API
        /// </summary>
        /// <param name="url"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string GetUrl(string url, string token)
        {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.Method = "GET";
            // The timeout is five seconds, given in milliseconds. Every caller in this class
            // passes a null token, so no token header is added.
            httpWebRequest.Timeout = 5000;
            if (token != null && token != "")
            {
                httpWebRequest.Headers["token"] = token;
            }

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            // The body is decoded as UTF-8 whatever charset the response declares.
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream(), System.Text.Encoding.UTF8))
            {
                return streamReader.ReadToEnd();
            }
        }

    }

    /// <summary>
    /// The envelope of every service reply. The callers read data only after checking success.
    /// </summary>
    public class Result<T>
    {
        public bool success;
        public int code;
        public string msg;
        public string timestamp;
        public T data { get; set; }
    }

    public class VersionUpgrade
    {
        public bool needUpgrade;
        /// <summary>
        /// 1：普通插件包
        /// 21：CalvilorExecutor
        /// 22：SketchUp Src插件
        /// </summary>
        public int pluginType;
        /// <summary>
        /// Parts of this version may be absent from the JSON, so the check methods test HasNull
        /// before printing it.
        /// </summary>
        public VersionVo version;
        /// <summary>
        /// In CheckUpgrade this chooses between zip staging (true) and the installer download
        /// (false). The other two check methods do not read it.
        /// </summary>
        public bool preRelease;
        public string url;
        public string updateContent;
    }

    /// <summary>
    /// Filled by the serializer by member name. The nullable types let JSON fields that are absent
    /// remain null.
    /// </summary>
    public class PluginVersion
    {
        public string id;
        public string versionNo;
        public int? major;
        public int? minor;
        public int? build;
        public string updateContent;
        /// <summary>
        /// *选 1 必更 2 可更
        /// </summary>
        public int? mustUpdate;
        /// <summary>
        /// *选 1 兼容 2 不兼容
        /// </summary>
        public int? adaptability;
        /// <summary>
        /// 生产 false 测试 true
        /// </summary>
        public bool? preRelease;
        /// <summary>
        /// *选 1 普通插件包 21 CalvilorExecutor 22 SketchUp Src插件
        /// </summary>
        public int? pluginType;
        public string createTime;
        public string url;
    }

    /// <summary>
    /// A three-part version with nullable parts, so an instance deserialized from incomplete JSON
    /// can be detected with HasNull. Instances built by the Version or string constructors have all
    /// three parts set.
    /// </summary>
    public class VersionVo
    {
        public int? major;
        public int? minor;
        public int? build;

        public VersionVo() { }

        /// <summary>
        /// 通过Version类型初始化
        /// </summary>
        /// <param name="version"></param>
        public VersionVo(Version version)
        {
            major = version.Major;
            minor = version.Minor;
            // System.Version reports Build as -1 when it was created from only two components, and
            // that -1 is stored as is.
            build = version.Build;
        }

        /// <summary>
        /// 通过"A.B.C"字符串来初始化
        /// </summary>
        /// <param name="version_string"></param>
        public VersionVo(string version_string)
        {
            var v_string = version_string.Split('.');
            if (v_string.Length >= 3)
            {
                major = int.Parse(v_string[0]);
                minor = int.Parse(v_string[1]);
                build = int.Parse(v_string[2]);
            }
            else
            {
                throw new System.ArgumentOutOfRangeException("version解析失败" + version_string);
            }
        }

        public bool HasNull() => !major.HasValue || !minor.HasValue || !build.HasValue;
        public override string ToString()
        {
            // Null parts print as empty text, so a version missing its build renders as "1.4.".
            return $"{major}.{minor}.{build}";
        }
    }
}
