// Stand-in for the Tencent COS SDK and its cloud store, which are not served here: only the members that
// the project calls. An upload writes the file to <temp>/cos/<region>/<bucket>/<key>; its eTag is the
// file's MD5, and a client whose temporary key has expired gets an unsuccessful result.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace COSXML
{
    public class CosXml
    {
        internal readonly string Region;
        internal readonly long ExpiredTime;

        /// <param name="expired_time">Unix seconds after which the temporary key is refused.</param>
        public CosXml(string region, string secret_id, string secret_key, string session_token, long expired_time)
        {
            Region = region;
            ExpiredTime = expired_time;
        }
    }
}

namespace COSXML.Transfer
{
    public class TransferConfig
    {
        public long DivisionForUpload;
        public long SliceSizeForUpload;
    }

    public class TransferManager
    {
        private readonly CosXml _cos_xml;
        private readonly TransferConfig _config;

        public TransferManager(CosXml cos_xml, TransferConfig config)
        {
            _cos_xml = cos_xml;
            _config = config;
        }

        public Task<COSXMLUploadTask.UploadTaskResult> UploadAsync(COSXMLUploadTask task)
        {
            return Task.Run(() =>
            {
                var result = new COSXMLUploadTask.UploadTaskResult();
                if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= _cos_xml.ExpiredTime)
                {
                    result.httpMessage = "403 Forbidden: the temporary key has expired";
                    return result;
                }
                var dest = Path.Combine(Path.GetTempPath(), "cos", _cos_xml.Region, task.Bucket, task.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                using (var src = File.OpenRead(task.SrcPath))
                using (var dst = File.Create(dest))
                {
                    // Files at or above DivisionForUpload go up in SliceSizeForUpload parts.
                    var part = new byte[src.Length >= _config.DivisionForUpload ? _config.SliceSizeForUpload : Math.Max(src.Length, 1)];
                    int read;
                    while ((read = src.Read(part, 0, part.Length)) > 0)
                    {
                        dst.Write(part, 0, read);
                        task.progressCallback?.Invoke(dst.Length, src.Length);
                    }
                }
                using (var md5 = MD5.Create())
                using (var stored = File.OpenRead(dest))
                {
                    result.eTag = BitConverter.ToString(md5.ComputeHash(stored)).Replace("-", "").ToLower();
                }
                result.httpMessage = "200 OK";
                result.success = true;
                return result;
            });
        }
    }

    public class COSXMLUploadTask
    {
        internal readonly string Bucket;
        internal readonly string Key;
        internal string SrcPath;
        public Action<long, long> progressCallback;

        public COSXMLUploadTask(string bucket, string key)
        {
            Bucket = bucket;
            Key = key;
        }

        public void SetSrcPath(string src_path)
        {
            SrcPath = src_path;
        }

        public class UploadTaskResult
        {
            internal bool success;
            public string httpMessage;
            public string eTag;

            public bool IsSuccessful() => success;
        }
    }
}

// Named by the project's using directives only.
namespace COSXML.Auth { }
namespace COSXML.Common { }
namespace COSXML.Log { }
namespace COSXML.Model.Bucket { }
namespace COSXML.Model.Object { }
namespace COSXML.Model.Tag { }
namespace COSXML.CosException { }
namespace COSXML.Network { }
