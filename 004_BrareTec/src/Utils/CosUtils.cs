using COSXML;

namespace BrareTec.Utils
{
    class CosUtils
    {
        public const string DATA_BUCKET = "calvilor-data";
        private const string REGION = "ap-shanghai";

        /// <summary>
        /// Builds the COS client from a temporary key that the server hands out for key_type.
        /// </summary>
        protected CosXml init(CosTmpKeyType key_type)
        {
            var result = HttpHelper.GetCosTmpKey(key_type);
            if (!result.success)
            {
                throw new AKException(result.msg);
            }
            var key = result.data;
            return new CosXml(REGION, key.tmpSecretId, key.tmpSecretKey, key.sessionToken, key.expiredTime);
        }
    }

    class CosTmpKey
    {
        public string tmpSecretId;
        public string tmpSecretKey;
        public string sessionToken;
        /// <summary>
        /// Unix seconds.
        /// </summary>
        public long expiredTime;
    }
}
