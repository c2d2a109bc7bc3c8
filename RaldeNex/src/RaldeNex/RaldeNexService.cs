/*
 * Runs as a Windows service that takes HTTPS requests on a fixed loopback prefix and answers each
 * one with a RetModel serialized as JSON. OnStart creates one CertMgr and a single listener
 * thread, and that thread handles requests one at a time, so calls made from here never overlap.
 * Reply parses the urlencoded form, chooses the reply language, and passes the URL path to Call,
 * which maps it to a CertMgr method. Every exception becomes a return code, so a reply is always
 * written.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using RaldeNex.HttpMultipartParser;
using RaldeNex.Model;
using RaldeNex.Util;

namespace RaldeNex
{
    /// <summary>
    /// 服务：监听https://127.0.0.1:21587/，逐个把网页的请求交给CertMgr
    /// </summary>
    public class RaldeNexService : ServiceBase
    {
        private static readonly string prefix = "https://127.0.0.1:21587/";
        private HttpListener listener;
        private Thread thread;
        private CertMgr certMgr;

        public RaldeNexService()
        {
            ServiceName = "RaldeNex";
        }

        /// <summary>
        /// Order matters here: CertMgr must exist before the thread that uses it starts, and the
        /// listener must be started before the thread runs, because Listen ends as soon as
        /// IsListening is false.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            certMgr = new CertMgr();
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            thread = new Thread(Listen) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Stop makes the blocked GetContext throw, which Listen treats as its exit. Join then
        /// waits for any reply still in progress before Close releases the listener.
        /// </summary>
        protected override void OnStop()
        {
            listener.Stop();
            thread.Join();
            listener.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    // Reached when GetContext fails after Stop; this is how the thread normally
                    // ends.
                    return;
                }
                try
                {
                    Reply(context);
                }
                catch (Exception e)
                {
                    // A failure while writing the reply is logged, and the loop goes on to the
                    // next request.
                    Log.WriteLog(e.ToString());
                }
            }
        }

        /// <summary>
        /// 请求：POST /路由名，表单字段为CertMgr的参数名；应答：RetModel的JSON
        /// </summary>
        private void Reply(HttpListenerContext context)
        {
            // lang starts as English, so errors raised before the form is read, such as a wrong
            // content type, are answered in English.
            LangEnum lang = LangEnum.EN;
            // Declared outside the try so that every error reply echoes whatever values were
            // already read; an error before parsing leaves them null.
            string formate = null, callBack = null;
            RetModel ret;
            try
            {
                HttpListenerRequest request = context.Request;
                // A missing Content-Type is accepted; any type other than a urlencoded form is
                // refused with ContentTypeError.
                if (request.ContentType != null && !request.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ViewException(RetCode.ContentTypeError, lang);
                }
                Dictionary<string, string> form = new ApplicationFormDataParser(request.InputStream, request.ContentEncoding).Parameters;
                form.TryGetValue("formate", out formate);
                form.TryGetValue("callBack", out callBack);
                string langName;
                // Only the exact value CN selects Chinese. A value of cn, a missing field or
                // anything else gives English.
                lang = form.TryGetValue("lang", out langName) && langName == "CN" ? LangEnum.CN : LangEnum.EN;
                // The route is the URL path with its slashes trimmed, so a request for /Sign/
                // calls Sign.
                IJSONSerializer data = Call(request.Url.AbsolutePath.Trim('/'), form, lang);
                ret = new RetModel(RetCode.Success, TipMsg.GetTipMsg(RetCode.Success, lang), data, formate, callBack);
            }
            catch (ViewException ex)
            {
                ret = new RetModel(ex.RetCode, ex.Message, ex.Data, formate, callBack);
            }
            catch (AppException ex)
            {
                ret = new RetModel(RetCode.InputError, ex.Message, (string)null, formate, callBack);
            }
            catch (Exception ex)
            {
                Log.WriteLog(ex.ToString());
                // Anything unexpected, including a FormatException from bool.Parse or Base64
                // decoding, is logged and answered with InnerError in the chosen language.
                ret = new RetModel(RetCode.InnerError, TipMsg.GetTipMsg(RetCode.InnerError, lang), (string)null, formate, callBack);
            }

            byte[] body = Encoding.UTF8.GetBytes(ret.ToJson());
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Maps a route name to one CertMgr call and passes it a new LogModel for this request.
        /// Routes that only perform an action return null as data; the others return what CertMgr
        /// gives, or a PfxInfo built from the exported bytes.
        /// </summary>
        private IJSONSerializer Call(string route, Dictionary<string, string> form, LangEnum lang)
        {
            // Arguments are evaluated left to right, so the first missing field stops the call
            // with InputError before CertMgr is reached.
            string Field(string name)
            {
                string value;
                if (!form.TryGetValue(name, out value))
                {
                    throw new ViewException(RetCode.InputError, lang);
                }
                return value;
            }

            LogModel log = new LogModel();
            UserItem user;
            switch (route)
            {
                case "ImportCert":
                    // Example: isGM=yes makes bool.Parse throw a FormatException, which Reply
                    // answers with InnerError rather than InputError.
                    certMgr.ImportCert(Convert.FromBase64String(Field("cert")), Field("userName"), Field("passwd"), Field("newPasswd"), bool.Parse(Field("isGM")), log, lang);
                    return null;
                case "GetUserItems":
                    return certMgr.GetUserItems(log, lang);
                case "GetUserItemsAIOW":
                    return certMgr.GetUserItemsAIOW(log, lang);
                case "GetHostInfo":
                    return certMgr.GetHostInfo(lang);
                case "Sign":
                    return certMgr.Sign(Field("plainText"), Field("userId"), Field("passwd"), log, lang);
                case "SignCompatible":
                    return certMgr.SignCompatible(Field("plainText"), Field("userId"), Field("passwd"), log, lang);
                case "SignAIOW":
                    return certMgr.SignAIOW(Field("plainText"), Field("userId"), Field("userName"), Field("passwd"), log, lang);
                case "SignAIOWCompatible":
                    return certMgr.SignAIOWCompatible(Field("plainText"), Field("userId"), Field("userName"), Field("passwd"), log, lang);
                case "ChangePassword":
                    certMgr.ChangePassword(Field("userId"), Field("passwd"), Field("newPasswd"), log, lang);
                    return null;
                case "ChangePasswordAIOW":
                    certMgr.ChangePasswordAIOW(Field("userId"), Field("userName"), Field("passwd"), Field("newPasswd"), log, lang);
                    return null;
                case "ExportCert":
                    byte[] pfx = certMgr.ExportCert(Field("userId"), Field("passwd"), bool.Parse(Field("isGM")), log, lang, out user);
                    // user is filled by ExportCert through its out parameter and supplies the name
                    // and id sent back with the Base64 PFX.
                    return new PfxInfo { UserID = user.UserID, Name = user.Name, Pfx = Convert.ToBase64String(pfx) };
                case "ExportCertAIOW":
                    byte[] pfxAIOW = certMgr.ExportCertAIOW(Field("userId"), Field("userName"), Field("passwd"), bool.Parse(Field("isGM")), log, lang, out user);
                    return new PfxInfo { UserID = user.UserID, Name = user.Name, Pfx = Convert.ToBase64String(pfxAIOW) };
                case "DeleteCert":
                    certMgr.DeleteCert(Field("userId"), Field("passwd"), log, lang, bool.Parse(Field("checkPwd")));
                    return null;
                case "DeleteCertAIOW":
                    certMgr.DeleteCertAIOW(Field("userId"), Field("userName"), Field("passwd"), log, lang);
                    return null;
                case "CheckPassword":
                    // The presence of a cert field, even an empty one, selects the check against
                    // uploaded bytes; otherwise the stored user named by userId is checked.
                    if (form.ContainsKey("cert"))
                    {
                        certMgr.CheckPassword(Convert.FromBase64String(Field("cert")), Field("passwd"), bool.Parse(Field("isGM")), log, lang);
                    }
                    else
                    {
                        certMgr.CheckPassword(Field("userId"), Field("passwd"), log, lang);
                    }
                    return null;
                default:
                    throw new ViewException(RetCode.InputError, lang);
            }
        }
    }
}
