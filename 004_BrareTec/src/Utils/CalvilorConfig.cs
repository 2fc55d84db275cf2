using System;

namespace BrareTec.Utils
{
    /// <summary>
    /// The signed-in user and the local mode, handed in by whatever starts BrareTec.exe.
    /// </summary>
    class CalvilorConfig
    {
        public static string Token => Environment.GetEnvironmentVariable("CALVILOR_TOKEN");
        public static string UserId => Environment.GetEnvironmentVariable("CALVILOR_USER_ID");
        /// <summary>
        /// Data is copied under LocalDataPrefix instead of uploaded.
        /// </summary>
        public static bool LocalExecute => Environment.GetEnvironmentVariable("CALVILOR_LOCAL_EXECUTE") == "true";
        public static string LocalDataPrefix => Environment.GetEnvironmentVariable("CALVILOR_LOCAL_DATA");
    }
}
