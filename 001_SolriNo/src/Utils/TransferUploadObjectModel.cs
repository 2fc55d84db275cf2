/*
 * Uploads local files to Tencent COS under a path built from the user and the model, and for 3D
 * data also posts the model to a server and stores the version it returns. Each instance builds
 * its client through the inherited init. TransferUploadFile performs a single transfer into
 * DATA_BUCKET and throws on failure. RunData3d and RunSkp are the blocking static entry points:
 * they check the login, wait for the upload, and report errors to the console, returning false
 * instead of throwing.
 */
using COSXML;
using COSXML.Auth;
using BrareTec.Utils;
using BelvaRex;
using COSXML.Model.Object;
using System;
using System.IO;
using System.Threading.Tasks;

namespace SolriNo.Utils
{
    class TransferUploadObjectModel:CosUtils
    {
        private CosXml _cos_xml;
        public TransferUploadObjectModel()
        {
            // The client is built with the Data key type, and every upload from this instance
            // targets DATA_BUCKET.
            _cos_xml = init(BrareTec.Utils.CosTmpKeyType.Data);
        }
        public async Task TransferUploadFile(string src_path, string cos_path)
        {
            COSXML.Transfer.TransferConfig transferConfig = new COSXML.Transfer.TransferConfig();

            // Files over 10 MB go up in 2 MB parts, so a 25 MB file is sent as 13 parts; smaller
            // files go up in one request.
            transferConfig.DivisionForUpload = 10 * 1024 * 1024;
            transferConfig.SliceSizeForUpload = 2 * 1024 * 1024;

            // Each call creates a new TransferManager around the shared client.
            COSXML.Transfer.TransferManager transferManager = new COSXML.Transfer.TransferManager(_cos_xml, transferConfig);

            // 上传对象
            COSXML.Transfer.COSXMLUploadTask uploadTask = new COSXML.Transfer.COSXMLUploadTask(DATA_BUCKET, cos_path);
            uploadTask.SetSrcPath(src_path);

            COSXML.Transfer.COSXMLUploadTask.UploadTaskResult result = await transferManager.UploadAsync(uploadTask);
            Console.WriteLine();
            if(!result.IsSuccessful())
            {
                Console.WriteLine(result.httpMessage);
                throw new System.Net.WebException("data3d上传失败");
            }
            string eTag = result.eTag;
        }

        public static bool RunData3d(string data_path,string model_name,string model_id)
        {
            string user_id = CalvilorConfig.UserId;
            // A missing or empty user id means the user is not logged in, so nothing is uploaded.
            if (string.IsNullOrEmpty(user_id))
            {
                Console.WriteLine("未登录或登录信息已过期");
                return false;
            }
            // The file name is fixed, so user u1 and model m7 give the key
            // su_export/u1/m7/data3d.bin.
            string cos_path = "su_export/" + user_id+"/"+model_id+ "/data3d.bin";
            try
            {
                TransferUploadObjectModel transfer = new TransferUploadObjectModel();
                // Wait blocks the caller and wraps any failure in an AggregateException, which the
                // catch reports.
                transfer.TransferUploadFile(data_path, cos_path).Wait();
                
            }
            catch (Exception e)
            {
                System.Console.WriteLine();
                System.Console.WriteLine("CosException: " + e);
                return false;
            }
            //postData
            try
            {
                // This runs only after the upload succeeds. The server's modelVersion is written
                // back into the model_info file next to the data file.
                Result<BrareTec.Entity.ExportModelVo> model_info=HttpHelper.UploadModel(model_id,model_name);
                if (model_info.success&&model_info.data.modelVersion.HasValue)
                {
                    string _tempfile = Path.Combine(Path.GetDirectoryName(data_path), "model_info");
                    // If the file does not deserialize to CalvilorModelInfo, the cast throws and
                    // the catch returns false.
                    CALVILOR.EntityClass.CalvilorModelInfo modelInfo = (CALVILOR.EntityClass.CalvilorModelInfo)CALVILOR.CalvilorSerializer.Deserialize(_tempfile);
                    modelInfo.versionDB = model_info.data.modelVersion;
                    CALVILOR.CalvilorSerializer.Serialize(modelInfo, _tempfile);
                }
                else
                {
                    System.Console.WriteLine(model_info.msg);
                    System.Console.WriteLine(model_info.data.modelVersion);
                    System.Console.WriteLine("Can Not upload model！");
                }
                
                System.Console.WriteLine("model info posted");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                
                return false;
            }

            // Returns true once the upload and the post did not throw, even if the server refused
            // the post.
            return true;
        }

        public static bool RunSkp(string data_path, string model_name, string model_id)
        {
            string user_id = CalvilorConfig.UserId;
            if (string.IsNullOrEmpty(user_id))
            {
                Console.WriteLine("未登录或登录信息已过期");
                return false;
            }
            // Unlike RunData3d, the key keeps the caller's model_name, and no post to the server
            // follows.
            string cos_path = "su_export/" + user_id + "/" + model_id + "/" + model_name;
            try
            {
                TransferUploadObjectModel transfer = new TransferUploadObjectModel();
                transfer.TransferUploadFile(data_path, cos_path).Wait();

            }
            catch (Exception e)
            {
                System.Console.WriteLine();
                System.Console.WriteLine("CosException: " + e);
                return false;
            }
            
            return true;
        }
    }
}
