using System;
using System.IO;

namespace CALVILOR.EntityClass
{
    /// <summary>
    /// What is kept about a parsed model in its model_info file.
    /// </summary>
    [Serializable]
    public class CalvilorModelInfo
    {
        /// <summary>
        /// Version of the exported data's structure; a model parsed under another one is parsed again.
        /// </summary>
        public static string StructVersion = "1.0.0";

        public string ModelId { get; set; }
        public string FileName { get; set; }
        public string ModelPath { get; set; }
        public DateTime ModifyTime { get; set; }
        public string VersionNumber { get; set; }
        /// <summary>
        /// modelVersion that the server returned for the last upload.
        /// </summary>
        public int? versionDB { get; set; }

        public CalvilorModelInfo(string model_path)
        {
            ModelPath = model_path;
            FileName = Path.GetFileName(model_path);
            ModelId = Guid.NewGuid().ToString("N");
            VersionNumber = StructVersion;
        }

        public DateTime GetModelModifyTime()
        {
            return File.GetLastWriteTime(ModelPath);
        }

        public void UpdateModifyTime()
        {
            ModifyTime = GetModelModifyTime();
        }
    }
}
