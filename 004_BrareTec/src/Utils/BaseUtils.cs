/*
 * Reports the executing assembly's version as text, such as 1.2.0.0.
 */
using System.Reflection;

namespace BrareTec.Utils
{
    class BaseUtils
    {
        public static string GetPluginVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
