/*
 * Runs HttpsSetup.exe under Mono as a separate process, once to install and once with /u to
 * uninstall, then checks what it changed. The checks cover the SCHANNEL registry values,
 * certificates in the LocalMachine My and Root stores, the HTTP binding a netsh stub writes to a
 * file, and the AIOW values in the .DEFAULT hive. Install rebuilds the setup folder each time and
 * moves the fixture's Global Key from .DEFAULT into the current user's hive, so the installer
 * itself has to copy it back. The uninstall test puts the key back in a finally block because the
 * shared service fixture uses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace RaldeNex.Tests
{
    /// <summary>
    /// HttpsSetup run as an installer runs it: from a folder that holds it and its data files, with
    /// the netsh stand-in on PATH and the AIOW client's values in the current user's hive.
    /// </summary>
    [Collection("service")]
    public class HttpsSetupTests
    {
        /// <summary>
        /// Rebuilt from scratch by every Install.
        /// </summary>
        private static readonly string Folder = Path.Combine(ServiceFixture.Bin, "setup");
        /// <summary>
        /// The netsh stub receives this path through NETSH_BINDINGS; it is read as text and
        /// compared trimmed.
        /// </summary>
        private static readonly string Bindings = Path.Combine(Folder, "bindings");
        private const string Binding = "ipport=127.0.0.1:21587 certhash=b41bf8becaee7f22a15b031a19500cadf21862ef appid={70333e1a-e519-4e1f-b105-e3b83f1b83b9}";
        /// <summary>
        /// X509Certificate2.Thumbprint yields uppercase hex, so these are compared as exact
        /// strings.
        /// </summary>
        private const string ServerThumbprint = "B41BF8BECAEE7F22A15B031A19500CADF21862EF";
        private const string RootThumbprint = "7ED98DFEC4D3CCA2D10A50C0F9671E549FC0C770";
        private const string AIOWKey = @"Software\BELBERIA\AIOW";

        private static void Run(string args)
        {
            // Five levels up from the test bin folder; prefixed to PATH with a colon, the Unix
            // separator, so the stub is found before any real netsh.
            string netsh = Path.GetFullPath(Path.Combine(ServiceFixture.Bin, "../../../../../stubs/netsh"));
            // MONO_IOMAP=all lets Mono resolve the Windows-style paths the installer uses.
            ServiceFixture.Run("mono", "HttpsSetup.exe " + args, Folder, new Dictionary<string, string>
            {
                { "MONO_IOMAP", "all" },
                { "NETSH_BINDINGS", Bindings },
                { "PATH", netsh + ":" + Environment.GetEnvironmentVariable("PATH") }
            });
        }

        private static string Install()
        {
            // A leftover folder would keep an old error log, and the tests expect exactly one.
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
            Directory.CreateDirectory(Folder);
            foreach (string file in new[] { "HttpsSetup.exe", "server.pfx", "Root.cer" })
            {
                File.Copy(Path.Combine(ServiceFixture.Bin, file), Path.Combine(Folder, file));
            }
            // The fixture guarantees a Global Key under .DEFAULT; it is moved to the current user
            // and then deleted there, so finding it again under .DEFAULT proves the installer
            // copied it.
            string globalKey;
            using (RegistryKey key = Registry.Users.OpenSubKey(@".DEFAULT\" + AIOWKey))
            {
                globalKey = (string)key.GetValue("Global Key");
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AIOWKey))
            {
                key.SetValue("Global Key", globalKey);
                key.SetValue("Install Path", @"C:\Program Files\AIOW");
            }
            Registry.Users.DeleteSubKey(@".DEFAULT\" + AIOWKey);

            // No arguments means install.
            Run("");
            return globalKey;
        }

        private static bool InStore(StoreName name, string thumbprint)
        {
            // The machine store, opened read-only; found is true if any certificate's thumbprint
            // matches exactly.
            X509Store store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            bool found = store.Certificates.Cast<X509Certificate2>().Any(c => c.Thumbprint == thumbprint);
            store.Close();
            return found;
        }

        private static bool WaitForBindings(Func<string, bool> condition)
        {
            // Polls for up to 10000 ms until the file exists and the condition holds, and returns
            // false on timeout, which the callers' asserts turn into a failure.
            return SpinWait.SpinUntil(() => File.Exists(Bindings) && condition(File.ReadAllText(Bindings)), 10000);
        }

        [Fact]
        public void InstallEnablesTlsImportsAndBindsTheCertificateAndCopiesTheAIOWValues()
        {
            string globalKey = Install();

            using (RegistryKey ssl3 = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\SSL 3.0\Server"))
            using (RegistryKey tls12 = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client"))
            {
                // SSL 3.0 on the server side must be disabled and TLS 1.2 on the client side
                // enabled; DWORD values come back as boxed int.
                Assert.Equal(new object[] { 0, 1 }, new[] { ssl3.GetValue("Enabled"), ssl3.GetValue("DisabledByDefault") });
                Assert.Equal(new object[] { 1, 0 }, new[] { tls12.GetValue("Enabled"), tls12.GetValue("DisabledByDefault") });
            }
            Assert.True(InStore(StoreName.My, ServerThumbprint));
            Assert.True(InStore(StoreName.Root, RootThumbprint));
            Assert.True(WaitForBindings(text => text.Trim() == Binding));
            using (RegistryKey aiow = Registry.Users.OpenSubKey(@".DEFAULT\" + AIOWKey))
            {
                Assert.Equal(globalKey, aiow.GetValue("Global Key"));
                Assert.Equal(@"C:\Program Files\AIOW", aiow.GetValue("Install Path"));
            }
            // The last step, the AIOW.dll refresh, asks WMI for the processor's AddressWidth: Mono has no WMI.
            string log = File.ReadAllText(Directory.GetFiles(Folder, "error-*.log").Single());
            // The single error log must name that failure and the method that raised it.
            Assert.Contains("NotImplementedException", log);
            Assert.Contains("HttpsSetup.Program.Is64Op", log);
        }

        [Fact]
        public void UninstallUndoesTheBindingTheCertificatesAndTheAIOWValues()
        {
            string globalKey = Install();
            Assert.True(WaitForBindings(text => text.Contains(Binding)));
            // Kept so the uninstall can be shown to add nothing to it.
            string installLog = File.ReadAllText(Directory.GetFiles(Folder, "error-*.log").Single());
            try
            {
                Run("/u");

                // Uninstall leaves the bindings file present but empty.
                Assert.True(WaitForBindings(text => text.Trim() == ""));
                Assert.False(InStore(StoreName.My, ServerThumbprint));
                Assert.False(InStore(StoreName.Root, RootThumbprint));
                Assert.Null(Registry.Users.OpenSubKey(@".DEFAULT\" + AIOWKey));
                // Single also fails if uninstall wrote a second log file.
                Assert.Equal(installLog, File.ReadAllText(Directory.GetFiles(Folder, "error-*.log").Single()));
            }
            finally
            {
                // Only Global Key is restored, which is what the fixture and the next Install
                // need; Install Path is not put back.
                using (RegistryKey key = Registry.Users.CreateSubKey(@".DEFAULT\" + AIOWKey))
                {
                    key.SetValue("Global Key", globalKey);
                }
            }
        }
    }
}
