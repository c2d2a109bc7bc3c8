/*
 * Appends timestamped lines to a daily file, named error- plus the yyyyMMdd date plus .log, in the
 * folder of this assembly's module. WriteLog formats the line with the local time and encodes it
 * with Encoding.Default. It then opens, appends to and closes the file under a static lock, so
 * threads in this process don't interleave records.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace RaldeNex.Util
{
    /// <summary>
    /// 日志操作
    /// </summary>
    class Log
    {
        /// <summary>
        /// 写入日志，日志保存在执行进程目录下
        /// </summary>
        /// <param name="msg">日志消息</param>
        public static void WriteLog(string msg)
        {
            string outputMsg = string.Format("{0} - {1}{2}", DateTime.Now.ToString(), msg, Environment.NewLine);
            byte[] data = Encoding.Default.GetBytes(outputMsg);

            lock (syncRoot)
            {
                using (FileStream fs = new FileStream(GetLogFilePath(), FileMode.Append, FileAccess.Write))
                {
                    fs.Write(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// 获取日志文件全路径
        /// </summary>
        /// <returns>日志保存位置</returns>
        private static string GetLogFilePath()
        {
            Type type = typeof(Log);
            // Cuts the module file name off its full path, leaving the folder with its trailing
            // separator.
            string fullPath = type.Module.FullyQualifiedName.Substring(0,
                type.Module.FullyQualifiedName.LastIndexOf(type.Module.Name));
            string fileName = "error-" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            return Path.Combine(fullPath, fileName);
        }

        private static readonly object syncRoot = new object();
    }
}
