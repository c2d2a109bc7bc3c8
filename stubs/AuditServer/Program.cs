// Replacement for the audit server that RaldeNex's LogModel posts each user action to.
// Usage: AuditServer.exe <loopback address:port> <record file>
// Appends each form-urlencoded record as one line to the file and answers 200.
using System;
using System.IO;
using System.Net;
using System.Web;

namespace AuditServer
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://" + args[0] + "/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    var fields = HttpUtility.ParseQueryString(reader.ReadToEnd());
                    File.AppendAllText(args[1], string.Format("{0:s} UserID={1} UserName={2} ActionType={3} LoginNotes={4}{5}",
                        DateTime.Now, fields["UserID"], fields["UserName"], fields["ActionType"], fields["LoginNotes"], Environment.NewLine));
                }
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}
