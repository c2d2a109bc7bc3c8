/*
 * Runs as a Windows service that accepts local HTTP requests for certificate operations and
 * answers each with either a text result or a file download. OnStart starts a thread that runs
 * ListenLoop, which builds the listener, the router and a second thread running AcceptRequests.
 * AcceptRequests keeps one accept outstanding at a time, and OnRequestReceived picks a handler
 * from a request header. The handlers parse either a form body or a multipart body, pass the
 * values to the router, and wrap the outcome in a ProtectionError through CreateResponse. The
 * listener, router and isRunning fields are shared by these threads, so ListenLoop must finish its
 * setup before any request is handled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace App.Security
{
    /// <summary>
    /// 证书页面HTTP服务
    /// </summary>
    public sealed partial class PageHttpService : ServiceBase
    {
        /// <summary>
        /// HTTP监听
        /// </summary>
        private HttpListener listener;

        /// <summary>
        /// 监听线程
        /// </summary>
        private Thread listenerThread;

        /// <summary>
        /// 线程工作状态
        /// </summary>
        private bool isRunning;

        #region 语句

        /// <summary>
        /// 证书请求处理
        /// </summary>
        private RouteHandler router;

        /// <summary>
        /// 根目录
        /// </summary>
        private string rootPath;

        /// <summary>
        /// 重启尝试次数
        /// </summary>
        private int retryCount = 0;

        /// <summary>
        /// 组件容器
        /// </summary>
        private System.ComponentModel.IContainer components;
        #endregion

        #region 请求键

        /// <summary>
        /// 页面名称请求头
        /// </summary>
        private static string PageNameHeader = BlobStringReader.ReadInternedString(8397);

        /// <summary>
        /// 页面查询键
        /// </summary>
        private static string PageQueryKey = BlobStringReader.ReadInternedString(8400);

        /// <summary>
        /// 方式请求头
        /// </summary>
        private static string MethodHeaderName = BlobStringReader.ReadInternedString(8403);

        /// <summary>
        /// 内容类型键
        /// </summary>
        private static string ContentTypeKey = BlobStringReader.ReadInternedString(8406);
        #endregion

        #region 构造

        /// <summary>
        /// 初始化数据
        /// </summary>
        public PageHttpService()
        {
            // ListenLoop adds one to this counter on each failed setup and retries only while the
            // counter is still at most 100. If the stored starting value is already 100 or more,
            // the first failure ends the retries.
            retryCount = BlobReader.ReadInt32(3980);
        }
        #endregion

        #region 服务处理
        /// <summary>
        /// 启动服务
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            // Any exception during startup is caught here, so OnStart returns whether or not the
            // worker thread was created.
            try
            {
                // RequestAdditionalTime asks the Service Control Manager to wait the given number
                // of milliseconds before it treats the start as timed out. The amount comes from a
                // stored value.
                RequestAdditionalTime(BlobReader.ReadInt32(3632));
                // The event log entry type is a stored integer cast to EventLogEntryType, so it
                // must match one of that enum's defined values.
                EventLog.WriteEntry(BlobStringReader.ReadInternedString(7363), BlobStringReader.ReadInternedString(7378), (EventLogEntryType)BlobReader.ReadInt32(3636));
                // START A NEW THREAD, WHERE WE WILL BE LISTENING FOR HTTP REQUESTS.
                Thread localThread = new Thread(ListenLoop);
                // Listener setup runs on its own thread, so OnStart returns quickly even when
                // ListenLoop sleeps between retries.
                localThread.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        protected override void OnStop()
        {
            // Errors while stopping are swallowed, so OnStop always returns and the service can
            // finish stopping.
            try
            {
                //
                // TELL THE 'WHILE' LOOP TO STOP, SO THAT WE CAN EXIT THE THREAD GRACCEFULLY.
                //	
                isRunning = false;
                // The listener field is set as the first step of ListenLoop, so it stays null only
                // if setup never began. In that case there is nothing to stop.
                if (listener != null)
                {
                    // STOP THE HTTP LISTENER...
                    listener.Stop();
                    listenerThread.Abort();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 启动监听
        /// </summary>
        private void ListenLoop()
        {
            try
            {
                // Each attempt builds a new HttpListener, so a retry replaces the listener left
                // over from a failed attempt instead of reusing it.
                listener = new HttpListener();
                // The URL prefix comes from a stored string. HttpListener only receives requests
                // whose URL matches a registered prefix.
                listener.Prefixes.Add(BlobStringReader.ReadInternedString(7387));
                // When this is true, errors from writing to a client that has already disconnected
                // do not throw from the response stream.
                listener.IgnoreWriteExceptions = BlobReader.ReadInt32(3644) != 0;
                listenerThread = new Thread(AcceptRequests);
                // A background thread does not keep the process alive after all foreground threads
                // have ended.
                listenerThread.IsBackground = BlobReader.ReadInt32(3648) != 0;
                // The flag must be true before the accept thread starts, or the while loop in
                // AcceptRequests would see false and exit at once.
                isRunning = true;
                // The router is created before listener.Start, so no request callback can run
                // while the field is still null.
                router = new RouteHandler();
                // Start throws HttpListenerException if the prefix cannot be bound, for example
                // when access is denied. That exception reaches the retry logic below.
                listener.Start();
                listenerThread.Start();
            }
            catch (Exception ex)
            {
                // The failure message is written through SecureFileWriter before any retry is
                // tried.
                SecureFileWriter.WriteProtectedFile(ex.Message);
                retryCount = retryCount + 1;
                if (retryCount <= 100)
                {
                    // The TimeSpan constructor takes ticks of 100 ns, so the delay is retryCount ×
                    // 20 ms. For example, a count of 3 gives 600000 ticks, or 60 ms, and a count
                    // of 100 gives 2 s. Starting from 0, all 100 retries together wait about 101
                    // s.
                    TimeSpan ts = new System.TimeSpan(retryCount * 200000L);
                    Thread.Sleep(ts);
                    // Each retry is a nested call on the same thread, so up to 100 ListenLoop
                    // frames can be on the stack before the counter passes the limit.
                    ListenLoop();
                }
            }
           
        }

        /// <summary>
        /// 开始监听
        /// </summary>
        private void AcceptRequests()
        {
            try
            {
                // isRunning is checked once per accept, so after OnStop clears it the loop ends
                // only when the current wait returns.
                while (isRunning)
                {
                    // The listener is passed as the async state, so the callback receives the same
                    // instance this accept was started on.
                    IAsyncResult ar = listener.BeginGetContext(OnRequestReceived, listener);
                    // Blocking here until the accept completes keeps only one BeginGetContext
                    // pending at a time. The request itself is handled in OnRequestReceived on the
                    // callback thread, so the next accept can begin while earlier requests are
                    // still being processed.
                    bool rs = ar.AsyncWaitHandle.WaitOne();
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as BeginGetContext throwing after the listener has been
                // stopped or closed, is logged and ends this loop and its thread.
                SecureFileWriter.WriteProtectedFile(ex.Message);
            }
        }

        /// <summary>
        /// 监听数据
        /// </summary>
        /// <param name="result">HTTP异步用到的TTP链接</param>
        private void OnRequestReceived(IAsyncResult result)
        {
            // The listener is taken from AsyncState rather than from the field, so a retry in
            // ListenLoop that replaces the field does not affect requests already accepted.
            HttpListener listerner = (HttpListener)result.AsyncState;
            HttpListenerContext context;
            try
            {
                context = listerner.EndGetContext(result);
            }
            catch (Exception ex)
            {
                // Stop ends a pending BeginGetContext with an exception, which must not leave this
                // thread-pool callback.
                SecureFileWriter.WriteProtectedFile(ex.Message);
                return;
            }
            SignedMessageBase message = null;
            // This is the default content type for text results. The file-download branches
            // replace it further down.
            string contentType = BlobStringReader.ReadInternedString(7436);
            // Each successful branch sets either output or buffer. Both catch blocks set output,
            // so a text reply always has a result.
            ProtectionError output = null;
            Byte[] buffer = new Byte[0];
            // This is true only for the export-file and backup branches, which return raw bytes
            // that are sent as a download instead of the result text.
            bool useSotyle = false;
            HttpListenerResponse response = context.Response;
            DateTime requestTime = DateTime.Now;
            // GET THE HTTPREQUEST OBJECT SENT FROM THE CLIENT.
            try
            {
                HttpListenerRequest httpRequest = context.Request;
                bool clientIsSSl = false;
                // A request that fails validation becomes a ResolutionException carrying its stage
                // and operating mode. The catch below turns it into an error reply. The out flag
                // tells the handlers whether the client connection uses SSL.
                if (!ValidateRequest(httpRequest, out clientIsSSl))
                {
                    // The stage is a stored integer cast to the Stage enum, as with every Stage
                    // and OperatingMode value in this class.
                    throw new ResolutionException((Stage)BlobReader.ReadInt32(3768), GetOperatingMode(httpRequest));
                }
                // The == comparisons below are ordinal and case-sensitive. A missing header gives
                // null, which matches no branch and falls through to the final else.
                string pageName = httpRequest.Headers[PageNameHeader];
                if (pageName == BlobStringReader.ReadInternedString(7499))
                {
                    // Only the import, export, backup and install handlers receive the SSL flag,
                    // and they pass it on to the router.
                    output = ImportCertificate(context, clientIsSSl);
                }
                else if (pageName == BlobStringReader.ReadInternedString(7512))
                {
                    output = GetCertificateInfo(context);
                }
                else if (pageName == BlobStringReader.ReadInternedString(7521))
                {
                    output = GetCertificateList(context);
                }
                else if (pageName == BlobStringReader.ReadInternedString(7538))
                {
                    output = GetHostReport(context);
                }
                else if (pageName == BlobStringReader.ReadInternedString(7555))
                {
                    // This page name and the next one both call SetCertificateState. They differ
                    // only in the boolean read from storage.
                    output = SetCertificateState(context, BlobReader.ReadInt32(3748) != 0);
                }
                else if (pageName == BlobStringReader.ReadInternedString(7564))
                {
                    output = SetCertificateState(context, BlobReader.ReadInt32(3752) != 0);
                }
                else if (pageName == BlobStringReader.ReadInternedString(7575))
                {
                    output = Sign(context);
                }
                else if (pageName == BlobStringReader.ReadInternedString(7592))
                {
                    // The file data comes back as bytes, and the certificate details come back
                    // through message. The file name in message is used later in a response
                    // header.
                    buffer = ExportCertificate(context, clientIsSSl, out message);
                    // The flag is set only after the call returns, so if export throws, useSotyle
                    // stays false and the error is sent as text through output.
                    useSotyle = true;
                }
                else if (pageName == BlobStringReader.ReadInternedString(7605))
                {
                    buffer = BackupCertificate(context, clientIsSSl, out message);
                    useSotyle = true;
                }
                else if (pageName == BlobStringReader.ReadInternedString(7626))
                {
                    // This overload returns the same export as a base64 text result instead of a
                    // download.
                    output = ExportCertificate(context, clientIsSSl);
                }
                else if (pageName == BlobStringReader.ReadInternedString(7641))
                {
                    output = UpdatePassword(context);
                }
                else if (pageName == BlobStringReader.ReadInternedString(7654))
                {
                    output = UnlockPassword(context);
                }
                else if (pageName == BlobStringReader.ReadInternedString(7675))
                {
                    output = RemoveCertificate(context);
                }
                else if (pageName == BlobStringReader.ReadInternedString(7688))
                {
                    output = VerifyCertificate(context);
                }
                else if (pageName == BlobStringReader.ReadInternedString(7709))
                {
                    output = InstallCertificate(context, clientIsSSl);
                }
                else
                {
                    // An unknown page name gets a fixed stage with no operating mode.
                    throw new ResolutionException((Stage)BlobReader.ReadInt32(3764));
                }
            }
            catch (ResolutionException ex)
            {
                // A ResolutionException keeps its own stage, message and detail in the reply.
                output = CreateResponse(context.Request, ex);
            }
            catch (Exception ex)
            {
                // Any other exception is logged and mapped to one generic stage, so its message is
                // not put into the reply.
                SecureFileWriter.WriteProtectedFile(ex.Message);
                output = CreateResponse(context.Request, (Stage)BlobReader.ReadInt32(3772), GetOperatingMode(context.Request), null);
            }
            if (useSotyle)
            {
                // The header value is built from a stored prefix, the certificate's file name and
                // a stored suffix.
                response.AddHeader(BlobStringReader.ReadInternedString(7726), string.Concat(BlobStringReader.ReadInternedString(7765), message.FileName, BlobStringReader.ReadInternedString(7806)));
                contentType = BlobStringReader.ReadInternedString(7815);
            }
            else
            {
                // The callback header is decoded with the same helper CreateResponse uses. When it
                // is present, the content type is cleared, so ContentType is set to an empty
                // string below.
                string callback = GetDecodedHeader(context.Request, BlobStringReader.ReadInternedString(7864));
                if (!string.IsNullOrEmpty(callback))
                {
                    contentType = "";
                }
                // The reply body is the UTF-8 encoding of the result's text, so ContentLength64
                // counts bytes, not characters.
                buffer = Encoding.UTF8.GetBytes(output.GetText());
            }
            string origin = context.Request.QueryString[BlobStringReader.ReadInternedString(7879)];
            if (string.IsNullOrEmpty(origin))
            {
                if (context.Request.UrlReferrer != null)
                {
                    origin = string.Concat(context.Request.UrlReferrer.Scheme, BlobStringReader.ReadInternedString(7892), context.Request.UrlReferrer.Authority);
                }
            }
            if (!string.IsNullOrEmpty(origin))
            {
                // The origin is echoed back in a response header only if it matches one of six
                // stored patterns: two prefixes, two suffixes and two exact values. Any other
                // origin gets no such header.
                if (origin.StartsWith(BlobStringReader.ReadInternedString(7899))
                    || origin.StartsWith(BlobStringReader.ReadInternedString(7926))
                    || origin.EndsWith(BlobStringReader.ReadInternedString(7951))
                    || origin.EndsWith(BlobStringReader.ReadInternedString(7970))
                    || origin.Equals(BlobStringReader.ReadInternedString(7989))
                    || origin.Equals(BlobStringReader.ReadInternedString(8010)))
                {
                    response.AddHeader(BlobStringReader.ReadInternedString(8033), origin);
                }
            }
            // HttpListenerResponse needs the length before the first write, because writing sends
            // the headers. Setting it afterwards would throw.
            response.ContentLength64 = buffer.Length;
            response.ContentEncoding = Encoding.UTF8;
            response.ContentType = contentType;
            // RESPOND TO THE CLIENT.
            try
            {
                // Closing the output stream completes the response. A failure from a disconnected
                // client is ignored, so it never leaves the callback.
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.OutputStream.Close();
            }
            catch
            {
            }
        }
        #endregion

        #region 请求辅助

        /// <summary>
        /// 获取请求方式
        /// </summary>
        /// <param name="request">HTTP请求</param>
        /// <returns>请求方式</returns>
        private OperatingMode GetOperatingMode(HttpListenerRequest request)
        {
            // A missing header is treated as an empty string, so ToLower and Contains never run on
            // null.
            string method = request.Headers[MethodHeaderName];
            method = string.IsNullOrEmpty(method) ? string.Empty : method.ToLower();
            // The match is a case-insensitive substring test, so any header value containing the
            // stored text selects the first mode. Every other value gets the second mode.
            if (method.ToLower().Contains(BlobStringReader.ReadInternedString(8093)))
            {
                return (OperatingMode)BlobReader.ReadInt32(3796);
            }
            return (OperatingMode)BlobReader.ReadInt32(3800);
        }

        /// <summary>
        /// 获取解码后的请求头
        /// </summary>
        /// <param name="request">HTTP请求</param>
        /// <param name="name">请求头名称</param>
        /// <returns>请求头的值</returns>
        private string GetDecodedHeader(HttpListenerRequest request, string name)
        {
            // Null and empty values are returned unchanged, and only non-empty values go through
            // HeaderCodec.Decode.
            string value = request.Headers[name];
            if (!string.IsNullOrEmpty(value))
            {
                return HeaderCodec.Decode(value);
            }
            return value;
        }

        /// <summary>
        /// 根据异常生成返回结果
        /// </summary>
        private ProtectionError CreateResponse(HttpListenerRequest request, ResolutionException ex)
        {
            // The request id and callback are copied into every reply, so the caller can match the
            // result to its request.
            string requestId = GetDecodedHeader(request, BlobStringReader.ReadInternedString(8098));
            string callback = GetDecodedHeader(request, BlobStringReader.ReadInternedString(7864));
            return new ProtectionError(ex.Stage, ex.Message, ex.Detail, callback, requestId);
        }

        /// <summary>
        /// 生成返回结果
        /// </summary>
        private ProtectionError CreateResponse(HttpListenerRequest request, Stage stage, OperatingMode mode, ITextSource source)
        {
            string requestId = GetDecodedHeader(request, BlobStringReader.ReadInternedString(8098));
            string callback = GetDecodedHeader(request, BlobStringReader.ReadInternedString(7864));
            // The reply text is looked up by both stage and mode, so the same stage can produce
            // different text depending on the method header.
            string text = StringTable.GetString(stage, mode);
            return new ProtectionError(stage, text, source, callback, requestId);
        }

        /// <summary>
        /// 是否为表单请求
        /// </summary>
        private static bool IsFormRequest(HttpListenerRequest request)
        {
            // A missing content type counts as a form request. Handlers test this before
            // IsMultipartRequest, so that method never sees a null ContentType.
            return string.IsNullOrEmpty(request.ContentType) || request.ContentType.ToLower().Contains(BlobStringReader.ReadInternedString(8115));
        }

        /// <summary>
        /// 是否为多部分请求
        /// </summary>
        private static bool IsMultipartRequest(HttpListenerRequest request)
        {
            // This is a case-insensitive substring test on the content type, so parameters after
            // the media type do not stop the match.
            return request.ContentType.ToLower().Contains(BlobStringReader.ReadInternedString(8267));
        }

        /// <summary>
        /// 读取上传的文件内容
        /// </summary>
        private static byte[] ReadPart(MultipartFormPart part, int chunkSize)
        {
            // This copies the part's data stream into memory in pieces of chunkSize until Read
            // returns 0. For example, a 10000-byte file with a chunk size of 4096 is read as 4096,
            // 4096 and 1808 bytes. A chunk size of 0 reads nothing and returns an empty array.
            using (MemoryStream stream = new MemoryStream())
            {
                int read = 0;
                byte[] chunk = new byte[chunkSize];
                while ((read = part.Data.Read(chunk, 0, chunk.Length)) > 0)
                {
                    stream.Write(chunk, 0, read);
                }
                stream.Flush();
                return stream.ToArray();
            }
        }
        #endregion

        #region 证书操作

        /// <summary>
        /// 导入证书
        /// </summary>
        private ProtectionError ImportCertificate(HttpListenerContext context, bool clientIsSSl)
        {
            HttpListenerRequest request = context.Request;
            OperatingMode mode = GetOperatingMode(request);
            // The status object carries the client address and root path into the router. Handlers
            // that take an uploaded file add more details to it.
            StatusReporter status = new StatusReporter { ClientAddress = request.UserHostAddress, RootPath = rootPath };
            string password, alias, newPassword, confirmPassword;
            byte[] data;
            if (IsFormRequest(request))
            {
                // Form fields are parsed from the body using the request's declared encoding. The
                // body can be read only once, so each handler parses it a single time.
                ParameterParser parser = new ParameterParser(request.InputStream, request.ContentEncoding);
                password = parser.Parameters[BlobStringReader.ReadInternedString(8182)];
                alias = parser.Parameters[BlobStringReader.ReadInternedString(8199)];
                newPassword = parser.Parameters[BlobStringReader.ReadInternedString(8216)];
                confirmPassword = parser.Parameters[BlobStringReader.ReadInternedString(8235)];
                string fileData = parser.Parameters[BlobStringReader.ReadInternedString(8258)];
                // In the form branch, the file must arrive as a base64 text field. If it is
                // missing or empty, the import is rejected before any decoding.
                if (string.IsNullOrEmpty(fileData))
                {
                    throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3804), mode));
                }
                try
                {
                    // Convert.FromBase64String throws FormatException on bad input. The catch
                    // reports this with a different stage than a missing field.
                    data = Convert.FromBase64String(fileData);
                }
                catch
                {
                    throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3808), mode));
                }
            }
            else if (IsMultipartRequest(request))
            {
                MultipartParser parser = new MultipartParser(request.InputStream);
                // Multipart parameter values are objects and are converted with ToString.
                password = parser.Parameters[BlobStringReader.ReadInternedString(8182)].ToString();
                alias = parser.Parameters[BlobStringReader.ReadInternedString(8199)].ToString();
                newPassword = parser.Parameters[BlobStringReader.ReadInternedString(8216)].ToString();
                confirmPassword = parser.Parameters[BlobStringReader.ReadInternedString(8235)].ToString();
                List<MultipartFormPart> files = parser.Files;
                // The file part is chosen by field name, and Find returns the first part with that
                // name if there are several.
                MultipartFormPart part = files.Find(p => p.Name == BlobStringReader.ReadInternedString(8258));
                if (part == null)
                {
                    throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3812), mode));
                }
                // The file bytes are read in chunks whose size comes from storage.
                data = ReadPart(part, BlobReader.ReadInt32(3820));
            }
            else
            {
                // Only form and multipart bodies are supported. Any other content type is rejected
                // with its own stage.
                throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3836), mode));
            }
            // string != compares by value, so "abc" and "abc " do not match. If both values are
            // null, the check passes.
            if (confirmPassword != newPassword)
            {
                throw new ResolutionException((Stage)BlobReader.ReadInt32(3840), mode);
            }
            // The import always goes to the shared certificate store path, which is set on the
            // status just before the router call.
            status.StorePath = AppPaths.CertificateStore;
            // Failures inside the router throw and travel back to OnRequestReceived, so the
            // success reply below is built only after the import completes.
            router.ImportCertificate(data, alias, password, newPassword, clientIsSSl, status, mode);
            return CreateResponse(request, (Stage)BlobReader.ReadInt32(3844), mode, null);
        }

        /// <summary>
        /// 获取证书列表
        /// </summary>
        private ProtectionError GetCertificateList(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            OperatingMode mode = GetOperatingMode(request);
            // The returned list becomes the source of the reply text, alongside the success stage.
            SerializableList<SignedMessageBase> list = router.GetCertificateList(null, mode);
            return CreateResponse(request, (Stage)BlobReader.ReadInt32(3856), mode, list);
        }

        /// <summary>
        /// 获取主机信息
        /// </summary>
        private ProtectionError GetHostReport(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            OperatingMode mode = GetOperatingMode(request);
            // The host report is returned as the reply source. Sign also reuses it as default
            // content.
            HostReport report = router.GetHostReport(mode);
            return CreateResponse(request, (Stage)BlobReader.ReadInt32(3860), mode, report);
        }

        /// <summary>
        /// 签名
        /// </summary>
        private ProtectionError Sign(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            OperatingMode mode = GetOperatingMode(request);
            StatusReporter status = new StatusReporter { ClientAddress = request.UserHostAddress, RootPath = rootPath };
            string certificateId, alias, password, content;
            if (IsFormRequest(request))
            {
                ParameterParser parser = new ParameterParser(request.InputStream, request.ContentEncoding);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)];
                alias = parser.Parameters[BlobStringReader.ReadInternedString(8199)];
                password = parser.Parameters[BlobStringReader.ReadInternedString(8182)];
                // Content is optional: a missing key gives an empty string instead of a lookup
                // failure.
                content = parser.Parameters.ContainsKey(BlobStringReader.ReadInternedString(8331)) ? parser.Parameters[BlobStringReader.ReadInternedString(8331)] : string.Empty;
            }
            else if (IsMultipartRequest(request))
            {
                MultipartParser parser = new MultipartParser(request.InputStream);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)].ToString();
                alias = parser.Parameters[BlobStringReader.ReadInternedString(8199)].ToString();
                password = parser.Parameters[BlobStringReader.ReadInternedString(8182)].ToString();
                content = parser.Parameters.ContainsKey(BlobStringReader.ReadInternedString(8331)) ? parser.Parameters[BlobStringReader.ReadInternedString(8331)].ToString() : string.Empty;
            }
            else
            {
                throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3888), mode));
            }
            if (string.IsNullOrEmpty(content))
            {
                // When no content is given, the text of the current host report is signed instead.
                content = router.GetHostReport(mode).GetText();
            }
            // The signing result is passed as the reply source, so its text becomes part of the
            // response.
            SignRequest signResult = router.Sign(content, certificateId, alias, password, status, mode);
            return CreateResponse(request, (Stage)BlobReader.ReadInt32(3892), mode, signResult);
        }

        /// <summary>
        /// 修改证书密码
        /// </summary>
        private ProtectionError UpdatePassword(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            OperatingMode mode = GetOperatingMode(request);
            StatusReporter status = new StatusReporter { ClientAddress = request.UserHostAddress, RootPath = rootPath };
            string certificateId, password, newPassword, confirmPassword;
            if (IsFormRequest(request))
            {
                ParameterParser parser = new ParameterParser(request.InputStream, request.ContentEncoding);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)];
                password = parser.Parameters[BlobStringReader.ReadInternedString(8182)];
                newPassword = parser.Parameters[BlobStringReader.ReadInternedString(8216)];
                confirmPassword = parser.Parameters[BlobStringReader.ReadInternedString(8235)];
            }
            else if (IsMultipartRequest(request))
            {
                MultipartParser parser = new MultipartParser(request.InputStream);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)].ToString();
                password = parser.Parameters[BlobStringReader.ReadInternedString(8182)].ToString();
                newPassword = parser.Parameters[BlobStringReader.ReadInternedString(8216)].ToString();
                confirmPassword = parser.Parameters[BlobStringReader.ReadInternedString(8235)].ToString();
            }
            else
            {
                throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3896), mode));
            }
            // A mismatch here throws DecodeException, while ImportCertificate throws
            // ResolutionException for the same check.
            if (confirmPassword != newPassword)
            {
                throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3900), mode));
            }
            // The certificate id, current password and new password go to the router. The router's
            // own failures propagate as exceptions.
            router.ChangePassword(certificateId, password, newPassword, status, mode);
            return CreateResponse(request, (Stage)BlobReader.ReadInt32(3904), mode, null);
        }

        /// <summary>
        /// 重置证书密码
        /// </summary>
        private ProtectionError UnlockPassword(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            OperatingMode mode = GetOperatingMode(request);
            StatusReporter status = new StatusReporter { ClientAddress = request.UserHostAddress, RootPath = rootPath };
            string certificateId, alias, password, newPassword, confirmPassword;
            if (IsFormRequest(request))
            {
                ParameterParser parser = new ParameterParser(request.InputStream, request.ContentEncoding);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)];
                alias = parser.Parameters[BlobStringReader.ReadInternedString(8199)];
                password = parser.Parameters[BlobStringReader.ReadInternedString(8182)];
                newPassword = parser.Parameters[BlobStringReader.ReadInternedString(8216)];
                confirmPassword = parser.Parameters[BlobStringReader.ReadInternedString(8235)];
            }
            else if (IsMultipartRequest(request))
            {
                MultipartParser parser = new MultipartParser(request.InputStream);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)].ToString();
                alias = parser.Parameters[BlobStringReader.ReadInternedString(8199)].ToString();
                password = parser.Parameters[BlobStringReader.ReadInternedString(8182)].ToString();
                newPassword = parser.Parameters[BlobStringReader.ReadInternedString(8216)].ToString();
                confirmPassword = parser.Parameters[BlobStringReader.ReadInternedString(8235)].ToString();
            }
            else
            {
                throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3908), mode));
            }
            if (confirmPassword != newPassword)
            {
                throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3912), mode));
            }
            // Unlike UpdatePassword, the reset also passes the alias to the router.
            router.ResetPassword(certificateId, alias, password, newPassword, status, mode);
            return CreateResponse(request, (Stage)BlobReader.ReadInt32(3916), mode, null);
        }

        /// <summary>
        /// 导出证书文件
        /// </summary>
        private byte[] ExportCertificate(HttpListenerContext context, bool clientIsSSl, out SignedMessageBase message)
        {
            HttpListenerRequest request = context.Request;
            OperatingMode mode = GetOperatingMode(request);
            StatusReporter status = new StatusReporter { ClientAddress = request.UserHostAddress, RootPath = rootPath };
            string certificateId, password;
            if (IsFormRequest(request))
            {
                ParameterParser parser = new ParameterParser(request.InputStream, request.ContentEncoding);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)];
                password = parser.Parameters[BlobStringReader.ReadInternedString(8182)];
            }
            else if (IsMultipartRequest(request))
            {
                MultipartParser parser = new MultipartParser(request.InputStream);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)].ToString();
                password = parser.Parameters[BlobStringReader.ReadInternedString(8182)].ToString();
            }
            else
            {
                throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3920), mode));
            }
            // The router fills message with the certificate's details. OnRequestReceived uses its
            // FileName for the download header.
            return router.ExportCertificate(certificateId, password, clientIsSSl, status, mode, out message);
        }

        /// <summary>
        /// 导出证书内容
        /// </summary>
        private ProtectionError ExportCertificate(HttpListenerContext context, bool clientIsSSl)
        {
            HttpListenerRequest request = context.Request;
            OperatingMode mode = GetOperatingMode(request);
            SignedMessageBase message = null;
            // This reuses the byte-returning overload, so the request body is parsed only once,
            // inside that call.
            byte[] data = ExportCertificate(context, clientIsSSl, out message);
            // The bytes are base64-encoded and packaged with the certificate's serial number, file
            // name and IsGm flag, so the export can be sent as text.
            PfxRequest pfx = new PfxRequest
            {
                IsGm = message.IsGm,
                SerialNumber = message.SerialNumber,
                Content = Convert.ToBase64String(data),
                FileName = message.FileName
            };
            return CreateResponse(request, (Stage)BlobReader.ReadInt32(3924), mode, pfx);
        }

        /// <summary>
        /// 备份证书文件
        /// </summary>
        private byte[] BackupCertificate(HttpListenerContext context, bool clientIsSSl, out SignedMessageBase message)
        {
            HttpListenerRequest request = context.Request;
            OperatingMode mode = GetOperatingMode(request);
            StatusReporter status = new StatusReporter { ClientAddress = request.UserHostAddress, RootPath = rootPath };
            string certificateId, alias, password;
            if (IsFormRequest(request))
            {
                ParameterParser parser = new ParameterParser(request.InputStream, request.ContentEncoding);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)];
                alias = parser.Parameters[BlobStringReader.ReadInternedString(8199)];
                password = parser.Parameters[BlobStringReader.ReadInternedString(8182)];
            }
            else if (IsMultipartRequest(request))
            {
                MultipartParser parser = new MultipartParser(request.InputStream);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)].ToString();
                alias = parser.Parameters[BlobStringReader.ReadInternedString(8199)].ToString();
                password = parser.Parameters[BlobStringReader.ReadInternedString(8182)].ToString();
            }
            else
            {
                throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3928), mode));
            }
            // A backup needs the alias in addition to the id and password that an export needs.
            return router.BackupCertificate(certificateId, alias, password, clientIsSSl, status, mode, out message);
        }

        /// <summary>
        /// 删除证书
        /// </summary>
        private ProtectionError RemoveCertificate(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            OperatingMode mode = GetOperatingMode(request);
            StatusReporter status = new StatusReporter { ClientAddress = request.UserHostAddress, RootPath = rootPath };
            string certificateId, password, flag;
            flag = "";
            if (IsFormRequest(request))
            {
                ParameterParser parser = new ParameterParser(request.InputStream, request.ContentEncoding);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)];
                // The password is optional and becomes null when its key is absent.
                password = parser.Parameters.ContainsKey(BlobStringReader.ReadInternedString(8182)) ? parser.Parameters[BlobStringReader.ReadInternedString(8182)] : null;
                // The flag is read from the same field name used for the confirmation password in
                // other handlers.
                flag = parser.Parameters[BlobStringReader.ReadInternedString(8235)];
            }
            else if (IsMultipartRequest(request))
            {
                MultipartParser parser = new MultipartParser(request.InputStream);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)].ToString();
                password = parser.Parameters.ContainsKey(BlobStringReader.ReadInternedString(8182)) ? parser.Parameters[BlobStringReader.ReadInternedString(8182)].ToString() : null;
                flag = parser.Parameters[BlobStringReader.ReadInternedString(8235)].ToString();
            }
            else
            {
                throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3932), mode));
            }
            // The final argument is true only when the flag exactly equals a stored string. Any
            // other value, including a missing one, gives false.
            router.RemoveCertificate(certificateId, password, status, mode, flag == BlobStringReader.ReadInternedString(3655));
            return CreateResponse(request, (Stage)BlobReader.ReadInt32(3936), mode, null);
        }

        /// <summary>
        /// 校验证书
        /// </summary>
        private ProtectionError VerifyCertificate(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            OperatingMode mode = GetOperatingMode(request);
            StatusReporter status = new StatusReporter { ClientAddress = request.UserHostAddress, RootPath = rootPath };
            string certificateId, alias, password;
            if (IsFormRequest(request))
            {
                ParameterParser parser = new ParameterParser(request.InputStream, request.ContentEncoding);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)];
                alias = parser.Parameters[BlobStringReader.ReadInternedString(8199)];
                // The password is optional here too and becomes null when absent.
                password = parser.Parameters.ContainsKey(BlobStringReader.ReadInternedString(8182)) ? parser.Parameters[BlobStringReader.ReadInternedString(8182)] : null;
                string flag = parser.Parameters[BlobStringReader.ReadInternedString(8235)];
            }
            else if (IsMultipartRequest(request))
            {
                MultipartParser parser = new MultipartParser(request.InputStream);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)].ToString();
                alias = parser.Parameters[BlobStringReader.ReadInternedString(8199)].ToString();
                password = parser.Parameters.ContainsKey(BlobStringReader.ReadInternedString(8182)) ? parser.Parameters[BlobStringReader.ReadInternedString(8182)].ToString() : null;
                string flag = parser.Parameters[BlobStringReader.ReadInternedString(8235)].ToString();
            }
            else
            {
                throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3940), mode));
            }
            // Only the id, alias and password reach the router, and a failed check throws.
            router.VerifyCertificate(certificateId, alias, password, status, mode);
            return CreateResponse(request, (Stage)BlobReader.ReadInt32(3944), mode, null);
        }

        /// <summary>
        /// 安装证书
        /// </summary>
        private ProtectionError InstallCertificate(HttpListenerContext context, bool clientIsSSl)
        {
            HttpListenerRequest request = context.Request;
            OperatingMode mode = GetOperatingMode(request);
            StatusReporter status = new StatusReporter { ClientAddress = request.UserHostAddress, RootPath = rootPath };
            string certificateId, password;
            byte[] data;
            // Defaults are set so that a form request, which carries no file, leaves data null and
            // is routed by certificate id.
            password = "";
            data = null;
            if (IsFormRequest(request))
            {
                ParameterParser parser = new ParameterParser(request.InputStream, request.ContentEncoding);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)];
                password = parser.Parameters.ContainsKey(BlobStringReader.ReadInternedString(8182)) ? parser.Parameters[BlobStringReader.ReadInternedString(8182)] : null;
            }
            else if (IsMultipartRequest(request))
            {
                MultipartParser parser = new MultipartParser(request.InputStream);
                certificateId = parser.Parameters[BlobStringReader.ReadInternedString(8318)].ToString();
                password = parser.Parameters.ContainsKey(BlobStringReader.ReadInternedString(8182)) ? parser.Parameters[BlobStringReader.ReadInternedString(8182)].ToString() : null;
                List<MultipartFormPart> files = parser.Files;
                // In a multipart request the file part is optional. Without it, the install falls
                // back to the certificate id.
                MultipartFormPart part = files.Find(p => p.Name == BlobStringReader.ReadInternedString(8258));
                if (part != null)
                {
                    // When a file is present, the status records a stored data-source label and
                    // the uploaded file name for the router.
                    status.DataSource = BlobStringReader.ReadInternedString(8363);
                    status.FileName = part.FileName;
                    data = ReadPart(part, BlobReader.ReadInt32(3952));
                }
            }
            else
            {
                throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3968), mode));
            }
            // An uploaded file takes priority over an id. If neither is present, the request is
            // rejected with its own stage.
            if (data != null)
            {
                router.InstallCertificate(data, password, clientIsSSl, status, mode);
            }
            else if (!string.IsNullOrEmpty(certificateId))
            {
                router.InstallCertificate(certificateId, password, status, mode);
            }
            else
            {
                throw new DecodeException(StringTable.GetString((Stage)BlobReader.ReadInt32(3972), mode));
            }
            return CreateResponse(request, (Stage)BlobReader.ReadInt32(3976), mode, null);
        }
        #endregion

        #region 组件

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="disposing">是否释放托管资源</param>
        protected override void Dispose(bool disposing)
        {
            // The container is disposed only on an explicit Dispose, not during finalization, and
            // only if it was created.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 初始化组件
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = BlobStringReader.ReadInternedString(8380);
        }
        #endregion
    }
}
