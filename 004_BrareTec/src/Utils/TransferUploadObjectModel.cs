/*
 * Uploads a model's 3D data file to the data bucket through the COSXML TransferManager. RunData3d
 * builds the object key from the logged-in user id and the model id, creates an instance, and
 * blocks on the async upload. The instance gets its client from the inherited init for the Data
 * key type. Any exception, including one from obtaining the client, makes it return false.
 */
using System;
using System.Threading.Tasks;
using COSXML;
using COSXML.Auth;
using COSXML.Common;
using COSXML.Log;
using COSXML.Model.Bucket;
using COSXML.Model.Object;
using COSXML.Model.Tag;
using COSXML.Transfer;
using COSXML.CosException;
using COSXML.Network;
using System.Security.Cryptography;
using BrareTec.Utils;

namespace BrareTec.Utils
{
    class TransferUploadObjectModel : CosUtils
    {
        private CosXml _cos_xml;
        public TransferUploadObjectModel()
        {
            // The client is built for the Data key type, which matches the DATA_BUCKET used by
            // uploads.
            _cos_xml = init(CosTmpKeyType.Data);
        }

        public async Task TransferUploadFile(string src_path, string cos_path)
        {
            TransferConfig transferConfig = new TransferConfig();
            // A file over 10 MB goes up in 2 MB parts. For example, a 25 MB file is sent as 13
            // parts.
            transferConfig.DivisionForUpload = 10 * 1024 * 1024; // 设置大于10MB采用分块上传
            transferConfig.SliceSizeForUpload = 2 * 1024 * 1024; // 设置默认分块上传的块大小为2MB

            //初始化 TransferManager
            TransferManager transferManager = new TransferManager(_cos_xml, transferConfig);
            //上传对象
            COSXMLUploadTask uploadTask = new COSXMLUploadTask(DATA_BUCKET, cos_path);
            uploadTask.SetSrcPath(src_path);
            uploadTask.progressCallback = delegate (long completed, long total) {
                // Progress is mapped onto 80–100%. When half the bytes are done, it prints 80 +
                // 10, which is 90%.
                Console.Write(string.Format("\r处理进度完成{0:##}%", 80 + (completed * 20.0) / total));
            };
            COSXMLUploadTask.UploadTaskResult result = await transferManager.UploadAsync(uploadTask);
            if (!result.IsSuccessful())
            {
                Console.WriteLine(result.httpMessage);
                // A failed upload prints the HTTP message and throws. RunData3d turns that into
                // false.
                throw new System.Net.WebException("data3d失败");
            }
            string eTag = result.eTag;
        }
        /// <summary>
        /// 上传模型三维数据
        /// </summary>
        /// <param name="data_path">本地文件路径</param>
        /// <param name="model_id">模型id</param>
        public static bool RunData3d(string data_path, string model_id)
        {
            string user_id = CalvilorConfig.UserId;
            if (string.IsNullOrEmpty(user_id))
            {
                Console.WriteLine("未登录或登录信息已过期");
                return false;
            }
            // The object key is su_export/<user>/<model>/data3d.bin, so a later upload for the
            // same model replaces the earlier one.
            string cos_path = "su_export/" + user_id + "/" + model_id + "/data3d.bin";
            try
            {
                TransferUploadObjectModel executor = new TransferUploadObjectModel();
                // Wait blocks until the upload finishes. A failure arrives as an
                // AggregateException and is caught below.
                executor.TransferUploadFile(data_path, cos_path).Wait();
                Console.WriteLine();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine();
                Console.WriteLine("CosException: " + ex?.ToString());
                return false;
            }
        }


    }
}
