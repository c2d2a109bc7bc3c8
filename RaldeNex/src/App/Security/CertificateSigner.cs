/*
 * Keeps each user's certificate as an encrypted data file registered in ItemStore, and offers
 * import, password change, export, signing, password checks and removal over it. Import
 * (SignWithCertificate) reads the user id and name from the certificate subject, can re-encrypt
 * the bytes under a new password, and then writes them under a random file name with a fresh
 * random key. Certificates are always opened with HashPassword's Base64 digest of the password,
 * never the password itself. Each load tries CertificateHolder first and, when ShouldRethrow
 * allows, falls back to X509Certificate2, and for password changes also to OpenSSL PKCS12.
 * Instance operations share the static FailureRecords map, which the constructor seeds per user
 * and CanAttempt and RecordAttempt read and update to limit password failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security;
using OpenSSL.Core;

namespace App.Security
{
    /// <summary>
    /// An instance is bound to one user's stored file through _info and _file, while the static
    /// members handle import and the per-user failure counts shared across all instances.
    /// </summary>
    internal sealed class CertificateSigner
    {
        /// <summary>
        /// Registry entry for this user; RekeyFile and UpgradePasswordHash change its Key and
        /// UseSm3 and pass it back to ItemStore.
        /// </summary>
        private CertificateInfo _info;
        /// <summary>
        /// Set only when the data file exists, because otherwise the constructor throws, so
        /// instance methods can use it without a null check.
        /// </summary>
        private ImageFile _file;

        /// <summary>
        /// Order matters here: reject an empty id, look up the entry, seed a failure record, then
        /// open the file or discard the entry and throw.
        /// </summary>
        internal CertificateSigner(string userId, OperatingMode mode)
        {
            if (string.IsNullOrEmpty(userId))
            {
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2604), mode);
            }
            _info = Items.FindItem(userId, mode);
            string path = AppPaths.GetDataPath(_info.FileName);
            // The record is created before the file check, so it exists even if construction then
            // fails; CanAttempt and RecordAttempt index FailureRecords[userId] directly and would
            // throw KeyNotFoundException without it.
            if (!HasFailureRecord(userId))
            {
                FailureRecord record = new FailureRecord();
                record.Count = BlobReader.ReadInt32(2608);
                record.StartTime = DateTime.Now;
                FailureRecords.Add(userId, record);
            }
            if (File.Exists(path))
            {
                byte[] key = Convert.FromBase64String(_info.Key);
                _file = new ImageFile(path, key);
                // A stored key whose length differs from TextCipher.DefaultKeySize triggers
                // RekeyFile; keys made by StoreCertificate already have that length and skip this.
                if (key.Length != TextCipher.DefaultKeySize)
                {
                    RekeyFile(mode);
                    return;
                }
            }
            else
            {
                // The registry entry is dropped before throwing, so later lookups for this id no
                // longer point at a missing file.
                Items.RemoveByName(userId, mode);
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2612), mode);
            }
        }

        private static ItemStore Items = ItemStore.Instance;
        private static readonly string SubjectPrefix = BlobStringReader.ReadInternedString(3747);
        /// <summary>
        /// Process-wide map from user id to failure count and window start, shared by every
        /// instance and cleared per user only by RemoveCertificate.
        /// </summary>
        private static Dictionary<string, FailureRecord> FailureRecords = new Dictionary<string, FailureRecord>();
        /// <summary>
        /// MaxFailures and LockMinutes give the failure threshold and the window length that
        /// CanAttempt and RecordAttempt compare against.
        /// </summary>
        private static int MaxFailures = BlobReader.ReadInt32(2616);
        private static int LockMinutes = BlobReader.ReadInt32(2620);

        /// <summary>
        /// Scans the keys with ordinal string.Equals, which matches the dictionary's default
        /// comparer, so the result agrees with a ContainsKey lookup; the two outcomes return two
        /// different values read through BlobReader.
        /// </summary>
        private static bool HasFailureRecord(string userId)
        {
            bool found = BlobReader.ReadInt32(2296) != 0;
            foreach (string key in FailureRecords.Keys)
            {
                if (string.Equals(key, userId))
                {
                    found = BlobReader.ReadInt32(2300) != 0;
                    break;
                }
            }
            return found;
        }

        /// <summary>
        /// Encodes the password as UTF-8, digests it with SM3 or MD5, and returns the digest as
        /// Base64; for example MD5's 16 bytes become a 24-character string ending in "==". An empty
        /// password yields an empty string, but the loaders reject empty passwords before they call
        /// this.
        /// </summary>
        private static string HashPassword(string password, bool useSm3)
        {
            if (string.IsNullOrEmpty(password))
            {
                return string.Empty;
            }
            byte[] hash = null;
            byte[] bytes = Encoding.UTF8.GetBytes(password);
            if (useSm3)
            {
                // The buffer size and the update and output offsets come from BlobReader; DoFinal
                // writes the full SM3 digest at the given offset, so the buffer must be large
                // enough to hold it.
                hash = new byte[BlobReader.ReadInt32(2304)];
                SM3Digest digest = new SM3Digest();
                digest.BlockUpdate(bytes, BlobReader.ReadInt32(2308), bytes.Length);
                digest.DoFinal(hash, BlobReader.ReadInt32(2312));
                digest.Reset();
            }
            else
            {
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                hash = md5.ComputeHash(bytes);
                md5.Dispose();
            }
            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Decides whether a caller rethrows or falls back to the X509Certificate2 path. A
        /// ResolutionException whose Stage equals the value read at the first check returns a fixed
        /// flag. Any other error is decided by the holder's IsSm2 when one was created, so an SM2
        /// certificate's error propagates and a non-SM2 one falls through. When no holder exists, a
        /// second fixed flag decides.
        /// </summary>
        private static bool ShouldRethrow(CertificateHolder certificate, Exception exception)
        {
            ResolutionException resolution = exception as ResolutionException;
            if (exception == null || resolution == null || (int)resolution.Stage != BlobReader.ReadInt32(2316))
            {
                if (certificate != null)
                {
                    return certificate.IsSm2;
                }
                return BlobReader.ReadInt32(2320) != 0;
            }
            return BlobReader.ReadInt32(2324) != 0;
        }

        /// <summary>
        /// Acts as a validity check on raw certificate bytes: the loaded certificate is discarded,
        /// and only a thrown ResolutionException from either loader reports failure. The result of
        /// Send is not checked here.
        /// </summary>
        internal static void AttachCertificate(byte[] data, string password, bool useSm3, StatusReporter reporter, OperatingMode mode)
        {
            reporter.Action = AppPaths.AttachAction;
            reporter.Message = "";
            reporter.Send();
            CertificateHolder certificate = null;
            try
            {
                certificate = LoadCertificate(data, password, useSm3, mode);
            }
            catch (Exception ex)
            {
                if (ShouldRethrow(certificate, ex))
                {
                    throw;
                }
                // The X509 result is not used; this line only lets a certificate that
                // CertificateHolder cannot read pass if X509Certificate2 can.
                LoadX509Certificate(data, password, useSm3, mode);
            }
        }

        /// <summary>
        /// Imports a certificate. It reads the subject's id component, cuts the user id from it,
        /// takes the name, validates both, re-encrypts the bytes if the password changes, then
        /// stores them. Any error is routed through ShouldRethrow, and the X509 fallback repeats
        /// the whole import from the start.
        /// </summary>
        internal static void SignWithCertificate(byte[] data, string password, string newPassword, string expectedName, bool useSm3, StatusReporter reporter, OperatingMode mode, bool checkName = false)
        {
            CertificateHolder certificate = null;
            try
            {
                certificate = LoadCertificate(data, password, useSm3, mode);
                string idComponent = certificate.GetNameComponent((CertificateHolder.SubjectNameField)BlobReader.ReadInt32(2328), BlobReader.ReadInt32(2332) != 0);
                // Components that are empty or shorter than the minimum read here are rejected
                // before Substring, which would otherwise throw ArgumentOutOfRangeException on a
                // short string.
                if (string.IsNullOrEmpty(idComponent) || idComponent.Length < BlobReader.ReadInt32(2336))
                {
                    throw new ResolutionException((Stage)BlobReader.ReadInt32(2340), mode);
                }
                string userId = idComponent.Substring(BlobReader.ReadInt32(2344), BlobReader.ReadInt32(2348));
                string userName = certificate.GetNameComponent((CertificateHolder.SubjectNameField)BlobReader.ReadInt32(2352), BlobReader.ReadInt32(2356) != 0);
                ValidateImport(userName, expectedName, checkName, password, newPassword, mode);
                // When both passwords are equal, the original bytes are stored unchanged and no
                // re-encryption is attempted.
                byte[] content = string.Equals(password, newPassword) ? data : ChangePassword(data, password, newPassword, useSm3, mode);
                StoreCertificate(userId, userName, content, certificate.IsSm2, useSm3, reporter, mode);
            }
            catch (Exception ex)
            {
                if (ShouldRethrow(certificate, ex))
                {
                    throw;
                }
                SignWithX509Certificate(data, password, newPassword, expectedName, useSm3, reporter, mode, checkName);
            }
        }

        /// <summary>
        /// Runs the same import over X509Certificate2. The subject must contain SubjectPrefix, and
        /// two regexes cut the id from it: the first finds the prefix plus a pattern, and the
        /// second picks the id out of that match.
        /// </summary>
        private static void SignWithX509Certificate(byte[] data, string password, string newPassword, string expectedName, bool useSm3, StatusReporter reporter, OperatingMode mode, bool checkName = false)
        {
            X509Certificate2 certificate = LoadX509Certificate(data, password, useSm3, mode);
            string subject = certificate.Subject;
            if (!subject.Contains(SubjectPrefix))
            {
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2360), mode);
            }
            // SubjectPrefix is concatenated without Regex.Escape, so any regex metacharacters in
            // it act as pattern syntax.
            Regex prefixPattern = new Regex(string.Concat(SubjectPrefix, BlobStringReader.ReadInternedString(3535)));
            Regex idPattern = new Regex(BlobStringReader.ReadInternedString(3560));
            // If either match fails, Value is an empty string, so the check below catches it
            // instead of a null.
            string userId = idPattern.Match(prefixPattern.Match(subject).Value).Value;
            if (string.IsNullOrEmpty(userId) || userId.Length != BlobReader.ReadInt32(2364))
            {
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2368), mode);
            }
            string userName = certificate.GetNameInfo((X509NameType)BlobReader.ReadInt32(2372), BlobReader.ReadInt32(2376) != 0);
            ValidateImport(userName, expectedName, checkName, password, newPassword, mode);
            byte[] content = string.Equals(password, newPassword) ? data : ChangePassword(data, password, newPassword, useSm3, mode);
            // No SM2 test is possible on this path, so the certificate kind comes from a fixed
            // flag instead of the certificate.
            StoreCertificate(userId, userName, content, BlobReader.ReadInt32(2380) != 0, useSm3, reporter, mode);
        }

        /// <summary>
        /// The name comparison is ordinal and case-sensitive, and runs only when checkName is set;
        /// the new password's length check always runs.
        /// </summary>
        private static void ValidateImport(string userName, string expectedName, bool checkName, string password, string newPassword, OperatingMode mode)
        {
            if (checkName)
            {
                if (!string.Equals(userName, expectedName))
                {
                    throw new ResolutionException((Stage)BlobReader.ReadInt32(2384), mode);
                }
            }
            if (string.IsNullOrEmpty(newPassword) || newPassword.Length < BlobReader.ReadInt32(2388))
            {
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2392), mode);
            }
        }

        /// <summary>
        /// Every import gets a new GUID-based file name and a random key of
        /// TextCipher.DefaultKeySize bytes, so the constructor never rekeys files made here. The
        /// reporter must accept the message before anything is written, and the file is written
        /// before the entry is saved so that a saved entry refers to an existing file.
        /// </summary>
        private static void StoreCertificate(string userId, string userName, byte[] data, bool isSm2, bool useSm3, StatusReporter reporter, OperatingMode mode)
        {
            string fileName = string.Concat(Guid.NewGuid().ToString(), BlobStringReader.ReadInternedString(3571));
            SecureRandom random = new SecureRandom();
            byte[] key = random.GenerateSeed(TextCipher.DefaultKeySize);
            CertificateInfo info = new CertificateInfo();
            info.UserId = userId;
            info.UserName = userName;
            info.FileName = fileName;
            info.Key = Convert.ToBase64String(key);
            info.UseSm3 = useSm3;
            info.IsValid = BlobReader.ReadInt32(2396) != 0;
            reporter.UserId = userId;
            reporter.UserName = userName;
            string kind = isSm2 ? BlobStringReader.ReadInternedString(3655) : BlobStringReader.ReadInternedString(3644);
            // The message embeds the new file name and the SM2 or non-SM2 label chosen above,
            // between fixed leading and trailing texts.
            reporter.Message = string.Concat(BlobStringReader.ReadInternedString(3580), string.Format(BlobStringReader.ReadInternedString(3583), fileName, kind), BlobStringReader.ReadInternedString(3664));
            if (!reporter.Send())
            {
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2400), mode);
            }
            ImageFile file = new ImageFile(info.FullPath, key);
            file.Write(data, BlobReader.ReadInt32(2404) != 0);
            Items.Save(info, mode);
        }

        /// <summary>
        /// When verify is set, the password must open the certificate, and that attempt counts
        /// toward the lockout, before the entry is removed; with verify false, removal needs no
        /// password.
        /// </summary>
        internal static void SignFile(string userId, string password, StatusReporter reporter, OperatingMode mode, bool verify = true)
        {
            if (verify)
            {
                CertificateHolder certificate = null;
                CertificateSigner signer = new CertificateSigner(userId, mode);
                byte[] data;
                try
                {
                    signer.OpenCertificate(password, reporter, mode, out data);
                }
                catch (Exception ex)
                {
                    // The local certificate is never assigned in this method, so ShouldRethrow
                    // decides only from the exception's Stage and the fixed flag.
                    if (ShouldRethrow(certificate, ex))
                    {
                        throw;
                    }
                    signer.OpenX509Certificate(password, reporter, mode, out data);
                }
            }
            RemoveCertificate(userId, reporter, mode);
        }

        /// <summary>
        /// Does nothing when the id has no entry. Otherwise the reporter must approve, then the
        /// file is deleted, the entry removed and the failure record dropped, so a later re-import
        /// of the same id starts with no failure history.
        /// </summary>
        private static void RemoveCertificate(string userId, StatusReporter reporter, OperatingMode mode)
        {
            CertificateInfo info = Items.FindItem(userId, mode);
            if (info != null)
            {
                reporter.UserId = info.UserId;
                reporter.UserName = info.UserName;
                reporter.Action = AppPaths.RemoveAction;
                reporter.Message = string.Concat(BlobStringReader.ReadInternedString(3580), string.Format(BlobStringReader.ReadInternedString(3667), info.FileName), BlobStringReader.ReadInternedString(3664));
                if (!reporter.Send())
                {
                    throw new ResolutionException((Stage)BlobReader.ReadInt32(2408), mode);
                }
                File.Delete(AppPaths.GetDataPath(info.FullPath));
                Items.RemoveByName(userId, mode);
                if (HasFailureRecord(userId))
                {
                    FailureRecords.Remove(userId);
                }
            }
        }

        /// <summary>
        /// Opens the PKCS#12 bytes with the old hash, changes them to the new hash, and serialises
        /// the result through a memory BIO. An OpenSslException from the change becomes a
        /// ResolutionException with its own Stage.
        /// </summary>
        private static byte[] ChangePasswordWithOpenSsl(byte[] data, string password, string newPassword, bool useSm3, OperatingMode mode)
        {
            string oldHash = HashPassword(password, useSm3);
            string newHash = HashPassword(newPassword, useSm3);
            BIO input = new BIO(data);
            byte[] result = null;
            using (OpenSSL.X509.PKCS12 pkcs12 = new OpenSSL.X509.PKCS12(input, oldHash))
            {
                try
                {
                    pkcs12.ChangePassword(oldHash, newHash);
                }
                catch (OpenSslException)
                {
                    throw new ResolutionException((Stage)BlobReader.ReadInt32(2412), mode);
                }
                using (BIO output = BIO.MemoryBuffer())
                {
                    pkcs12.Write(output);
                    // Reads exactly the number of bytes the write reported, from the memory
                    // buffer.
                    ArraySegment<byte> segment = output.ReadBytes((int)output.NumberWritten);
                    result = segment.Array;
                }
            }
            return result;
        }

        /// <summary>
        /// Last fallback: it loads with the old password, which throws ResolutionException on
        /// failure, and exports in a content type read from BlobReader under the new hash.
        /// </summary>
        private static byte[] ChangePasswordWithX509(byte[] data, string password, string newPassword, bool useSm3, OperatingMode mode)
        {
            X509Certificate2 certificate = LoadX509Certificate(data, password, useSm3, mode);
            string newHash = HashPassword(newPassword, useSm3);
            byte[] result = certificate.Export((X509ContentType)BlobReader.ReadInt32(2416), newHash);
            return result;
        }

        private static byte[] ChangePassword(byte[] data, string password, string newPassword, bool useSm3, OperatingMode mode)
        {
            byte[] result = null;
            CertificateHolder certificate = null;
            bool useFallback = BlobReader.ReadInt32(2420) != 0;
            try
            {
                certificate = new CertificateHolder(data, HashPassword(password, useSm3));
                result = certificate.ExportPkcs12(HashPassword(newPassword, useSm3));
            }
            catch (Exception ex)
            {
                SecureFileWriter.WriteProtectedFile(ex.ToString());
                // Turns the bool into 1 or 0 and compares it with a value from BlobReader, so
                // whether the fallbacks run depends on both ShouldRethrow and that value.
                useFallback = (ShouldRethrow(certificate, ex) ? 1 : 0) == BlobReader.ReadInt32(2424);
                result = null;
            }
            if (useFallback)
            {
                // If the holder succeeded, result is non-null, so neither fallback runs even when
                // useFallback was set at the start.
                if (result == null)
                {
                    try
                    {
                        result = ChangePasswordWithOpenSsl(data, password, newPassword, useSm3, mode);
                    }
                    catch (Exception ex)
                    {
                        SecureFileWriter.WriteProtectedFile(ex.ToString());
                        result = null;
                    }
                    if (result == null)
                    {
                        result = ChangePasswordWithX509(data, password, newPassword, useSm3, mode);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Each failure maps to a separate Stage, so callers can tell apart an empty password,
        /// unreadable data, an IOException whose message contains a known text, other IOExceptions,
        /// and other errors. Null data, and data no longer than the threshold, fall through to the
        /// final throw.
        /// </summary>
        private static CertificateHolder LoadCertificate(byte[] data, string password, bool useSm3, OperatingMode mode)
        {
            if (string.IsNullOrEmpty(password))
            {
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2428), mode);
            }
            if (data != null)
            {
                // The length must be strictly greater than the value read here; data exactly that
                // long is rejected like null.
                if (data.Length > BlobReader.ReadInt32(2432))
                {
                    try
                    {
                        CertificateHolder certificate = new CertificateHolder(data, HashPassword(password, useSm3));
                        return certificate;
                    }
                    catch (IOException ex)
                    {
                        // Only this matched IOException case is not logged before it is converted.
                        if (ex.Message.Contains(BlobStringReader.ReadInternedString(3700)))
                        {
                            throw new ResolutionException((Stage)BlobReader.ReadInt32(2436), mode);
                        }
                        SecureFileWriter.WriteProtectedFile(ex.ToString());
                        throw new ResolutionException((Stage)BlobReader.ReadInt32(2440), mode);
                    }
                    catch (Exception ex)
                    {
                        SecureFileWriter.WriteProtectedFile(ex.ToString());
                        throw new ResolutionException((Stage)BlobReader.ReadInt32(2444), mode);
                    }
                }
            }
            throw new ResolutionException((Stage)BlobReader.ReadInt32(2448), mode);
        }

        /// <summary>
        /// Same guards as LoadCertificate, but any construction error becomes the same logged
        /// ResolutionException. The key storage flags come from BlobReader.
        /// </summary>
        private static X509Certificate2 LoadX509Certificate(byte[] data, string password, bool useSm3, OperatingMode mode)
        {
            if (string.IsNullOrEmpty(password))
            {
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2452), mode);
            }
            if (data != null)
            {
                if (data.Length > BlobReader.ReadInt32(2456))
                {
                    try
                    {
                        X509Certificate2 certificate = new X509Certificate2(data, HashPassword(password, useSm3), (X509KeyStorageFlags)BlobReader.ReadInt32(2460));
                        return certificate;
                    }
                    catch (Exception ex)
                    {
                        SecureFileWriter.WriteProtectedFile(ex.ToString());
                        throw new ResolutionException((Stage)BlobReader.ReadInt32(2464), mode);
                    }
                }
            }
            throw new ResolutionException((Stage)BlobReader.ReadInt32(2468), mode);
        }

        /// <summary>
        /// Needs the user's record to exist, which the constructor ensures. It returns one flag
        /// while Count is at or above MaxFailures and StartTime plus LockMinutes is still in the
        /// future. In every other case, including after the window has passed, it returns the other
        /// flag.
        /// </summary>
        private static bool CanAttempt(string userId)
        {
            if (FailureRecords[userId].Count >= MaxFailures)
            {
                DateTime start = FailureRecords[userId].StartTime;
                if (start.AddMinutes(LockMinutes) > DateTime.Now)
                {
                    return BlobReader.ReadInt32(2472) != 0;
                }
            }
            return BlobReader.ReadInt32(2476) != 0;
        }

        /// <summary>
        /// On success, Count is set to a fixed value. On failure, a zero count first starts the
        /// window at the current time. A failure inside the window adds a fixed step to Count. A
        /// failure after it restarts the window: with StartTime at 10:00, a failure at 10:00 plus
        /// LockMinutes plus one minute sets StartTime to the current time and resets Count.
        /// </summary>
        private static void RecordAttempt(string userId, bool succeeded)
        {
            if (succeeded)
            {
                FailureRecords[userId].Count = BlobReader.ReadInt32(2480);
                return;
            }
            if (FailureRecords[userId].Count == 0)
            {
                FailureRecords[userId].StartTime = DateTime.Now;
            }
            DateTime start = FailureRecords[userId].StartTime;
            if (start.AddMinutes(LockMinutes) > DateTime.Now)
            {
                FailureRecord record = FailureRecords[userId];
                record.Count = record.Count + BlobReader.ReadInt32(2484);
                return;
            }
            FailureRecords[userId].StartTime = DateTime.Now;
            FailureRecords[userId].Count = BlobReader.ReadInt32(2488);
        }

        /// <summary>
        /// Works on a copy of the file: it opens the file, copies the resulting key into _info and
        /// passes the entry to ItemStore. On any error it logs and copies the backup back over the
        /// file. The finally block deletes the backup in both cases.
        /// </summary>
        private void RekeyFile(OperatingMode mode)
        {
            string backupPath = string.Concat(_info.FullPath, BlobStringReader.ReadInternedString(3729));
            File.Copy(_info.FullPath, backupPath, BlobReader.ReadInt32(2492) != 0);
            try
            {
                try
                {
                    _file.Open(null, null);
                    _info.Key = _file.Key;
                    Items.Remove(_info, mode);
                }
                catch (Exception ex)
                {
                    SecureFileWriter.WriteProtectedFile(ex.ToString());
                    File.Copy(backupPath, _info.FullPath, BlobReader.ReadInt32(2496) != 0);
                }
            }
            finally
            {
                File.Delete(backupPath);
            }
        }

        /// <summary>
        /// Runs only for entries not yet marked UseSm3. It decodes the file with one hash flavour,
        /// re-exports it with the other, writes it back and updates the entry. Errors are only
        /// logged, so signing goes on with the file as it was.
        /// </summary>
        private void UpgradePasswordHash(string password, OperatingMode mode)
        {
            if (!_info.UseSm3)
            {
                try
                {
                    byte[] data = _file.ReadBytes();
                    CertificateHolder certificate = new CertificateHolder(data, HashPassword(password, BlobReader.ReadInt32(2500) != 0));
                    byte[] content = certificate.ExportPkcs12(HashPassword(password, BlobReader.ReadInt32(2504) != 0));
                    _file.Write(content, BlobReader.ReadInt32(2508) != 0);
                    _info.UseSm3 = BlobReader.ReadInt32(2512) != 0;
                    Items.Remove(_info, mode);
                }
                catch (Exception ex)
                {
                    SecureFileWriter.WriteProtectedFile(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Checks the lockout before reading the file. A successful load records an attempt. A
        /// ResolutionException with the Stage read below records an attempt and sends a
        /// password-error report built from ItemStore's text. Every ResolutionException is
        /// rethrown, and other exception types propagate without recording anything.
        /// </summary>
        private CertificateHolder OpenCertificate(string password, StatusReporter reporter, OperatingMode mode, out byte[] data)
        {
            CertificateHolder result;
            if (CanAttempt(UserId))
            {
                try
                {
                    data = _file.ReadBytes();
                    CertificateHolder certificate = LoadCertificate(data, password, _info.UseSm3, mode);
                    RecordAttempt(UserId, BlobReader.ReadInt32(2516) != 0);
                    result = certificate;
                }
                catch (ResolutionException ex)
                {
                    if ((int)ex.Stage == BlobReader.ReadInt32(2520))
                    {
                        RecordAttempt(UserId, BlobReader.ReadInt32(2524) != 0);
                        reporter.UserId = UserId;
                        reporter.UserName = UserName;
                        reporter.Action = AppPaths.PasswordErrorAction;
                        reporter.Message = Items.ReadItems(mode).GetText();
                        reporter.Send();
                    }
                    throw ex;
                }
            }
            else
            {
                // When CanAttempt refuses, the file is never read and no attempt is recorded.
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2528), mode);
            }
            return result;
        }

        /// <summary>
        /// Mirrors OpenCertificate over X509Certificate2, with the same lockout check, attempt
        /// recording and password-error report.
        /// </summary>
        private X509Certificate2 OpenX509Certificate(string password, StatusReporter reporter, OperatingMode mode, out byte[] data)
        {
            X509Certificate2 result;
            if (CanAttempt(UserId))
            {
                try
                {
                    data = _file.ReadBytes();
                    X509Certificate2 certificate = LoadX509Certificate(data, password, _info.UseSm3, mode);
                    RecordAttempt(UserId, BlobReader.ReadInt32(2532) != 0);
                    result = certificate;
                }
                catch (ResolutionException ex)
                {
                    if ((int)ex.Stage == BlobReader.ReadInt32(2536))
                    {
                        RecordAttempt(UserId, BlobReader.ReadInt32(2540) != 0);
                        reporter.UserId = UserId;
                        reporter.UserName = UserName;
                        reporter.Action = AppPaths.PasswordErrorAction;
                        reporter.Message = Items.ReadItems(mode).GetText();
                        reporter.Send();
                    }
                    throw ex;
                }
            }
            else
            {
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2544), mode);
            }
            return result;
        }

        /// <summary>
        /// The equality test is ordinal, the new password must meet the minimum length, and the
        /// reporter must approve the change, or a ResolutionException with a separate Stage is
        /// thrown for each case.
        /// </summary>
        private void ValidatePasswordChange(string password, string newPassword, StatusReporter reporter, OperatingMode mode)
        {
            if (password == newPassword)
            {
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2548), mode);
            }
            if (string.IsNullOrEmpty(newPassword) || newPassword.Length < BlobReader.ReadInt32(2552))
            {
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2556), mode);
            }
            reporter.UserId = UserId;
            reporter.UserName = UserName;
            reporter.Action = AppPaths.ChangePasswordAction;
            if (!reporter.Send())
            {
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2560), mode);
            }
        }

        /// <summary>
        /// Signs the SHA-1 digest of data with RSA PKCS#1. It uses the .NET private key when one
        /// can be read, and otherwise reloads the PKCS#12 file through OpenSSL and signs a DER
        /// DigestInfo with the raw private key.
        /// </summary>
        private SignRequest CreateSignatureWithX509(byte[] data, string password, StatusReporter reporter, OperatingMode mode)
        {
            byte[] content;
            X509Certificate2 certificate = OpenX509Certificate(password, reporter, mode, out content);
            string encodedData = Convert.ToBase64String(data);
            SHA1 sha1 = SHA1.Create();
            byte[] hash = sha1.ComputeHash(data);
            AsymmetricAlgorithm privateKey = null;
            byte[] signature = null;
            string keyError = null;
            try
            {
                privateKey = certificate.PrivateKey;
            }
            catch (Exception ex)
            {
                // The error text is kept but not logged yet; it is written only if the OpenSSL
                // path below also fails.
                keyError = ex.ToString();
            }
            if (privateKey != null)
            {
                RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter();
                formatter.SetKey(privateKey);
                // The algorithm name must name SHA-1, since hash is a SHA-1 digest and the
                // formatter wraps it under that identifier.
                formatter.SetHashAlgorithm(BlobStringReader.ReadInternedString(3738));
                signature = formatter.CreateSignature(hash);
            }
            else
            {
                try
                {
                    string passwordHash = HashPassword(password, _info.UseSm3);
                    using (BIO input = new BIO(_file.ReadBytes()))
                    using (OpenSSL.X509.PKCS12 pkcs12 = new OpenSSL.X509.PKCS12(input, passwordHash))
                    {
                        OpenSSL.X509.X509Certificate opensslCertificate = pkcs12.Certificate;
                        // PKCS#1: the SHA-1 digest goes inside a DigestInfo, as the formatter above does.
                        byte[] digestInfo = new Org.BouncyCastle.Asn1.X509.DigestInfo(new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(Org.BouncyCastle.Asn1.Oiw.OiwObjectIdentifiers.IdSha1, Org.BouncyCastle.Asn1.DerNull.Instance), hash).GetDerEncoded();
                        signature = opensslCertificate.PrivateKey.GetRSA().PrivateEncrypt(digestInfo, (OpenSSL.Crypto.RSA.Padding)BlobReader.ReadInt32(2564));
                    }
                }
                catch (Exception ex)
                {
                    // Both errors are logged before the combined failure is converted into one
                    // ResolutionException.
                    SecureFileWriter.WriteProtectedFile(keyError);
                    SecureFileWriter.WriteProtectedFile(ex.ToString());
                    throw new ResolutionException((Stage)BlobReader.ReadInt32(2568), mode);
                }
            }
            string encodedSignature = Convert.ToBase64String(signature);
            string encodedCertificate = Convert.ToBase64String(certificate.Export((X509ContentType)BlobReader.ReadInt32(2572)));
            SignRequest request = new SignRequest();
            request.UserId = UserId;
            request.UserName = UserName;
            request.Data = encodedData;
            request.Signature = encodedSignature;
            request.Certificate = encodedCertificate;
            // The X509 path never reports SM2 from the certificate; the kind is a fixed flag.
            request.IsSm2 = BlobReader.ReadInt32(2576) != 0;
            return request;
        }

        internal string UserId
        {
            get { return _info.UserId; }
        }

        internal string UserName
        {
            get { return _info.UserName; }
        }

        /// <summary>
        /// The reporter must approve first. Opening the certificate checks the password under the
        /// lockout and returns the raw file bytes. When keepFormat is false and the entry uses SM3,
        /// the bytes are re-exported under HashPassword(password, false), which is the MD5 hash,
        /// since keepFormat is false in that branch.
        /// </summary>
        internal byte[] GetSignatureBytes(string password, bool keepFormat, StatusReporter reporter, OperatingMode mode, out SignedMessageBase message)
        {
            reporter.UserId = UserId;
            reporter.UserName = UserName;
            reporter.Action = AppPaths.SignAction;
            if (!reporter.Send())
            {
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2580), mode);
            }
            byte[] data;
            CertificateHolder certificate = null;
            try
            {
                certificate = OpenCertificate(password, reporter, mode, out data);
            }
            catch (Exception ex)
            {
                if (ShouldRethrow(certificate, ex))
                {
                    throw;
                }
                // After this fallback, certificate stays null, which is why the holder is rebuilt
                // from data further down.
                OpenX509Certificate(password, reporter, mode, out data);
            }
            SignedMessageBase result = new SignedMessageBase();
            result.IsValid = BlobReader.ReadInt32(2584) != 0;
            result.UserName = UserName;
            result.UserId = UserId;
            message = result;
            if (!keepFormat)
            {
                if (_info.UseSm3)
                {
                    if (certificate == null)
                    {
                        certificate = new CertificateHolder(data, HashPassword(password, _info.UseSm3));
                    }
                    data = certificate.ExportPkcs12(HashPassword(password, keepFormat));
                }
            }
            return data;
        }

        /// <summary>
        /// Validates and approves the change, re-encrypts the file's bytes, and writes them back. A
        /// ResolutionException with the Stage read below counts as a failed attempt and is reported
        /// before it is rethrown. A null or empty result, as ChangePassword can return, throws
        /// instead of overwriting the file.
        /// </summary>
        internal void ExportCertificateToFile(string password, string newPassword, StatusReporter reporter, OperatingMode mode)
        {
            ValidatePasswordChange(password, newPassword, reporter, mode);
            byte[] content = null;
            try
            {
                content = ChangePassword(_file.ReadBytes(), password, newPassword, _info.UseSm3, mode);
            }
            catch (ResolutionException ex)
            {
                if ((int)ex.Stage == BlobReader.ReadInt32(2588))
                {
                    RecordAttempt(UserId, BlobReader.ReadInt32(2592) != 0);
                    reporter.UserId = UserId;
                    reporter.UserName = UserName;
                    reporter.Action = AppPaths.PasswordErrorAction;
                    reporter.Message = Items.ReadItems(mode).GetText();
                    reporter.Send();
                }
                throw ex;
            }
            if (content == null || content.Length == 0)
            {
                throw new ResolutionException((Stage)BlobReader.ReadInt32(2596), mode);
            }
            _file.Write(content, BlobReader.ReadInt32(2600) != 0);
        }

        /// <summary>
        /// UpgradePasswordHash must run before opening, so that the load uses the updated UseSm3
        /// flag and file. The holder signs the data and supplies its encoded certificate and SM2
        /// kind. When ShouldRethrow allows, any error in this chain is retried through
        /// CreateSignatureWithX509, which opens the file again.
        /// </summary>
        internal SignRequest CreateSignature(byte[] data, string password, StatusReporter reporter, OperatingMode mode)
        {
            byte[] content;
            CertificateHolder certificate = null;
            try
            {
                UpgradePasswordHash(password, mode);
                certificate = OpenCertificate(password, reporter, mode, out content);
                string encodedData = Convert.ToBase64String(data);
                string encodedSignature = Convert.ToBase64String(certificate.Sign(data));
                string encodedCertificate = Convert.ToBase64String(certificate.GetEncoded());
                SignRequest request = new SignRequest();
                request.UserId = UserId;
                request.UserName = UserName;
                request.Data = encodedData;
                request.Signature = encodedSignature;
                request.Certificate = encodedCertificate;
                request.IsSm2 = certificate.IsSm2;
                return request;
            }
            catch (Exception ex)
            {
                if (ShouldRethrow(certificate, ex))
                {
                    throw;
                }
                return CreateSignatureWithX509(data, password, reporter, mode);
            }
        }

        /// <summary>
        /// Announces the attach action, without checking whether Send succeeds, then verifies the
        /// password by opening the certificate; the loaded bytes are not used further.
        /// </summary>
        internal void AttachCertificate(string password, StatusReporter reporter, OperatingMode mode)
        {
            reporter.UserId = UserId;
            reporter.UserName = UserName;
            reporter.Action = AppPaths.AttachAction;
            reporter.Send();
            byte[] data = null;
            CertificateHolder certificate = null;
            try
            {
                certificate = OpenCertificate(password, reporter, mode, out data);
            }
            catch (Exception ex)
            {
                if (ShouldRethrow(certificate, ex))
                {
                    throw;
                }
                OpenX509Certificate(password, reporter, mode, out data);
            }
        }
    }
}
