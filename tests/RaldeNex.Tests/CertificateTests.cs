/*
 * Integration tests that drive the running service through HTTPS form posts and check the reply
 * codes, the returned data, the files on disk and the lines in the audit server's log. Almost
 * every test starts by importing a fresh user with Import, so the tests share one service and one
 * data folder but no two of them touch the same user. Code reads a reply's retCode, and Data first
 * asserts that code is zero and then returns the data map. Some tests also read service state
 * directly, through MetaFile or through CertFile's private failure map via reflection, to check
 * stored files or to rewind a lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using RaldeNex.Model;
using RaldeNex.Util;
using Xunit;

namespace RaldeNex.Tests
{
    /// <summary>
    /// Joins the xUnit collection whose fixture starts the service once, so this class runs one
    /// test at a time alongside HttpsSetupTests and shares that running service.
    /// </summary>
    [Collection("service")]
    public class CertificateTests
    {
        /// <summary>
        /// The raw password the service receives; the PKCS#12 files themselves are protected by
        /// ServiceFixture.Hash of it, not by this text.
        /// </summary>
        private const string Password = "secret1";
        /// <summary>
        /// Injected by xUnit; used only to stop and restart the audit server.
        /// </summary>
        private readonly ServiceFixture fixture;

        public CertificateTests(ServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Imports a new user through the service and returns its id (the first 6 characters of
        /// SERIALNUMBER); each call makes a new id.
        /// </summary>
        private static int nextId = 100000;
        /// <summary>
        /// The PKCS#12 is protected with the same isGM hash choice that is posted with it. The test
        /// at CheckPassword shows that a mismatch between the two is answered with PasswordError,
        /// and here that would fail the assert.
        /// </summary>
        private static string Import(bool sm2, bool isGM, string password = Password, string newPassword = Password)
        {
            // Pre-increment, so the first call yields "100001".
            string userId = (++nextId).ToString();
            // SERIALNUMBER gets "99" appended, so its first six characters are the id; for
            // example, id 100001 gives serial "10000199" and CN "User100001", and the userName
            // posted must match that CN.
            var reply = ServiceFixture.Post("ImportCert", "cert", Convert.ToBase64String(ServiceFixture.MakePfx(sm2, userId + "99", "User" + userId, password, isGM)),
                "userName", "User" + userId, "passwd", password, "newPasswd", newPassword, "isGM", isGM.ToString().ToLower());
            Assert.Equal(0, reply["retCode"]);
            return userId;
        }

        /// <summary>
        /// The JSON deserializer gives small integers back as boxed int, so a direct cast works.
        /// </summary>
        private static int Code(Dictionary<string, object> reply)
        {
            return (int)reply["retCode"];
        }

        /// <summary>
        /// The success assert comes first, so a failing call reports its retCode instead of an
        /// invalid cast or a missing key.
        /// </summary>
        private static Dictionary<string, object> Data(Dictionary<string, object> reply)
        {
            Assert.Equal(0, reply["retCode"]);
            return (Dictionary<string, object>)reply["data"];
        }

        [Fact]
        public void ImportCertStoresTheUserEncryptedAndGetUserItemsListsIt()
        {
            string userId = Import(true, true);

            // The data array is not a generic list, hence the IEnumerable cast; Single fails if
            // the new id is listed zero times or more than once.
            var items = ((IEnumerable)ServiceFixture.Post("GetUserItems")["data"]).Cast<Dictionary<string, object>>();
            var item = items.Single(i => (string)i["userId"] == userId);
            Assert.Equal("User" + userId, item["name"]);
            Assert.Equal(false, item["isAIOW"]);

            // The service runs in the test process, so its metadata can be read directly.
            UserInfo user = MetaFile.Instance.GetUserInfoByUserId(userId, LangEnum.EN);
            Assert.Equal(CrypToSM4.SM4KeyLength, Convert.FromBase64String(user.Key).Length);
            byte[] stored = File.ReadAllBytes(user.CertFilePath);
            // The stored file is encrypted, so reading it as a PKCS#12 under the right password
            // hash must throw.
            Assert.ThrowsAny<Exception>(() => new Pkcs12Store(new MemoryStream(stored), ServiceFixture.Hash(Password, true).ToCharArray()));
            // Decrypting with the user's own SM4 key restores a PKCS#12 that opens under the SM3
            // hash of the password.
            Assert.NotNull(new BCX509Certificate(new CrypToSM4(Convert.FromBase64String(user.Key)).Decrypt(stored), ServiceFixture.Hash(Password, true)));
            // The import's audit line has an empty ActionType and carries the stored file name and
            // isGMCer as JSON.
            Assert.Contains("UserID=" + userId + " UserName=User" + userId + " ActionType= LoginNotes={\"fileName\":\"" + user.CertFileName + "\",\"isGMCer\":true}", ServiceFixture.AuditLog());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SignReturnsASignatureThatVerifiesAgainstTheCertificate(bool sm2)
        {
            // isGM is true for both key types, so the password hash is SM3 even for the RSA case.
            string userId = Import(sm2, true);

            // Non-ASCII text checks that UTF-8 survives the form post; plainText comes back as the
            // Base64 of those UTF-8 bytes.
            var data = Data(ServiceFixture.Post("Sign", "plainText", "转账 100", "userId", userId, "passwd", Password));

            Assert.Equal(userId, data["userId"]);
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("转账 100")), data["plainText"]);
            // isGMCer follows the key type, not the isGM flag: with an RSA key it is false
            // although the import used isGM true.
            Assert.Equal(sm2, data["isGMCer"]);
            BCX509Certificate cert = new BCX509Certificate(Convert.FromBase64String((string)data["cert"]));
            byte[] signature = Convert.FromBase64String((string)data["signText"]);
            if (sm2)
            {
                // An SM2 signature is returned as 64 bytes, two 32-byte halves.
                Assert.Equal(64, signature.Length);
            }
            Assert.True(cert.Verify(Encoding.UTF8.GetBytes("转账 100"), signature));
        }

        [Fact]
        public void SignCompatibleSignsTheTextFollowedByTheTicks()
        {
            string userId = Import(true, true);
            // Taken before the call so that the range check below brackets the moment the service
            // reads its clock; both sides use local DateTime.Now ticks.
            long before = DateTime.Now.Ticks;

            var data = Data(ServiceFixture.Post("SignCompatible", "plainText", "order", "userId", userId, "passwd", Password));

            // The signed bytes are the UTF-8 text followed by an 8-byte Int64: "order" takes 5
            // bytes, so the ticks start at offset 5 and the whole is 5 + 8 = 13 bytes.
            byte[] signed = Convert.FromBase64String((string)data["plainText"]);
            Assert.Equal("order", Encoding.UTF8.GetString(signed, 0, 5));
            long ticks = BitConverter.ToInt64(signed, 5);
            Assert.InRange(ticks, before, DateTime.Now.Ticks);
            Assert.Equal(13, signed.Length);
            Assert.True(new BCX509Certificate(Convert.FromBase64String((string)data["cert"])).Verify(signed, Convert.FromBase64String((string)data["signText"])));
        }

        [Fact]
        public void ChangePasswordReplacesTheOldPassword()
        {
            string userId = Import(true, true);

            // A successful change must make the new password work and the old one fail, as the
            // next two checks show.
            Assert.Equal(0, Code(ServiceFixture.Post("ChangePassword", "userId", userId, "passwd", Password, "newPasswd", "secret2")));

            Assert.Equal(0, Code(ServiceFixture.Post("CheckPassword", "userId", userId, "passwd", "secret2")));
            Assert.Equal((int)RetCode.PasswordError, Code(ServiceFixture.Post("CheckPassword", "userId", userId, "passwd", Password)));
            Assert.Contains("UserID=" + userId + " UserName=User" + userId + " ActionType=MODFPWD", ServiceFixture.AuditLog());
        }

        [Fact]
        public void ExportCertReturnsThePkcs12UnderTheHashAsked()
        {
            // The user is imported as RSA under the SM3 hash, yet it is exported under either hash
            // on request.
            string userId = Import(false, true);

            // isGM chooses the hash that the returned PKCS#12 is protected with: SM3 here and MD5
            // on the next call, as the two BCX509Certificate loads confirm.
            var gm = Data(ServiceFixture.Post("ExportCert", "userId", userId, "passwd", Password, "isGM", "true"));
            var md5 = Data(ServiceFixture.Post("ExportCert", "userId", userId, "passwd", Password, "isGM", "false"));

            Assert.Equal(userId, gm["userId"]);
            Assert.Equal("User" + userId, gm["name"]);
            Assert.NotNull(new BCX509Certificate(Convert.FromBase64String((string)gm["pfx"]), ServiceFixture.Hash(Password, true)));
            Assert.NotNull(new BCX509Certificate(Convert.FromBase64String((string)md5["pfx"]), ServiceFixture.Hash(Password, false)));
            Assert.Contains("UserID=" + userId + " UserName=User" + userId + " ActionType=EXPTCER", ServiceFixture.AuditLog());
        }

        [Fact]
        public void DeleteCertNeedsTheRightPasswordThenRemovesFileAndUser()
        {
            string userId = Import(true, true);
            string path = MetaFile.Instance.GetUserInfoByUserId(userId, LangEnum.EN).CertFilePath;

            // With checkPwd true, a wrong password is refused and the certificate file is left in
            // place.
            Assert.Equal((int)RetCode.PasswordError, Code(ServiceFixture.Post("DeleteCert", "userId", userId, "passwd", "wrong-one", "checkPwd", "true")));
            Assert.True(File.Exists(path));

            Assert.Equal(0, Code(ServiceFixture.Post("DeleteCert", "userId", userId, "passwd", Password, "checkPwd", "true")));

            Assert.False(File.Exists(path));
            // After a successful delete the user is gone, so even the right password answers
            // UserNotFoundError.
            Assert.Equal((int)RetCode.UserNotFoundError, Code(ServiceFixture.Post("CheckPassword", "userId", userId, "passwd", Password)));
            Assert.Contains("UserID=" + userId + " UserName=User" + userId + " ActionType=DELTCER", ServiceFixture.AuditLog());
        }

        [Fact]
        public void CheckPasswordChecksAStoredUserOrAnUploadedPkcs12()
        {
            string userId = Import(true, true);
            // This PKCS#12 is MD5-protected and is passed with cert instead of userId, so the isGM
            // flag posted with it must be false to match.
            string cert = Convert.ToBase64String(ServiceFixture.MakePfx(false, "55555501", "Upload", Password, false));

            Assert.Equal(0, Code(ServiceFixture.Post("CheckPassword", "userId", userId, "passwd", Password)));
            Assert.Equal(0, Code(ServiceFixture.Post("CheckPassword", "cert", cert, "passwd", Password, "isGM", "false")));
            // The same upload checked under the SM3 hash fails, because the posted isGM chooses
            // the hash used to open it.
            Assert.Equal((int)RetCode.PasswordError, Code(ServiceFixture.Post("CheckPassword", "cert", cert, "passwd", Password, "isGM", "true")));
            Assert.Contains("UserID=" + userId + " UserName=User" + userId + " ActionType=CHECKPW", ServiceFixture.AuditLog());
        }

        [Fact]
        public void HarmlessMistakesAnswerTheirCodeAndMessage()
        {
            string userId = Import(true, true);
            byte[] pfx = ServiceFixture.MakePfx(true, "77777701", "Alice", Password, true);
            // Every call reuses one PKCS#12 whose CN is Alice and whose id is "777777", with lang
            // CN so that messages come back in Chinese.
            Func<string, string, string, Dictionary<string, object>> importAlice = (userName, passwd, newPasswd) => ServiceFixture.Post("ImportCert", "lang", "CN",
                "cert", Convert.ToBase64String(pfx), "userName", userName, "passwd", passwd, "newPasswd", newPasswd, "isGM", "true");

            // The checks below run in order. Only the call at the success step stores Alice, so
            // each refusal before it must leave no user behind, or that step would answer
            // UserExistsError instead.
            var empty = importAlice("Alice", "", "");
            Assert.Equal((int)RetCode.PasswordNullError, Code(empty));
            Assert.Equal("密码不能为空", empty["retMsg"]);
            // A five-character new password is rejected as too short.
            Assert.Equal((int)RetCode.PasswordLengthError, Code(importAlice("Alice", Password, "12345")));
            // A userName that differs from the certificate's CN is rejected.
            Assert.Equal((int)RetCode.UserNameError, Code(importAlice("Bob", Password, Password)));
            Assert.Equal((int)RetCode.PasswordError, Code(importAlice("Alice", "wrong-one", "wrong-one")));
            Assert.Equal(0, Code(importAlice("Alice", Password, Password)));
            var exists = importAlice("Alice", Password, Password);
            // A second import of the same certificate is refused, and data carries the existing
            // id, the first six characters of serial "77777701".
            Assert.Equal((int)RetCode.UserExistsError, Code(exists));
            Assert.Equal("777777", exists["data"]);

            // A new password equal to the old one is refused before any length check.
            Assert.Equal((int)RetCode.PasswordSameError1, Code(ServiceFixture.Post("ChangePassword", "userId", userId, "passwd", Password, "newPasswd", Password)));
            Assert.Equal((int)RetCode.PasswordLengthError, Code(ServiceFixture.Post("ChangePassword", "userId", userId, "passwd", Password, "newPasswd", "12345")));
            // With lang EN the message comes back in English; "000000" is never issued, because
            // Import starts at 100001.
            var notFound = ServiceFixture.Post("Sign", "lang", "EN", "plainText", "x", "userId", "000000", "passwd", Password);
            Assert.Equal((int)RetCode.UserNotFoundError, Code(notFound));
            Assert.Equal("User is not found", notFound["retMsg"]);
            Assert.Equal((int)RetCode.PasswordError, Code(ServiceFixture.Post("Sign", "plainText", "x", "userId", userId, "passwd", "wrong-one")));
        }

        [Fact]
        public void FiveWrongPasswordsLockTheUserForThreeMinutes()
        {
            string userId = Import(true, true);
            // Each of the five wrong checks still answers PasswordError; the lock shows only on
            // the next call.
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal((int)RetCode.PasswordError, Code(ServiceFixture.Post("CheckPassword", "userId", userId, "passwd", "wrong-one")));
            }

            // The right password is now refused with OutOfRange, and ChangePassword is blocked as
            // well.
            var locked = ServiceFixture.Post("Sign", "lang", "CN", "plainText", "x", "userId", userId, "passwd", Password);
            Assert.Equal((int)RetCode.OutOfRange, Code(locked));
            Assert.Equal("错误次数超限，请3分钟后再试", locked["retMsg"]);
            Assert.Equal((int)RetCode.OutOfRange, Code(ServiceFixture.Post("ChangePassword", "userId", userId, "passwd", Password, "newPasswd", "secret2")));
            Assert.Contains("UserID=" + userId + " UserName=User" + userId + " ActionType=PSWDERR", ServiceFixture.AuditLog());

            // CertFile keeps its failure records in a private static map keyed by userId,
            // reachable here only through reflection.
            var failures = (Dictionary<string, CertFileFailedPara>)typeof(CertFile).GetField("userFailedParaDic", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // Moving the first failure three minutes into the past lifts the lock, so the window
            // is counted from FirstFailedTime.
            failures[userId].FirstFailedTime = DateTime.Now.AddMinutes(-3);
            Assert.Equal(0, Code(ServiceFixture.Post("Sign", "plainText", "x", "userId", userId, "passwd", Password)));
        }

        [Fact]
        public void CallsThatReportAnswerNetworkErrorWithoutTheAuditServer()
        {
            string userId = Import(true, true);
            // With the audit server down, calls that must report are refused with NetworkError.
            // The finally block restarts the server so that later tests can still log.
            fixture.StopAudit();
            try
            {
                var import = ServiceFixture.Post("ImportCert", "lang", "CN", "cert", Convert.ToBase64String(ServiceFixture.MakePfx(true, "66666601", "Carol", Password, true)),
                    "userName", "Carol", "passwd", Password, "newPasswd", Password, "isGM", "true");
                Assert.Equal((int)RetCode.NetworkError, Code(import));
                Assert.Equal("网络异常，请稍后再试", import["retMsg"]);
                Assert.Equal((int)RetCode.NetworkError, Code(ServiceFixture.Post("ChangePassword", "userId", userId, "passwd", Password, "newPasswd", "secret2")));
                Assert.Equal((int)RetCode.NetworkError, Code(ServiceFixture.Post("ExportCert", "userId", userId, "passwd", Password, "isGM", "true")));
                // checkPwd false skips the password check, so the audit report is what fails this
                // delete.
                Assert.Equal((int)RetCode.NetworkError, Code(ServiceFixture.Post("DeleteCert", "userId", userId, "passwd", Password, "checkPwd", "false")));
            }
            finally
            {
                fixture.StartAudit();
            }
            // The old password still works and Carol's id is unknown, so the refused change,
            // delete and import left no trace.
            Assert.Equal(0, Code(ServiceFixture.Post("CheckPassword", "userId", userId, "passwd", Password)));
            Assert.Equal((int)RetCode.UserNotFoundError, Code(ServiceFixture.Post("CheckPassword", "userId", "666666", "passwd", Password)));
        }

        [Fact]
        public void AnOlder3DESStoreAndUserFileAreMovedToSM4()
        {
            // The legacy user from the fixture's 3DES store still answers to its password.
            Assert.Equal(0, Code(ServiceFixture.Post("CheckPassword", "userId", ServiceFixture.LegacyUserId, "passwd", ServiceFixture.LegacyPassword)));

            // By the time the call has answered, the older store file is gone and the newer one
            // holds the same record encrypted under the SM4 global key.
            Assert.False(File.Exists(SystemConfig.GetFilePathByName("1da4fd75-fc8c-41b7-b80a-0c34ac797803.dat")));
            byte[] store = File.ReadAllBytes(SystemConfig.GetFilePathByName("1da4fd75-fc8c-41b7-b80a-0c34ac797804.dat"));
            Assert.StartsWith(ServiceFixture.LegacyUserId + "|Legacy|legacy.dat|", Encoding.UTF8.GetString(new CrypToSM4(SystemConfig.GetGlobalKey(true)).Decrypt(store)));
            UserInfo user = MetaFile.Instance.GetUserInfoByUserId(ServiceFixture.LegacyUserId, LangEnum.EN);
            byte[] key = Convert.FromBase64String(user.Key);
            // The user key has been replaced by one of SM4 length.
            Assert.Equal(CrypToSM4.SM4KeyLength, key.Length);
            // The certificate file now decrypts with SM4, while the PKCS#12 inside stays under the
            // MD5 hash it was made with.
            Assert.NotNull(new BCX509Certificate(new CrypToSM4(key).Decrypt(File.ReadAllBytes(user.CertFilePath)), ServiceFixture.Hash(ServiceFixture.LegacyPassword, false)));
        }

        /// <summary>
        /// The key sits in a nested SafeContents bag: BouncyCastle's store and Mono's X509Certificate2
        /// don't read it, OpenSSL does. So import, sign and change password go CertFile's fallbacks.
        /// </summary>
        [Fact]
        public void APkcs12ThatBouncyCastleRefusesGoesTheX509Certificate2AndOpenSslWays()
        {
            AsymmetricCipherKeyPair pair;
            X509Certificate certificate = ServiceFixture.MakeCertificate(false, "88888801", "Nested", out pair);
            // The MD5 hash, since this user is imported with isGM false.
            char[] password = ServiceFixture.Hash(Password, false).ToCharArray();
            byte[] salt = new byte[8];
            // The private key is shrouded with 3DES password-based encryption under that hashed
            // password.
            EncryptedPrivateKeyInfo key = EncryptedPrivateKeyInfoFactory.CreateEncryptedPrivateKeyInfo(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc, password, salt, 1024, pair.Private);
            // The key bag is wrapped in a SafeContentsBag, which is the nesting described above.
            SafeBag nested = new SafeBag(PkcsObjectIdentifiers.SafeContentsBag, new DerSequence(new SafeBag(PkcsObjectIdentifiers.Pkcs8ShroudedKeyBag, key.ToAsn1Object())));
            // The certificate bag sits at the top level, beside the nested bag.
            SafeBag cert = new SafeBag(PkcsObjectIdentifiers.CertBag, new CertBag(PkcsObjectIdentifiers.X509Certificate, new DerOctetString(certificate.GetEncoded())).ToAsn1Object());
            ContentInfo bags = new ContentInfo(PkcsObjectIdentifiers.Data, new DerOctetString(new DerSequence(nested, cert).GetEncoded()));
            // One unencrypted Data ContentInfo holds both bags inside the AuthenticatedSafe.
            ContentInfo authSafe = new ContentInfo(PkcsObjectIdentifiers.Data, new DerOctetString(new AuthenticatedSafe(new[] { bags }).GetEncoded()));
            MacData mac = new MacData(new DigestInfo(new AlgorithmIdentifier(OiwObjectIdentifiers.IdSha1, DerNull.Instance), new byte[20]), salt, 1024);
            // The overload that takes the password re-encodes the file and computes the MAC again,
            // so the digest given in mac is not the one that ends up in the file.
            byte[] pfx = Pkcs12Utilities.ConvertToDefiniteLength(new Pfx(authSafe, mac).GetEncoded(), password);

            Assert.Equal(0, Code(ServiceFixture.Post("ImportCert", "cert", Convert.ToBase64String(pfx), "userName", "Nested", "passwd", Password, "newPasswd", Password, "isGM", "false")));

            // "888888" is the first six characters of serial "88888801".
            var signed = Data(ServiceFixture.Post("Sign", "plainText", "abc", "userId", "888888", "passwd", Password));
            // The test verifies with its own public key as SHA1withRSA, which shows the signing
            // path for this key uses that scheme.
            ISigner rsa = SignerUtilities.GetSigner("SHA1withRSA");
            rsa.Init(false, pair.Public);
            rsa.BlockUpdate(Encoding.UTF8.GetBytes("abc"), 0, 3);
            Assert.True(rsa.VerifySignature(Convert.FromBase64String((string)signed["signText"])));
            // The returned certificate is exactly the DER that was packed into the PKCS#12.
            Assert.Equal(Convert.ToBase64String(certificate.GetEncoded()), signed["cert"]);

            // The password change also goes through the fallback: the new password then signs, and
            // the old one is refused.
            Assert.Equal(0, Code(ServiceFixture.Post("ChangePassword", "userId", "888888", "passwd", Password, "newPasswd", "secret2")));
            var resigned = Data(ServiceFixture.Post("Sign", "plainText", "abc", "userId", "888888", "passwd", "secret2"));
            Assert.True(new BCX509Certificate(certificate.GetEncoded()).Verify(Encoding.UTF8.GetBytes("abc"), Convert.FromBase64String((string)resigned["signText"])));
            Assert.Equal((int)RetCode.PasswordError, Code(ServiceFixture.Post("CheckPassword", "userId", "888888", "passwd", Password)));
        }
    }
}
