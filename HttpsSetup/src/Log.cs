/*
 * Appends timestamped lines to a per-day error log in the directory of the running module.
 * GetCurrentPath supplies that directory, and WriteLog builds the line and writes it under a lock.
 */
using System;
using System.Linq;
using System.Text;

namespace HttpsSetup
{
    class Log
    {
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Cuts the module's full path at the last occurrence of its file name and keeps the
        /// trailing separator. For example, C:\app\Setup.exe with the name Setup.exe gives C:\app\.
        /// </summary>
        public static String GetCurrentPath()
        {
            Type t = typeof(Log);
            return t.Module.FullyQualifiedName.Substring(0, t.Module.FullyQualifiedName.LastIndexOf(t.Module.Name));
        }

        public static void WriteLog(string msg)
        {
            string format = "{0} - {1}{2}";
            // DateTime.Now is read here and again for the file name, so a message written across
            // midnight can carry one day's time inside the next day's file.
            string outputMsg = string.Format(format, DateTime.Now.ToString(), msg, Environment.NewLine);
            byte[] data = Encoding.Default.GetBytes(outputMsg);
            string fileName = "error-" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            string filePath = System.IO.Path.Combine(GetCurrentPath(), fileName);
            // The lock only orders writers within this process. FileMode.Append creates the file
            // when it is absent and writes at its end.
            lock (syncRoot)
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Append, System.IO.FileAccess.Write))
                {
                    fs.Write(data, 0, data.Length);
                }
            }
        }
    }
}
