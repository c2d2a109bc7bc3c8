/*
 * Keeps each user's PFX certificate in an encrypted file (CryptFile plus a per-user key recorded
 * in MetaFile) and implements import, delete, export, password check, password change and signing
 * over it. A typed password never goes to the PFX loaders as it is: EncryptPassword first turns it
 * into a Base64 SM3 or MD5 digest. Most operations load the PFX with BCX509Certificate first.
 * Unless TryInBCOnly says to stop, they then retry with X509Certificate2, and password changes
 * also try OpenSSL. Instance operations need the constructor to have registered the user in a
 * static failure table, which locks a user out after five wrong passwords within three minutes of
 * the first.
 */
using OpenSSL.Core;
using OpenSSL.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using RaldeNex.Util;

namespace RaldeNex.Model
{
    class CertFile
    {
        /// <summary>
        /// Shared singleton metadata store through which user records (ID, name, certificate file
        /// name, file key, IsGM flag) are read and written.
        /// </summary>
        private static MetaFile metaFile = MetaFile.Instance;
        /// <summary>
        /// Attribute label that ImportCertTD requires in the X509Certificate2 subject and uses as
        /// the anchor of its user-ID regex.
        /// </summary>
        private static readonly string selfSerialNumberName = "SERIALNUMBER";
        /// <summary>
        /// Process-wide failure counters keyed by user ID and shared by all CertFile instances. The
        /// constructor adds entries and only DeleteCertInner removes them. CheckPwdPermit and
        /// UpdateFailedPara index it directly, so the entry must already exist.
        /// </summary>
        private static Dictionary<string, CertFileFailedPara> userFailedParaDic = new Dictionary<string, CertFileFailedPara>();
        /// <summary>
        /// Number of failures within one window after which CheckPwdPermit refuses further password
        /// checks.
        /// </summary>
        private static int failedTimesThreshold = 5;
        /// <summary>
        /// Window length in minutes, measured from FirstFailedTime. With 5 and 3, failures at
        /// minutes 0, 1, 1, 2 and 2 block attempts until minute 3.
        /// </summary>
        private static int failedTimeSpanThreshold = 3;

        /// <summary>
        /// Metadata record of the user this instance was built for; CertFileCrypToGM and
        /// PasswordCrypToGM update it and write it back through metaFile.
        /// </summary>
        private UserInfo user;

        /// <summary>
        /// Encrypted store of this user's PFX bytes, opened with the user's Base64-decoded key.
        /// </summary>
        private CryptFile file;

        /// <summary>
        /// Gives the same result as ContainsKey, found by scanning the keys with ordinal
        /// string.Equals.
        /// </summary>
        private static bool FPDicIncludUser(string userId) {
            bool contained = false;
            foreach (string id in userFailedParaDic.Keys) {
                if (id.Equals(userId)) {
                    contained = true;
                    break;
                }
            }
            return contained;
        }

        /// <summary>
        /// 加密密码
        /// </summary>
        private static string EncryptPassword(string password, bool isGM) {
            // Turns the typed password into the string used as the PFX password. The UTF-8 bytes
            // are hashed with SM3 when isGM (32 bytes, 44 Base64 chars) and with MD5 otherwise (16
            // bytes, 24 Base64 chars). Null or empty input gives an empty string; the
            // CheckPfxPasswd methods reject empty passwords before calling it. Storing, checking
            // and re-exporting must use the same isGM, or the PFX will not open.
            if (string.IsNullOrEmpty(password)) return string.Empty;
            byte[] destBytes = null;
            byte[] sourceBytes = System.Text.Encoding.UTF8.GetBytes(password);
            if (isGM) {//国密
                destBytes = new byte[32];
                SM3Digest sm3 = new SM3Digest();
                sm3.BlockUpdate(sourceBytes, 0, sourceBytes.Length);
                sm3.DoFinal(destBytes, 0);
                sm3.Reset();
            }
            else {//RSA
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                destBytes = md5.ComputeHash(sourceBytes);
                md5.Clear();
            }
            return System.Convert.ToBase64String(destBytes);
        }


        /// <summary>
        /// 验证证书密码
        /// 1、读取证书文件
        /// 2、验证密码
        /// </summary>
        /// <param name="cert">证书字节流</param>
        /// <param name="passwd">证书密码</param>
        /// <param name="isGM">是否是国密证书加密方式</param>
        internal static void CheckPassword(byte[] cert, string passwd, bool isGM, LogModel log, LangEnum lang) {
            // Checks a PFX supplied as bytes rather than a stored one, so no failure counter is
            // touched; the CHECKPW entry is logged up front and its result ignored. cer is only
            // set when CheckPfxPasswdBC returns, so in the catch only a PasswordError stops the
            // X509Certificate2 retry.
            log.ActionType = SystemConfig.Action_Type_CHECKPW;
            log.LoginNotes = "";
            log.Log();
            BCX509Certificate cer = null;
            try {
                cer = CheckPfxPasswdBC(cert, passwd, isGM, lang);
            }
            catch (Exception e) {
                if (TryInBCOnly(cer, e)) {
                    throw;
                }
                else {
                    CheckPfxPasswdTD(cert, passwd, isGM, lang);//注意：此处若抛异常将进入统一处理
                }
            }
        }

        /// <summary>
        /// Decides whether a BCX509Certificate failure is final. It is final for a ViewException
        /// carrying PasswordError, or when a certificate was already loaded and is a GM
        /// certificate; in both cases the caller rethrows instead of retrying with
        /// X509Certificate2. Any other exception returns false.
        /// </summary>
        private static bool TryInBCOnly(BCX509Certificate cert, Exception e) {
            return (e != null && e is ViewException && (e as ViewException).RetCode == RetCode.PasswordError) || (cert != null && cert.IsGMCert);
        }


        /// <summary>
        /// 导入证书
        /// </summary>
        /// <param name="cert">证书字节流</param>
        /// <param name="passwd">证书密码</param>
        /// <param name="newPasswd">新密码</param>
        /// <param name="isGM">是否是国密</param>
        internal static void ImportCert(byte[] cert, string passwd, string newPasswd, string username, bool isGM, LogModel log, LangEnum lang, bool checkUserItem = false) {
            // Imports via BCX509Certificate: the user ID is the first six characters of the
            // SERIALNUMBER name (e.g. "12345678" gives "123456") and the name is the CN. Because
            // cer is set before the attribute checks, a CertValidError2, UserNameError or
            // PasswordLengthError on a GM certificate is rethrown. On a non-GM certificate the
            // whole import is redone by ImportCertTD, which repeats these checks.
            BCX509Certificate cer = null;
            try {
                cer = CheckPfxPasswdBC(cert, passwd, isGM, lang);
                //取用户名、编号
                string id = cer.GetNameInfo(BCX509Certificate.BCX509NameType.SERIALNUMBER, false);
                if (string.IsNullOrEmpty(id) || id.Length < 6)
                    throw new ViewException(RetCode.CertValidError2, lang);
                string userID = id.Substring(0, 6);
                string userName = cer.GetNameInfo(BCX509Certificate.BCX509NameType.CN, false);
                //检查用户信息是否符合要求
                CheckCerAtt(userName, username, checkUserItem, passwd, newPasswd, lang);
                //修改密码
                byte[] newCert;
                // When the new password equals the old one, the original bytes are stored
                // unchanged; the new password still had to pass the six-character rule in
                // CheckCerAtt.
                if (passwd.Equals(newPasswd))
                    newCert = cert;
                else
                    newCert = ModPassword(cert, passwd, newPasswd, isGM, lang);
                // The log's isGMCer comes from the certificate itself, while isGM, the password
                // hashing mode, goes into the user record.
                ImportCertInner(userID, userName, newCert, cer.IsGMCert, isGM, log, lang);
            }
            catch (Exception e) {
                if (TryInBCOnly(cer, e)) {
                    throw;
                }
                else {
                    ImportCertTD(cert, passwd, newPasswd, username, isGM, log, lang, checkUserItem);//注意：此处若抛异常将进入统一处理
                }
            }
        }

        /// <summary>
        /// Same import using X509Certificate2. The user ID comes from the Subject string and the
        /// name from the DNS name, and the log always records isGMCer as false.
        /// </summary>
        private static void ImportCertTD(byte[] cert, string passwd, string newPasswd, string username, bool isGM, LogModel log, LangEnum lang, bool checkUserItem = false) {
            X509Certificate2 certificate = CheckPfxPasswdTD(cert, passwd, isGM, lang);
            //取用户名、编号
            string subject = certificate.Subject;
            if (!subject.Contains(selfSerialNumberName))
                throw new ViewException(RetCode.CertValidError1, lang);
            // The first regex finds SERIALNUMBER followed by six digits and the second keeps only
            // the digits. For "CN=a, SERIALNUMBER=12345678" the match is "SERIALNUMBER=123456" and
            // the ID is "123456". With no match both yield an empty string, giving
            // CertValidError2.
            Regex userIDReg = new Regex(selfSerialNumberName + "\\s*=\\s*\\d{6}");
            Regex matchUserID = new Regex("\\d{6}");
            string userID = matchUserID.Match(userIDReg.Match(subject).Value).Value;
            if (string.IsNullOrEmpty(userID) || userID.Length != 6)
                throw new ViewException(RetCode.CertValidError2, lang);
            string userName = certificate.GetNameInfo(X509NameType.DnsName, false);
            //检查用户信息是否符合要求
            CheckCerAtt(userName, username, checkUserItem, passwd, newPasswd, lang);
            //修改密码
            byte[] newCert;
            if (passwd.Equals(newPasswd))
                newCert = cert;
            else
                newCert = ModPassword(cert, passwd, newPasswd, isGM, lang);
            ImportCertInner(userID, userName, newCert, false, isGM, log, lang);
        }

        /// <summary>
        /// The name check runs only when checkName is true, and the new password must be at least
        /// six characters; passwd itself is not examined.
        /// </summary>
        private static void CheckCerAtt(string userNameCer, string userNameIn, bool checkName, string passwd, string newPasswd, LangEnum lang) {
            if (checkName && !userNameCer.Equals(userNameIn))
                throw new ViewException(RetCode.UserNameError, lang);
            if (string.IsNullOrEmpty(newPasswd) || newPasswd.Length < 6)
                throw new ViewException(RetCode.PasswordLengthError, lang);
        }

        /// <summary>
        /// Stores a new user under a random GUID file name ending in ".dat", with a fresh random
        /// key of CrypToSM4.SM4KeyLength bytes saved as Base64 in the record. The log entry must
        /// succeed before anything is written, so a NetworkError leaves no file or record. The
        /// encrypted file is written before the metadata entry is added.
        /// </summary>
        private static void ImportCertInner(string userID, string userName, byte[] cert, bool isGMCer, bool isGM, LogModel log, LangEnum lang) {
            string certFileName = Guid.NewGuid().ToString() + ".dat";
            SecureRandom random = new SecureRandom();
            byte[] keyBytes = random.GenerateSeed(CrypToSM4.SM4KeyLength);
            UserInfo info = new UserInfo
            {
                UserID = userID,
                Name = userName,
                CertFileName = certFileName,
                Key = System.Convert.ToBase64String(keyBytes),
                IsGM = isGM,
                IsAIOW = false
            };
            // A null result from ModPassword arrives here as InnerError; it occurs when the
            // BCX509Certificate change fails and TryInBCOnly forbids further tiers.
            if (cert == null || cert.Length == 0) throw new ViewException(RetCode.InnerError, lang);
            log.UserID = userID;
            log.UserName = userName;
            // LoginNotes is a small JSON object such as {"fileName":"<guid>.dat","isGMCer":false};
            // a GUID file name needs no escaping.
            log.LoginNotes = "{" + string.Format("\"fileName\":\"{0}\",\"isGMCer\":{1}", certFileName, isGMCer ? "true" : "false") + "}";
            if (!log.Log()) throw new ViewException(RetCode.NetworkError, lang);
            CryptFile tempFile = new CryptFile(info.CertFilePath, keyBytes);
            tempFile.WriteFile(cert, false);
            metaFile.AddUserInfo(info, lang);
        }


        /// <summary>
        /// 删除证书
        /// </summary>
        internal static void DeleteCert(string userId, string passwd, LogModel log, LangEnum lang, bool checkPasswd = true) {
            // With checkPasswd the constructor runs first, so a missing certificate file throws
            // CertNotFoundError (and drops the record) before any check. The password is then
            // checked with normal failure counting. cer stays null, so only a PasswordError stops
            // the X509Certificate2 retry; an OutOfRange lockout is retried and raised again there.
            // The bytes read are not used.
            if (checkPasswd) {
                BCX509Certificate cer=null;
                CertFile certFile = new CertFile(userId, lang);
                byte[] cert;
                try {
                    certFile.CheckPasswordBC(passwd, log, lang, out cert);
                }
                catch (Exception e) {
                    if (TryInBCOnly(cer, e)) { 
                        throw;
                    }
                    else {
                        certFile.CheckPasswordTD(passwd, log, lang, out cert);//CheckPasswordTD为统一处理类，其抛异常将进入统一处理
                    }
                }
            }
            DeleteCertInner(userId, log, lang);
        }

        /// <summary>
        /// Unknown user IDs are ignored. The DELTCER log must succeed before the file, the metadata
        /// record and the failure counter are removed, in that order.
        /// </summary>
        private static void DeleteCertInner(string userId, LogModel log, LangEnum lang) {
            UserInfo user = metaFile.GetUserInfoByUserId(userId, lang);
            if (user != null) {
                log.UserID = user.UserID;
                log.UserName = user.Name;
                log.ActionType = SystemConfig.Action_Type_DELTCER;
                log.LoginNotes = "{" + string.Format("\"fileName\":\"{0}\"", user.CertFileName) + "}";
                if (!log.Log()) throw new ViewException(RetCode.NetworkError, lang);
                File.Delete(SystemConfig.GetFilePathByName(user.CertFilePath));
                metaFile.DeleteUserInfoByUserId(userId, lang);
                if (FPDicIncludUser(userId)) {
                    userFailedParaDic.Remove(userId);
                }
            }
        }

        /// <summary>
        /// Re-encrypts the PFX with OpenSSL's PKCS12 NewPass, using the hashed old and new
        /// passwords, and returns the PKCS12 serialized into a memory BIO. Only an OpenSslException
        /// from NewPass is mapped to PasswordError. Whatever this method throws, ModPassword logs
        /// it and moves on to ModPasswordDotNet.
        /// </summary>
        private static byte[] ModPasswordOpenSSL(byte[] pfxBytes, string passwd, string newPasswd, bool isGM, LangEnum lang) {
            string oldPsWd = EncryptPassword(passwd, isGM);//MD5 RSA
            string newPsWd = EncryptPassword(newPasswd, isGM);
            byte[] newPfxBytes = null;
            using (var bio = new BIO(pfxBytes))
            using (var pkcs12 = new PKCS12(bio, oldPsWd)) {
                try {
                    pkcs12.NewPass(oldPsWd, newPsWd);
                }
                catch (OpenSslException) {
                    throw new ViewException(RetCode.PasswordError, lang);
                }
                using (var memBuf = BIO.MemoryBuffer()) {
                    pkcs12.Write(memBuf);
                    newPfxBytes = memBuf.ReadBytes().Array;
                }
            }
            return newPfxBytes;
        }
        /// <summary>
        /// Last tier: loads with X509Certificate2 (Exportable, so the key can be exported again)
        /// and exports a PFX under the hashed new password. A wrong old password surfaces as
        /// PasswordError and propagates to the caller.
        /// </summary>
        private static byte[] ModPasswordDotNet(byte[] pfxBytes, string passwd, string newPasswd, bool isGM, LangEnum lang) {
            X509Certificate2 cert = CheckPfxPasswdTD(pfxBytes, passwd, isGM, lang);
            string newPsWd = EncryptPassword(newPasswd, isGM);
            byte[] newPfxBytes = cert.Export(X509ContentType.Pfx, newPsWd);
            return newPfxBytes;
        }
        /// <summary>
        /// Changes the PFX password in up to three tiers: BCX509Certificate, then OpenSSL, then
        /// .NET. The later tiers run only when TryInBCOnly allows; otherwise the result is null,
        /// which callers turn into InnerError. Errors from the first two tiers are only logged,
        /// while the .NET tier's exceptions propagate.
        /// </summary>
        private static byte[] ModPassword(byte[] pfxBytes, string passwd, string newPasswd, bool isGM, LangEnum lang) {

            byte[] newPfxBytes = null;
            BCX509Certificate cer = null;
            bool tryTD = false;
            try {
                cer = new BCX509Certificate(pfxBytes, EncryptPassword(passwd, isGM));
                newPfxBytes = cer.Export(EncryptPassword(newPasswd, isGM));
            }
            catch (Exception e) {
                Log.WriteLog(e.ToString());
                tryTD = !TryInBCOnly(cer, e); 
                newPfxBytes = null;
            }
            // When tryTD is true, newPfxBytes is always null, since tryTD is only set in the catch
            // that also clears it.
            if (tryTD && newPfxBytes == null) {
                try {
                    newPfxBytes = ModPasswordOpenSSL(pfxBytes, passwd, newPasswd, isGM, lang);
                }
                catch (Exception e) {
                    Log.WriteLog(e.ToString());
                    newPfxBytes = null;
                }
                if (newPfxBytes == null) {
                    newPfxBytes = ModPasswordDotNet(pfxBytes, passwd, newPasswd, isGM, lang);
                }
            }
            return newPfxBytes;
        }

        /// <summary>
        /// Checks run in order: an empty password gives PasswordNullError, then empty data gives
        /// CertInputNullError. A loading IOException whose message contains "wrong password"
        /// becomes PasswordError, which stops retries in TryInBCOnly. Every other failure becomes
        /// InnerError, which lets callers retry with X509Certificate2.
        /// </summary>
        private static BCX509Certificate CheckPfxPasswdBC(byte[] pfxBytes, string passwd, bool isGM, LangEnum lang) {
            if (string.IsNullOrEmpty(passwd)) throw new ViewException(RetCode.PasswordNullError, lang);
            if (pfxBytes != null && pfxBytes.Length > 0) {
                try {
                    BCX509Certificate cer = new BCX509Certificate(pfxBytes, EncryptPassword(passwd, isGM));
                    return cer;
                }
                catch (IOException ioex) {
                    if (ioex.Message.Contains("wrong password"))
                        throw new ViewException(RetCode.PasswordError, lang);
                    else {
                        Log.WriteLog(ioex.ToString());
                        throw new ViewException(RetCode.InnerError, lang);
                    }
                }
                catch (Exception ex) { 
                    Log.WriteLog(ex.ToString());
                    throw new ViewException(RetCode.InnerError, lang);
                }
            }
            else
                throw new ViewException(RetCode.CertInputNullError, lang);
        }
        /// <summary>
        /// Same input checks for X509Certificate2, but every loading failure, whatever its cause,
        /// is reported as PasswordError. Exportable is needed for the Export in ModPasswordDotNet.
        /// </summary>
        private static X509Certificate2 CheckPfxPasswdTD(byte[] pfxBytes, string passwd, bool isGM, LangEnum lang) {
            if (string.IsNullOrEmpty(passwd)) throw new ViewException(RetCode.PasswordNullError, lang);
            if (pfxBytes != null && pfxBytes.Length > 0) {
                try {
                    X509Certificate2 cert = new X509Certificate2(pfxBytes,EncryptPassword(passwd,isGM),X509KeyStorageFlags.Exportable);
                    return cert;
                }
                catch (Exception ex) { 
                    Log.WriteLog(ex.ToString());
                    throw new ViewException(RetCode.PasswordError, lang);
                }

            }
            else
                throw new ViewException(RetCode.CertInputNullError, lang);
        }

        /// <summary>
        /// Refuses only while at least five failures are recorded and fewer than three minutes have
        /// passed since the first. Once the window ends, a check is allowed even before the counter
        /// resets. The indexer throws KeyNotFoundException if the constructor has not registered
        /// userId.
        /// </summary>
        private static bool CheckPwdPermit(string userId) {
            if (userFailedParaDic[userId].FailedTimes >= failedTimesThreshold) {
                if (userFailedParaDic[userId].FirstFailedTime.AddMinutes(failedTimeSpanThreshold) > DateTime.Now)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Success zeroes the count. A failure starts the window when the count is zero and adds
        /// one inside the window; outside it, a new window starts with count 1. For example,
        /// failures at minutes 0 and 1 give 2, and a third at minute 4 resets to 1 with the window
        /// starting at minute 4.
        /// </summary>
        private static void UpdateFailedPara(string userId, bool sussess) {
            if (sussess)
                userFailedParaDic[userId].FailedTimes = 0;
            else {
                if (userFailedParaDic[userId].FailedTimes == 0) {//如果是第一次错误，更新时间
                    userFailedParaDic[userId].FirstFailedTime = DateTime.Now;
                }
                if (userFailedParaDic[userId].FirstFailedTime.AddMinutes(failedTimeSpanThreshold) > DateTime.Now)
                    userFailedParaDic[userId].FailedTimes += 1;
                else {//说明已经越过审查时间阈值，需要进入新的计数周期
                    userFailedParaDic[userId].FirstFailedTime = DateTime.Now;
                    userFailedParaDic[userId].FailedTimes = 1;
                }
            }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        internal CertFile(string userId, LangEnum lang) {
            // Loads the record and registers the user's failure counter once per process, so
            // counts survive across instances. If the certificate file is missing, the record is
            // deleted and CertNotFoundError is thrown. A key whose length differs from the SM4 key
            // length is upgraded at once through CertFileCrypToGM, which needs file to be set
            // first.
            if (string.IsNullOrEmpty(userId)) throw new ViewException(RetCode.InnerError, lang);
            user = metaFile.GetUserInfoByUserId(userId, lang);
            string path = SystemConfig.GetFilePathByName(user.CertFileName);
            if (!FPDicIncludUser(userId)) {
                userFailedParaDic.Add(userId, new CertFileFailedPara { FailedTimes = 0, FirstFailedTime = DateTime.Now });
            }
            if (File.Exists(path)) {
                byte[] keyBytes = System.Convert.FromBase64String(user.Key);
                file = new CryptFile(path, keyBytes);
                if (keyBytes.Length != CrypToSM4.SM4KeyLength) {
                    CertFileCrypToGM(lang);
                }
            }
            else {
                metaFile.DeleteUserInfoByUserId(userId, lang);
                throw new ViewException(RetCode.CertNotFoundError, lang);
            }
        }

        /// <summary>
        /// 密钥升级：如果用户还是国密版本之前的密钥，则给证书中大密钥加密
        /// </summary>
        private void CertFileCrypToGM(LangEnum lang) {
            // Backs the encrypted file up to ".bak", re-encrypts it with TransferToSM4 and saves
            // the new key in the record. On any failure the backup is copied back and the error is
            // only logged, so construction continues. The backup is deleted in every case.
            string bakPath = user.CertFilePath + ".bak";
            File.Copy(user.CertFilePath, bakPath, true);
            try {
                file.TransferToSM4();
                user.Key = file.Key;
                metaFile.ModUserInfo(user, lang);
            }
            catch (Exception e) {
                Log.WriteLog(e.ToString());
                File.Copy(bakPath, user.CertFilePath, true);
            }
            finally {
                File.Delete(bakPath);
            }
        }
        /// <summary>
        /// 明文升级：如果用户还是国密版本之前的明文密码，则给用户明文升级
        /// </summary>
        private void PasswordCrypToGM(string password, LangEnum lang) {
            // For users not yet marked IsGM, reopens the stored PFX with the MD5-hashed password,
            // re-exports it under the SM3-hashed same password and sets IsGM. Any failure,
            // including a wrong password, is only logged and does not touch the failure counter.
            // The user stays non-GM and the following check reports the error.
            if (!user.IsGM) {
                try {
                    byte[] pfxBytes = file.ReadFile();
                    BCX509Certificate cer = new BCX509Certificate(pfxBytes, EncryptPassword(password, false));
                    byte[] newCert = cer.Export(EncryptPassword(password, true));
                    file.WriteFile(newCert, false);
                    user.IsGM = true;
                    metaFile.ModUserInfo(user, lang);
                }
                catch (Exception e) {
                    Log.WriteLog(e.ToString());
                }
            }
        }

        /// <summary>
        /// 用户编号
        /// </summary>
        internal string UserId {
            get {
                return user.UserID;
            }
        }

        /// <summary>
        /// 证书绑定的名称
        /// </summary>
        internal string Name {
            get {
                return user.Name;
            }
        }

        /// <summary>
        /// 导出证书
        /// </summary>
        internal byte[] ExportCert(string passwd, bool isGM, LogModel log, LangEnum lang, out UserItem userInfo) {
            // The EXPTCER log must succeed before the password is checked. The returned bytes are
            // the stored PFX, still protected under the stored hashing mode, unless the conversion
            // below applies.
            log.UserID = this.UserId;
            log.UserName = this.Name;
            log.ActionType = SystemConfig.Action_Type_EXPTCER;
            if (!log.Log()) throw new ViewException(RetCode.NetworkError, lang);
            byte[] fileBytes;
            BCX509Certificate cer=null;
            try {
                cer = CheckPasswordBC(passwd, log, lang, out fileBytes);
            }
            catch (Exception e) {
                if (TryInBCOnly(cer, e)) {
                    throw;
                }
                else {
                    CheckPasswordTD(passwd, log, lang, out fileBytes);//抛异常将进入统一处理
                }
            }
            userInfo = new UserItem()
            {   
                IsAIOW = false,
                Name = this.Name,
                UserID = this.UserId
            };
            // Conversion happens only when the caller asks for MD5 hashing and the file uses SM3.
            // The PFX is reloaded if only the X509Certificate2 check succeeded, then exported
            // under the MD5-hashed password. A non-GM file requested as GM is returned unchanged.
            if (!isGM && user.IsGM) {//第一版本所有签发的证书都是用RSA，后面虽然改成了国密，但应保证兼容老证书，这里的操作对于老证书是有用的
                if(cer == null) cer = new BCX509Certificate(fileBytes, EncryptPassword(passwd, user.IsGM));
                fileBytes = cer.Export(EncryptPassword(passwd, isGM));
            }
            return fileBytes;
        }

        /// <summary>
        /// 按照现有密码设置新密码
        /// </summary>
        internal void ModPassword(string passwd, string newPasswd, LogModel log, LangEnum lang) {
            // CheckModPassword rejects an unchanged or short new password and requires the log
            // entry before the lockout check. A PasswordError from any tier counts as a failure
            // and logs PSWDERR with all user records. The new PFX is written with the existing
            // file key, and the user record is left as it was.
            CheckModPassword(passwd, newPasswd, log, lang);
            if (!CheckPwdPermit(UserId)) throw new ViewException(RetCode.OutOfRange, lang);
            //修改文件
            byte[] newCert = null;
            try {
                newCert = ModPassword(file.ReadFile(), passwd, newPasswd, user.IsGM, lang);
            }
            catch (ViewException ex) {
                if (ex.RetCode == RetCode.PasswordError) {
                    UpdateFailedPara(UserId, false);
                    log.UserID = UserId;
                    log.UserName = Name;
                    log.ActionType = SystemConfig.Action_Type_PSWDERR;
                    log.LoginNotes = metaFile.GetUserInfos(lang).ToJson();
                    log.Log();
                }
                throw ex;
            }
            if (newCert == null || newCert.Length == 0) throw new ViewException(RetCode.InnerError, lang);
            file.WriteFile(newCert, false);
        }

        private void CheckModPassword(string passwd, string newPasswd, LogModel log, LangEnum lang) {
            // An identical new password is rejected here, unlike ImportCert, which accepts it and
            // keeps the original bytes.
            if (passwd == newPasswd) throw new ViewException(RetCode.PasswordSameError1, lang);
            if (string.IsNullOrEmpty(newPasswd) || newPasswd.Length < 6) throw new ViewException(RetCode.PasswordLengthError, lang);
            log.UserID = this.UserId;
            log.UserName = this.Name;
            log.ActionType = SystemConfig.Action_Type_MODFPWD;
            if (!log.Log()) throw new ViewException(RetCode.NetworkError, lang);
        }

        /// <summary>
        /// Signs with RSA PKCS#1 v1.5 over SHA-1 after a counted password check through
        /// X509Certificate2. If reading cert.PrivateKey throws, the stored PFX is opened with
        /// OpenSSL and the DigestInfo is encrypted with the private key, which yields the same
        /// signature format. If that also fails, both errors are logged and CompError is thrown.
        /// IsGMCer is always false on this path.
        /// </summary>
        private SignInfo PfxSignTD(byte[] plainTextBytes, string passwd, LogModel log, LangEnum lang) {
            byte[] fileBytes;
            X509Certificate2 cert = CheckPasswordTD(passwd, log, lang, out fileBytes);
            string plainText = System.Convert.ToBase64String(plainTextBytes);
            SHA1 sha1 = new SHA1CryptoServiceProvider();
            byte[] hashedBytes = sha1.ComputeHash(plainTextBytes);
            AsymmetricAlgorithm alg = null;
            byte[] signBytes = null;
            string msg1 = null;
            try {
                // The PrivateKey error is kept as text so it can be logged alongside the OpenSSL
                // error if the second route also fails.
                alg = cert.PrivateKey;
            }
            catch (Exception e) {
                msg1 = e.ToString();
            }
            if (alg != null) {
                RSAPKCS1SignatureFormatter RSAFormatter = new RSAPKCS1SignatureFormatter();
                RSAFormatter.SetKey(alg);
                RSAFormatter.SetHashAlgorithm("SHA1");
                signBytes = RSAFormatter.CreateSignature(hashedBytes);
            }
            else {
                try {
                    string psw = EncryptPassword(passwd, user.IsGM);
                    using (BIO bio = new BIO(file.ReadFile()))
                    using (PKCS12 p12 = new PKCS12(bio, psw)) {
                        OpenSSL.X509.X509Certificate c = p12.Certificate;
                        //PKCS#1签名：SHA1摘要放在DigestInfo中，与上面的RSAPKCS1SignatureFormatter相同
                        byte[] digestInfo = new DigestInfo(new AlgorithmIdentifier(OiwObjectIdentifiers.IdSha1, DerNull.Instance), hashedBytes).GetDerEncoded();
                        signBytes = c.PrivateKey.GetRSA().PrivateEncrypt(digestInfo, OpenSSL.Crypto.RSA.Padding.PKCS1);
                    }
                }
                catch (Exception e2) {
                    Log.WriteLog(msg1);
                    Log.WriteLog(e2.ToString());
                    throw new ViewException(RetCode.CompError, lang);
                }
            }
            string signature = System.Convert.ToBase64String(signBytes);
            // Only the public certificate (X509ContentType.Cert, DER) is returned, Base64 encoded.
            string userCert = System.Convert.ToBase64String(cert.Export(X509ContentType.Cert));
            return new SignInfo
            {
                UserID = this.UserId,
                Name = this.Name,
                PlainText = plainText,
                SignText = signature,
                Cert = userCert,
                IsGMCer = false
            };
        }

        /// <summary>
        /// 根据密码加密，返回签名结果
        /// </summary>
        internal SignInfo PfxSign(byte[] plainTextBytes, string passwd, LogModel log, LangEnum lang) {
            // Upgrades the password hashing first, then checks the password with BCX509Certificate
            // and signs there. Any exception inside the try, signing included, retries the whole
            // operation with PfxSignTD, unless it is a PasswordError or the loaded certificate is
            // GM. The plaintext is returned Base64 encoded.
            byte[] fileBytes;
            BCX509Certificate cer = null;
            try {
                PasswordCrypToGM(passwd, lang);//版本升级：将当前用户证书的密码加密方式升级为国密
                cer = CheckPasswordBC(passwd, log, lang, out fileBytes);
                string plainText = System.Convert.ToBase64String(plainTextBytes);
                string signature = System.Convert.ToBase64String(cer.Sign(plainTextBytes));
                string userCert = System.Convert.ToBase64String(cer.Export());
                return new SignInfo
                {
                    UserID = UserId,
                    Name = Name,
                    PlainText = plainText,
                    SignText = signature,
                    Cert = userCert,
                    IsGMCer = cer.IsGMCert
                };
            } catch (Exception e) {
                if (TryInBCOnly(cer, e)) {
                    throw;
                }
                else {
                    return PfxSignTD(plainTextBytes, passwd, log, lang);
                }
            }
        }

        /// <summary>
        /// 验证密码
        /// </summary>
        internal void CheckPassword(string passwd, LogModel log, LangEnum lang) {
            // Logs CHECKPW before checking and ignores the log result; failure counting and
            // PSWDERR logging happen inside CheckPasswordBC/TD. A PasswordError from the
            // BCX509Certificate check is final, so one wrong password is counted only once.
            log.UserID = UserId;
            log.UserName = Name;
            log.ActionType = SystemConfig.Action_Type_CHECKPW;
            log.Log();
            byte[] fileBytes=null;
            BCX509Certificate cer = null;
            try {
                cer=CheckPasswordBC(passwd, log, lang, out fileBytes);
            }
            catch (Exception e) {
                if (TryInBCOnly(cer, e)) {
                    throw;
                }
                else {
                    CheckPasswordTD(passwd, log, lang, out fileBytes);//CheckPasswordTD为统一处理类，其抛异常将进入统一处理
                }
            }
        }

        /// <summary>
        /// Refuses with OutOfRange during a lockout. A successful load resets the counter, and only
        /// PasswordError counts as a failure and logs PSWDERR with the JSON of all user records.
        /// Other ViewExceptions pass through uncounted, and exceptions that are not ViewException,
        /// such as from ReadFile, are not caught.
        /// </summary>
        private BCX509Certificate CheckPasswordBC(string passwd, LogModel log, LangEnum lang, out byte[] certBytes) {
            if (CheckPwdPermit(UserId)) {
                try {
                    certBytes = file.ReadFile();
                    var res = CheckPfxPasswdBC(certBytes, passwd, user.IsGM, lang);
                    UpdateFailedPara(UserId, true);
                    return res;
                }
                catch (ViewException e) {
                    if (e.RetCode == RetCode.PasswordError) {
                        UpdateFailedPara(UserId, false);
                        log.UserID = UserId;
                        log.UserName = Name;
                        log.ActionType = SystemConfig.Action_Type_PSWDERR;
                        log.LoginNotes = metaFile.GetUserInfos(lang).ToJson();
                        log.Log();
                    }
                    throw e;
                }
            }
            else
                throw new ViewException(RetCode.OutOfRange, lang);
        }
        /// <summary>
        /// Same counting as CheckPasswordBC, but for X509Certificate2. Because CheckPfxPasswdTD
        /// reports every load failure as PasswordError, unreadable data also counts as a wrong
        /// password here.
        /// </summary>
        private X509Certificate2 CheckPasswordTD(string passwd, LogModel log, LangEnum lang, out byte[] certBytes) {
            if (CheckPwdPermit(UserId)) {
                try {
                    certBytes = file.ReadFile();
                    var res = CheckPfxPasswdTD(certBytes, passwd, user.IsGM, lang);
                    UpdateFailedPara(UserId, true);
                    return res;
                }
                catch (ViewException e) {
                    if (e.RetCode == RetCode.PasswordError) {
                        UpdateFailedPara(UserId, false);
                        log.UserID = UserId;
                        log.UserName = Name;
                        log.ActionType = SystemConfig.Action_Type_PSWDERR;
                        log.LoginNotes = metaFile.GetUserInfos(lang).ToJson();
                        log.Log();
                    }
                    throw e;
                }
            }
            else
                throw new ViewException(RetCode.OutOfRange, lang);
        }
    }

    /// <summary>
    /// Per-user lockout state held in userFailedParaDic: the start of the current failure window
    /// and the number of failures in it.
    /// </summary>
    class CertFileFailedPara
    {
        public DateTime FirstFailedTime { get; set; }
        public int FailedTimes { get; set; }
    }
}
