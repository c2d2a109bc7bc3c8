/*
 * A shared xUnit fixture that runs the service in the test process. The constructor registers the
 * listener certificate with httpcfg, makes sure a Global Key exists under .DEFAULT, recreates the
 * data folder with a legacy store, points ServerUrl at a local audit server, starts that server
 * and invokes OnStart through reflection. Dispose calls OnStop and then stops the audit server.
 * Static helpers post forms to the service, derive password hashes, build PKCS#12 test
 * credentials, run child processes and read the audit log. ServiceCollection ties one fixture
 * instance to the "service" collection.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using RaldeNex;
using RaldeNex.Model;
using RaldeNex.Util;
using Xunit;

namespace RaldeNex.Tests
{
    /// <summary>
    /// The service as the host starts it (OnStart), on a fresh data folder that holds an older 3DES
    /// store with one user, the audit server stand-in on a port of its own (ServerUrl), and Mono's listener
    /// certificate for 127.0.0.1:21587 from HttpsSetup's server.pfx.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The audit server writes here; it is deleted at startup so the file holds only this run's
        /// lines.
        /// </summary>
        public static readonly string AuditFile = Path.Combine(Bin, "audit.log");
        /// <summary>
        /// A port of its own, apart from the service's 21587.
        /// </summary>
        public const int AuditPort = 21589;
        public const string LegacyUserId = "900001";
        public const string LegacyPassword = "legacy-pass";

        /// <summary>
        /// Created with the fixture; it only starts running when OnStart is invoked below.
        /// </summary>
        private readonly RaldeNexService service = new RaldeNexService();
        /// <summary>
        /// Replaced by every StartAudit; StopAudit kills whichever process it holds.
        /// </summary>
        private Process audit;

        public ServiceFixture()
        {
            // Process-wide: every HTTPS request from the tests accepts whatever certificate the
            // listener presents.
            ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
            // Binds the listener port 21587 to HttpsSetup's server.pfx for Mono.
            Run("httpcfg", "-add -port 21587 -p12 server.pfx -pwd <pfx-password>", Bin);
            using (RegistryKey key = Registry.Users.CreateSubKey(@".DEFAULT\Software\BELBERIA\AIOW"))
            {
                // An existing key is kept; otherwise 24 random bytes are stored as Base64.
                if (key.GetValue("Global Key") == null)
                {
                    key.SetValue("Global Key", Convert.ToBase64String(new SecureRandom().GenerateSeed(24)));
                }
            }
            // The data folder is wiped before the legacy store is written and before OnStart, so
            // every run starts from the same state.
            if (Directory.Exists(SystemConfig.DataRootPath))
            {
                Directory.Delete(SystemConfig.DataRootPath, true);
            }
            Directory.CreateDirectory(SystemConfig.DataRootPath);
            WriteLegacyStore();
            // Does nothing if the file is absent.
            File.Delete(AuditFile);
            Configuration config = ConfigurationManager.OpenExeConfiguration(typeof(RaldeNexService).Assembly.Location);
            // Saved to the service assembly's own config file before OnStart, so the setting is on
            // disk when the service starts.
            config.AppSettings.Settings["ServerUrl"].Value = "http://127.0.0.1:" + AuditPort + "/";
            config.Save();
            StartAudit();
            // OnStart is protected, hence reflection; it is given an empty argument array.
            typeof(ServiceBase).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
        }

        /// <summary>
        /// A store and a user file as the version before SM4 wrote them: 3DES under the global key,
        /// a four-field record, a 24-byte user key and an MD5-protected PKCS#12.
        /// </summary>
        private static void WriteLegacyStore()
        {
            byte[] userKey = new SecureRandom().GenerateSeed(24);
            // The user file is an MD5-protected PKCS#12 with serial LegacyUserId + "01", encrypted
            // under the 24-byte user key.
            new CryptFile(SystemConfig.GetFilePathByName("legacy.dat"), userKey).WriteFile(MakePfx(false, LegacyUserId + "01", "Legacy", LegacyPassword, false), false);
            // id|name|file|Base64 key, ending with a newline.
            string record = LegacyUserId + "|Legacy|legacy.dat|" + Convert.ToBase64String(userKey) + "\n";
            // Stored under the older file name and encrypted with GetGlobalKey(false); the
            // migration test checks that this file goes away.
            new CryptFile(SystemConfig.GetFilePathByName("1da4fd75-fc8c-41b7-b80a-0c34ac797803.dat"), SystemConfig.GetGlobalKey(false)).WriteFile(Encoding.UTF8.GetBytes(record), false);
        }

        public void StartAudit()
        {
            audit = Process.Start(new ProcessStartInfo("mono", "AuditServer.exe 127.0.0.1:" + AuditPort + " " + AuditFile) { WorkingDirectory = Bin, UseShellExecute = false });
            // Tries to connect up to 100 times at 100 ms intervals, about 10 s, and returns on the
            // first connection that succeeds; if none succeeds, the loop ends without throwing.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", AuditPort).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void StopAudit()
        {
            // Waits for exit, so the server is down before the caller goes on.
            audit.Kill();
            audit.WaitForExit();
        }

        public void Dispose()
        {
            // The service stops first, then the audit server it reports to.
            typeof(ServiceBase).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            StopAudit();
        }

        public static string Run(string file, string arguments, string workingDirectory, IDictionary<string, string> environment = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { WorkingDirectory = workingDirectory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // A null environment becomes an empty map; each entry overrides the inherited variable
            // of the same name.
            foreach (var variable in environment ?? new Dictionary<string, string>())
            {
                info.EnvironmentVariables[variable.Key] = variable.Value;
            }
            using (Process process = Process.Start(info))
            {
                // Standard output is read to the end before standard error, and the two are
                // returned joined.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// POSTs a form to the service; fields are name, value pairs. Returns the reply's JSON.
        /// </summary>
        public static Dictionary<string, object> Post(string route, params string[] fields)
        {
            List<string> pairs = new List<string>();
            // Fields come in name, value pairs, and only values are URL-encoded: for example
            // ("passwd", "a b") becomes "passwd=a+b". An odd count throws on fields[i + 1].
            for (int i = 0; i < fields.Length; i += 2)
            {
                pairs.Add(fields[i] + "=" + HttpUtility.UrlEncode(fields[i + 1]));
            }
            return PostBody(route, string.Join("&", pairs), "application/x-www-form-urlencoded");
        }

        public static Dictionary<string, object> PostBody(string route, string body, string contentType)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                client.Encoding = Encoding.UTF8;
                // UploadString throws WebException on a non-success HTTP status, so the tests
                // expect error codes inside the JSON rather than as statuses.
                string reply = client.UploadString("https://127.0.0.1:21587/" + route, body);
                // Every reply must be declared UTF-8 JSON.
                Assert.Equal("application/json; charset=utf-8", client.ResponseHeaders[HttpResponseHeader.ContentType]);
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reply);
            }
        }

        /// <summary>
        /// The PKCS#12 password that stands for a user's password: Base64 of its SM3 (GM) or MD5 digest.
        /// </summary>
        public static string Hash(string password, bool gm)
        {
            // MD5 gives 16 bytes, which is 24 Base64 characters; SM3 gives 32 bytes, which is 44
            // characters.
            byte[] data = Encoding.UTF8.GetBytes(password);
            if (!gm)
            {
                return Convert.ToBase64String(MD5.Create().ComputeHash(data));
            }
            byte[] digest = new byte[32];
            SM3Digest sm3 = new SM3Digest();
            sm3.BlockUpdate(data, 0, data.Length);
            sm3.DoFinal(digest, 0);
            return Convert.ToBase64String(digest);
        }

        /// <summary>
        /// A self-signed SM2 or RSA certificate with its key, subject SERIALNUMBER and CN, in a
        /// PKCS#12 protected by Hash(password, gmHash).
        /// </summary>
        public static byte[] MakePfx(bool sm2, string serialNumber, string cn, string password, bool gmHash)
        {
            AsymmetricCipherKeyPair pair;
            X509Certificate certificate = MakeCertificate(sm2, serialNumber, cn, out pair);
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            // One key entry under the alias cn, with a one-certificate chain.
            store.SetKeyEntry(cn, new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(certificate) });
            using (MemoryStream stream = new MemoryStream())
            {
                // The hash string, not the raw password, is the PKCS#12 password.
                store.Save(stream, Hash(password, gmHash).ToCharArray(), new SecureRandom());
                return stream.ToArray();
            }
        }

        public static X509Certificate MakeCertificate(bool sm2, string serialNumber, string cn, out AsymmetricCipherKeyPair pair)
        {
            if (sm2)
            {
                // SM2 keys on the sm2p256v1 curve; the other branch makes 1024-bit RSA keys.
                ECKeyPairGenerator generator = new ECKeyPairGenerator("EC");
                generator.Init(new ECKeyGenerationParameters(GMObjectIdentifiers.sm2p256v1, new SecureRandom()));
                pair = generator.GenerateKeyPair();
            }
            else
            {
                RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
                generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
                pair = generator.GenerateKeyPair();
            }
            // Issuer and subject are the same name, so the certificate is self-signed;
            // SERIALNUMBER comes first, and the service takes a user's id from it.
            Org.BouncyCastle.Asn1.X509.X509Name name = new Org.BouncyCastle.Asn1.X509.X509Name("SERIALNUMBER=" + serialNumber + ",CN=" + cn);
            X509V3CertificateGenerator certificateGenerator = new X509V3CertificateGenerator();
            // The serial is the current tick count.
            certificateGenerator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            certificateGenerator.SetIssuerDN(name);
            certificateGenerator.SetSubjectDN(name);
            // Valid from one day back to one year ahead, in UTC.
            certificateGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certificateGenerator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certificateGenerator.SetPublicKey(pair.Public);
            // The SM2 branch names its signature algorithm by OID; RSA certificates are signed
            // with SHA-256.
            return certificateGenerator.Generate(new Asn1SignatureFactory(sm2 ? "1.2.156.10197.1.501" : "SHA256WITHRSA", pair.Private));
        }

        public static string AuditLog()
        {
            // Empty when the file is absent, so a Contains assert fails with a message instead of
            // throwing.
            return File.Exists(AuditFile) ? File.ReadAllText(AuditFile) : string.Empty;
        }
    }

    /// <summary>
    /// xUnit creates one ServiceFixture for all classes in the "service" collection and disposes it
    /// after the last of them.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
