/*
 * Wraps certificate operations for two kinds of store: certificate files handled through CertFile
 * and MetaFile, and certificates held by the AIOWLib COM component. The AIOW sign,
 * compatible-sign, export and password-change paths first pull the certificate out of AIOWLib into
 * a temporary .tmp file beside the loaded module. They then import it as a file certificate
 * through ImportCert and finish on the file-certificate path, so each call leaves a file copy
 * behind. Every AIOWLib call runs initialize, operation and uninitialize in that order, treating
 * result 0 as success and 2 as a password error. The LangEnum argument is threaded through so
 * failures surface as localized ViewException.
 */
using System;
using System.Text;
using System.Net.NetworkInformation;
using RaldeNex.Util;
using RaldeNex.Model;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace RaldeNex
{
    class CertMgr
    {
        /// <summary>
        /// Creates the data root if it is absent, so certificate files have a directory to live in;
        /// Directory.CreateDirectory also creates any missing parent directories.
        /// </summary>
        public CertMgr()
        {
            if (!Directory.Exists(SystemConfig.DataRootPath))
            {
                Directory.CreateDirectory(SystemConfig.DataRootPath);
            }
        }

        /// <summary>
        /// 导入证书
        /// </summary>
        /// <param name="cert">证书</param>
        /// <param name="passwd">导入证书密码</param>
        /// <param name="newPasswd">新证书密码</param>
        /// <param name="userName">证书用户名</param>
        /// <param name="isGM">国密/RSA</param>
        /// <param name="log"></param>
        /// <param name="lang"></param>
        public void ImportCert(byte[] cert, string userName, string passwd, string newPasswd, bool isGM, LogModel log, LangEnum lang)
        {
            // Null and zero-length input are rejected here with CertInputNullError before CertFile
            // sees them.
            if (cert == null || cert.Length == 0)
            {
                throw new ViewException(RetCode.CertInputNullError, lang);
            }

            // CertFile.ImportCert takes passwd and newPasswd before userName, which is the reverse
            // of this method's parameter order.
            CertFile.ImportCert(cert, passwd, newPasswd, userName, isGM, log, lang, true);
        }

        /// <summary>
        /// 筛选指证书目录下证书列表
        /// </summary>
        /// <returns></returns>
        public TALRARIAList<UserItem> GetUserItems(LogModel log, LangEnum lang)
        {
            return MetaFile.Instance.GetUserItems(lang);
        }

        /// <summary>
        /// 中文证书系统
        /// </summary>
        public TALRARIAList<UserItem> GetUserItemsAIOW(LogModel log, LangEnum lang)
        {
            //证书用户信息内容返回格式为：<userName1>/<userId1>|<userName2>/<userId2>|...
            string users = null;
            // .NET raises BadImageFormatException when a binary's format or bitness does not match
            // the process, so that case is reported as OS64Error.
            try
            {
                users = GetUsersAIOW(lang);
            }
            catch (BadImageFormatException)
            {
                throw new ViewException(RetCode.OS64Error, lang);
            }


            TALRARIAList<UserItem> items = null;
            // A null or empty user string yields null rather than an empty list; for example
            // "u1/01|u2/02" yields two items, named u1 and u2 with IDs 01 and 02.
            if (!string.IsNullOrEmpty(users))
            {
                items = new TALRARIAList<UserItem>();
                string[] sa = users.Split('|');
                string[] item;
                UserItem userItem;
                foreach (string s in sa)
                {
                    item = s.Split('/');
                    // Entries without a '/' are skipped, and any segments after the second are
                    // ignored.
                    if (item != null && item.Length > 1)
                    {
                        userItem = new UserItem() { Name = item[0], UserID = item[1] , IsAIOW = true};
                        items.Add(userItem);
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// 获取服务端主机名和绑定的网卡MAC
        /// </summary>
        /// <returns></returns>
        public HostInfo GetHostInfo(LangEnum lang)
        {
            // Every interface is listed, loopback and inactive ones included;
            // PhysicalAddress.ToString gives uppercase hex with no separators, such as
            // "001A2B3C4D5E", and an empty string for interfaces without an address.
            NetworkInterface[] netcards = NetworkInterface.GetAllNetworkInterfaces();
            TALRARIAList<MacInfo> macInfos = new TALRARIAList<MacInfo>();
            if (netcards != null && netcards.Length > 0)
            {
                foreach (NetworkInterface netInterface in netcards)
                {
                    macInfos.Add(new MacInfo()
                    {
                        Id = netInterface.Id,
                        Name = netInterface.Name,
                        PhysicalAdd = netInterface.GetPhysicalAddress().ToString()
                    });
                }
            }

            return new HostInfo() { HostName = Dns.GetHostName(), MacInfos = macInfos };
        }
        
        /// <summary>
        /// 用证书进行签名
        /// </summary>
        public SignInfo Sign(string plainText, string userId, string passwd, LogModel log, LangEnum lang)
        {
            // The certificate file is located by userId; the password is checked inside PfxSign.
            CertFile certFile = new CertFile(userId, lang);
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);//签名数据(采用utf-8编码)

            return certFile.PfxSign(plainBytes, passwd, log, lang);
        }

        /// <summary>
        /// 用证书进行签名(兼容)
        /// 解决原文为对象时,输出结果会翻出原始数据给验签方带来额外的工作
        /// </summary>
        public SignInfo SignCompatible(string plainText, string userId, string passwd, LogModel log, LangEnum lang)
        {
            CertFile certFile = new CertFile(userId, lang);
            byte[] bPlainText = Encoding.UTF8.GetBytes(plainText);//签名数据(采用utf-8编码)
            // DateTime.Ticks gives 8 bytes in machine byte order, so a 5-byte text becomes a
            // 13-byte buffer: bytes 0–4 are the text and bytes 5–12 the ticks, and the signature
            // differs on every call.
            byte[] bSuffix = BitConverter.GetBytes(DateTime.Now.Ticks);//时间防止重放攻击
            byte[] bTextWithSuffix = new byte[bPlainText.Length + bSuffix.Length];
            Array.Copy(bPlainText, bTextWithSuffix, bPlainText.Length);
            Array.Copy(bSuffix, 0, bTextWithSuffix, bPlainText.Length, bSuffix.Length);

            return certFile.PfxSign(bTextWithSuffix, passwd, log, lang);
        }
        
        /// <summary>
        /// 用证书进行签名
        /// </summary>
        public SignInfo SignAIOW(string plainText, string userId, string userName, string passwd, LogModel log, LangEnum lang)
        {
            // Each call re-exports and re-imports the AIOW certificate, passing passwd as both old
            // and new password so the imported copy opens with the same password the following
            // Sign uses.
            ImportAIOWCer(userId, userName, passwd, passwd, log, lang);

            return Sign(plainText, userId, passwd, log, lang);
        }

        /// <summary>
        /// 用证书进行签名(兼容)
        /// 解决原文为对象时,输出结果会翻出原始数据给验签方带来额外的工作
        /// </summary>
        public SignInfo SignAIOWCompatible(string plainText, string userId, string userName, string passwd, LogModel log, LangEnum lang)
        {
            // Same re-import as SignAIOW, followed by the timestamp-suffixed signing.
            ImportAIOWCer(userId, userName, passwd, passwd, log, lang);

            return SignCompatible(plainText, userId, passwd, log, lang);
        }

        /// <summary>
        /// 修改证书密码
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="passwd"></param>
        /// <param name="newPasswd"></param>
        /// <returns></returns>
        public void ChangePassword(string userId, string passwd, string newPasswd, LogModel log, LangEnum lang)
        {
            CertFile certFile = new CertFile(userId, lang);
            certFile.ModPassword(passwd, newPasswd, log, lang);
        }

        /// <summary>
        /// 修改证书密码
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="newPasswd"></param>
        /// <returns></returns>
        public void ChangePasswordAIOW(string userId, string userName, string passwd, string newPasswd, LogModel log, LangEnum lang)
        {
            // Only the imported file copy receives newPasswd; the only AIOWLib call on this path
            // is the export inside ExportPfxAIOW.
            ImportAIOWCer(userId, userName, passwd, newPasswd, log, lang);
        }

        /// <summary>
        /// 导出证书
        /// </summary>
        public byte[] ExportCert(string userId, string passwd, bool isGM, LogModel log, LangEnum lang, out UserItem userInfo)
        {
            CertFile certFile = new CertFile(userId, lang);
            return certFile.ExportCert(passwd, isGM, log, lang, out userInfo);
        }

        /// <summary>
        /// 导出证书
        /// </summary>
        public byte[] ExportCertAIOW(string userId, string userName, string passwd, bool isGM, LogModel log, LangEnum lang, out UserItem userInfo)
        {
            ImportAIOWCer(userId, userName, passwd, passwd, log, lang);//标准文件无法导出;

            return ExportCert(userId, passwd, isGM, log, lang, out userInfo);
        }

        /// <summary>
        /// 标准证书文件删除
        /// </summary>
        /// <param name="userId"></param>
        public void DeleteCert(string userId, string passwd, LogModel log, LangEnum lang, bool checkPwd)
        {
            CertFile.DeleteCert(userId, passwd, log, lang, checkPwd);
        }

        /// <summary>
        /// 删除证书介质
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="passwd"></param>
        public void DeleteCertAIOW(string userId, string userName, string passwd, LogModel log, LangEnum lang)
        {
            // DeleteUserAIOW throws on any nonzero result, so the process handling below runs only
            // after a successful delete.
            DeleteUserAIOW(userName, passwd, lang);
            
            //尝试杀进程<JServer.exe>,让证书介质管理器重新读卡,保证数据一致性;
            try
            {
                string processName = "JServer";
                Process[] ps = Process.GetProcessesByName(processName);
                // The process is killed only when exactly one process of that name exists; with
                // none or several it is left alone, and any exception from the lookup or kill is
                // swallowed.
                if (ps != null && ps.Length == 1)
                {
                    ps[0].Kill();
                }
            }
            catch
            {
                 //酌情忽略异常;
            }
        }

        /// <summary>
        /// 国密证书密码校验
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="passwd"></param>
        public void CheckPassword(string userId, string passwd, LogModel log, LangEnum lang)
        {
            CertFile certFile = new CertFile(userId, lang);
            certFile.CheckPassword(passwd, log, lang);
        }

        /// <summary>
        /// 国密证书密码校验
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="passwd"></param>
        public void CheckPassword(byte[] cert, string passwd, bool isGM, LogModel log, LangEnum lang)
        {
            // Checks a certificate given as raw bytes rather than one stored under a user ID.
            CertFile.CheckPassword(cert, passwd, isGM, log, lang);
        }


        //////////////////////////////private/////////////////////////
        #region private

        /// <summary>
        /// 导入中文证书
        /// </summary>
        private void ImportAIOWCer(string userId, string userName, string passwd, string newPasswd, LogModel log, LangEnum lang)
        {
            Type type = typeof(CertMgr);
            // Cuts the module file name off its full path to get the module's directory with
            // trailing separator; for example "C:\app\RaldeNex.exe" with name "RaldeNex.exe" gives
            // "C:\app\".
            string dir = type.Module.FullyQualifiedName.Substring(0, type.Module.FullyQualifiedName.LastIndexOf(type.Module.Name));

            string tmpCerName = userId + ".tmp";
            // Path.GetFullPath resolves ".." segments and rooted input, and Path.Combine returns
            // the second argument when it is rooted, so the check below sees where the file would
            // really land.
            string tmpCerPath = Path.GetFullPath(Path.Combine(dir, tmpCerName));
            string tmpCerDir = Path.GetDirectoryName(tmpCerPath);
            // The temp file must sit directly in the module directory, compared case-insensitively
            // with trailing separators trimmed; userId "..\a" resolves to "C:\a.tmp", whose
            // directory "C:\" differs from "C:\app", and is rejected before any file is written.
            if (tmpCerDir == null || !string.Equals(tmpCerDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid user id.", "userId");
            }
            // The finally block removes the temp file whether export or import fails; File.Delete
            // does not throw when the file is absent.
            try
            {
                ExportPfxAIOW(tmpCerPath, userName, passwd, lang);

                using (FileStream fs = new FileStream(tmpCerPath, FileMode.Open, FileAccess.Read))
                {
                    // The buffer is sized to the whole exported file.
                    byte[] bCert = new byte[fs.Length];
                    fs.Read(bCert, 0, bCert.Length);

                    // Tags the shared log object so this import is recorded as an AIOW import; the
                    // caller's log keeps this action type afterwards.
                    log.ActionType = SystemConfig.Action_Type_IMPTAIOWCER;
                    // AIOW certificates are always imported with isGM false, under userName, and
                    // with newPasswd as the file password.
                    ImportCert(bCert, userName, passwd, newPasswd, false, log, lang);
                }
            }
            finally
            {
                File.Delete(tmpCerPath);
            }
        }

        /// <summary>
        /// 获取中文证书列表
        /// </summary>
        /// <returns></returns>
        private string GetUsersAIOW(LangEnum lang)
        {
            string s = null;

            object lpReason = null;

            AIOWLib.CertAdminClass cacc = new AIOWLib.CertAdminClass();
            // lpReason is reused: initialization fills it first, then GetUserIDsString overwrites
            // it with the user list on success or reason text on failure.
            cacc.AIOWInitialize(out lpReason);
            object oResult = cacc.GetUserIDsString(ref lpReason);
            object uninit = null;
            // Uninitialize runs before the result is inspected, so the component is released on
            // both the success and error outcomes.
            cacc.AIOWUninitialize(out uninit);
            int iResult = Convert.ToInt32(oResult);
            if (iResult == 0)
            {
                s = lpReason as string;
            }
            else
            {
                // Code 2 becomes PasswordError; any other nonzero code becomes AIOWError carrying
                // the reason text and the numeric code as a string.
                if (iResult == 2)
                {
                    throw new ViewException(RetCode.PasswordError, lang);
                }

                string message = lpReason == null ? string.Empty : lpReason as string;
                throw new ViewException(RetCode.AIOWError, lang, message, iResult.ToString());
            }
            return s;
        }

        /// <summary>
        /// 导出中文证书(临时文件)
        /// </summary>
        private void ExportPfxAIOW(object tmpCer, object userName, object passwd, LangEnum lang)
        {
            object lpReason = null;

            AIOWLib.CertAdminClass cacc = new AIOWLib.CertAdminClass();
            cacc.AIOWInitialize(out lpReason);
            // GetPfx writes the certificate to the tmpCer path; here lpReason is filled only by
            // AIOWInitialize, so any failure message is what initialization returned.
            object oResult = cacc.GetPfx(ref tmpCer, ref userName, ref passwd);
            object uninit = null;
            cacc.AIOWUninitialize(out uninit);
            int iResult = Convert.ToInt32(oResult);
            if (iResult != 0)
            {
                if (iResult == 2)
                {
                    throw new ViewException(RetCode.PasswordError, lang);
                }

                string message = lpReason == null ? string.Empty : lpReason as string;
                throw new ViewException(RetCode.AIOWError, lang, message, iResult.ToString());
            }
        }

        /// <summary>
        /// AIOW删除证书
        /// </summary>
        private void DeleteUserAIOW(object userName, object passwd, LangEnum lang)
        {
            object lpReason = null;

            AIOWLib.CertAdminClass cacc = new AIOWLib.CertAdminClass();
            cacc.AIOWInitialize(out lpReason);
            // Same result mapping as GetUsersAIOW: 0 succeeds, 2 is PasswordError and any other
            // code is AIOWError with the reason text.
            object oResult = cacc.DeleteUserAuto(ref userName, ref passwd, ref lpReason);
            object uninit = null;
            cacc.AIOWUninitialize(out uninit);
            int iResult = Convert.ToInt32(oResult);
            if (iResult != 0)
            {
                if (iResult == 2)
                {
                    throw new ViewException(RetCode.PasswordError, lang);
                }

                string message = lpReason == null ? string.Empty : lpReason as string;
                throw new ViewException(RetCode.AIOWError, lang, message, iResult.ToString());
            }
        }
        #endregion
    }
}
