/*
 * Sends one user action as a form-urlencoded POST of four fields to the audit server named by the
 * ServerUrl app setting, and reports whether it answered 200. Failures never reach the caller: a
 * missing setting gives false at once, and any request error is written to the error log and also
 * gives false.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using RaldeNex.Util;

namespace RaldeNex.Model
{
    /// <summary>
    /// 用户操作日志，上报审计服务器(配置项ServerUrl)
    /// </summary>
    class LogModel
    {
        public string UserID { get; set; }
        public string UserName { get; set; }
        public string ActionType { get; set; }
        public string LoginNotes { get; set; }

        /// <summary>
        /// 上报日志，服务器返回200才算成功
        /// </summary>
        public bool Log()
        {
            // Opens the .config file beside this assembly, not the host process's, and reads it
            // again on every call.
            KeyValueConfigurationElement serverUrl = ConfigurationManager.OpenExeConfiguration(typeof(LogModel).Assembly.Location).AppSettings.Settings["ServerUrl"];
            if (serverUrl == null || string.IsNullOrEmpty(serverUrl.Value))
            {
                return false;
            }
            // UrlEncode turns spaces into '+' (Sun Qi becomes Sun+Qi), and a null property becomes
            // an empty value.
            string body = "UserID=" + HttpUtility.UrlEncode(UserID) + "&UserName=" + HttpUtility.UrlEncode(UserName)
                + "&ActionType=" + HttpUtility.UrlEncode(ActionType) + "&LoginNotes=" + HttpUtility.UrlEncode(LoginNotes);
            byte[] data = Encoding.UTF8.GetBytes(body);
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl.Value);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Timeout = 10000;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                // A status outside 2xx makes GetResponse throw into the catch below; a 2xx other
                // than 200 returns false here.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception e)
            {
                Util.Log.WriteLog(e.ToString());
                return false;
            }
        }
    }
}
