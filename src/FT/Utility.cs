using System;
using System.Configuration;
using System.IO;
using System.Web.Hosting;

namespace FT.Utility
{
    public static class GenericConfigManager
    {
        /// <summary>Name of the WebAdmin database's connection string in Web.config.</summary>
        public const string WEBADMIN_CONN_STRING = "WebAdmin";
    }

    public static class ErrorLog
    {
        private static readonly object objLock = new object();

        /// <summary>Appends one line to the log file of the setting ERROR_LOG_PATH.</summary>
        public static void WriteLog(string strSource, string strTitle, string strMessage)
        {
            // The setting is read and mapped to a physical path on every call.
            string strPath = HostingEnvironment.MapPath(ConfigurationManager.AppSettings["ERROR_LOG_PATH"]);
            // The lock orders appends only within this process.
            lock (objLock)
            {
                // Title and message are joined with no separator, so the title carries its own, as
                // in "EDIS NSDL Response Exception: ".
                File.AppendAllText(strPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + strSource + " | " + strTitle + strMessage + Environment.NewLine);
            }
        }
    }
}
