/*
 * Builds every server address once, when the type loads, from CALVILOR_API or the built-in
 * default. Each HTTP path and the web socket address shares that one base.
 */
using System;

namespace BrareTec.Utils
{
    class CalvilorUrl
    {
        /// <summary>
        /// Scheme, host and port of the server.
        /// </summary>
        public static readonly string API = Environment.GetEnvironmentVariable("CALVILOR_API") ?? "https://api.vendor.example";

        public static readonly string TMP_KEY_DATA_URL = API + "/api/cos/tmpkey/data";
        public static readonly string TMP_KEY_RESOURCE_URL = API + "/api/cos/tmpkey/resource";
        /// <summary>
        /// EXPORT_MODEL_UPLOAD_URL and MODEL_EXPORT_URL are the same address.
        /// </summary>
        public static readonly string EXPORT_MODEL_UPLOAD_URL = API + "/api/export/model";
        public static readonly string MODEL_EXPORT_URL = API + "/api/export/model";
        public static readonly string MODEL_CONFIG_UPLOAD_URL = API + "/api/export/model/config";
        public static readonly string DRAWING_UPLOAD_URL = API + "/api/export/drawing";
        /// <summary>
        /// DRAWING_QUERY_URL and CHECK_DATA_VERSION_URL end in a slash, so an id is appended
        /// straight after it.
        /// </summary>
        public static readonly string DRAWING_QUERY_URL = API + "/api/export/drawing/";
        public static readonly string RESOURCE_UPLOAD_URL = API + "/api/resource";
        public static readonly string CHECK_DATA_VERSION_URL = API + "/api/export/data/version/";
    }

    /// <summary>
    /// Only the first four characters of the base are cut off, so the base has to start with http
    /// for the result to start with ws or wss.
    /// </summary>
    class CalvilorWS
    {
        /// <summary>
        /// The server's address with ws or wss in place of http or https.
        /// </summary>
        public static readonly string EXPORT_URL = "ws" + CalvilorUrl.API.Substring("http".Length) + "/ws/export";
    }
}
