/*
 * Installs or removes an HTTPS setup on the local machine, chosen by the first command-line
 * argument. Installing writes SCHANNEL protocol settings, imports a server certificate and a root
 * certificate into the LocalMachine stores, and binds httpsSocket to the certificate with
 * thumbprint certHash through netsh or httpcfg. It then copies registry values and a DLL in
 * AIOWInstall. Uninstalling removes the binding, the certificates and the copied registry key, and
 * leaves the protocol settings and the DLL as they are. The steps run in sequence; any exception
 * stops the rest, is logged through Log.WriteLog and sets exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using Microsoft.Win32;

namespace HttpsSetup
{
    class Program
    {
        /// <summary>
        /// Address and port used by both BindPort and UnBindPort, so the two tools act on the same
        /// binding.
        /// </summary>
        static string httpsSocket = "127.0.0.1:21587";
        /// <summary>
        /// Thumbprint passed to the binding tools and matched in RemoveCertificate. It is expected
        /// to be the thumbprint of the certificate that ImportCertificate loads from server.pfx.
        /// </summary>
        static string certHash = "b41bf8becaee7f22a15b031a19500cadf21862ef";
        static void Main(string[] args)
        {
            try
            {
                // Only an exact, case-sensitive "/u" as the first argument uninstalls. Any other
                // argument, or none, installs.
                if (args.Length > 0 && args[0] == "/u")
                {
                    UnBindPort();
                    RemoveCertificate();
                    AIOWUnInstall();
                }
                else
                {
                    // BindPort refers to certHash, so ImportCertificate runs before it to place
                    // that certificate in the LocalMachine My store.
                    OpenTLS12();
                    ImportCertificate();
                    BindPort();
                    AIOWInstall();
                }
            }
            catch (Exception ex)
            {
                // Nothing is rolled back: whatever steps finished before the exception stay
                // applied.
                Log.WriteLog(ex.ToString());
                Environment.ExitCode = 1;
            }
        }
        /// <summary>
        /// Queries WMI for each processor's AddressWidth and keeps the last value read. It returns
        /// true only when that value is "64", so an empty result gives false.
        /// </summary>
        static bool Is64Op()
        {
            string addressWidth = string.Empty;
            ConnectionOptions mConn = new ConnectionOptions();
            ManagementScope scope = new ManagementScope("\\\\localhost", mConn);
            ObjectQuery wql = new ObjectQuery("select AddressWidth from Win32_Processor");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, wql);
            ManagementObjectCollection mObject = searcher.Get();
            foreach (ManagementObject m in mObject)
            {
                addressWidth = m["AddressWidth"].ToString();
            }
            return "64".Equals(addressWidth);
        }

        /// <summary>
        /// Opens the key read-only and returns the value as text. A missing subkey or value leads
        /// to a NullReferenceException, which AIOWInstall lets reach Main.
        /// </summary>
        static string GetRegistryValue(RegistryKey root, string subKey, string valName)
        {
            using (RegistryKey rkey = root.OpenSubKey(subKey))
            {
                return rkey.GetValue(valName).ToString();
            }
        }
        /// <summary>
        /// Creates the subkey first when it is absent, closing the handle CreateSubKey returns. It
        /// then reopens the key writable and stores each pair with the given kind, overwriting
        /// values of the same name. OpenTLS12 passes boxed ints with DWord.
        /// </summary>
        static void SetRegistryValue(RegistryKey root, string subKey, Dictionary<string, object> keyValPairs, RegistryValueKind valueKind)
        {
            if (!IsExist(root, subKey))
            {
                root.CreateSubKey(subKey).Close();
            }

            using (RegistryKey rkey = root.OpenSubKey(subKey, true))
            {
                foreach (KeyValuePair<string, object> keyVal in keyValPairs)
                {
                    rkey.SetValue(keyVal.Key, keyVal.Value, valueKind);
                }
            }
        }
        /// <summary>
        /// Same flow as the overload above, but SetValue infers the kind, so string values are
        /// stored as REG_SZ.
        /// </summary>
        static void SetRegistryValue(RegistryKey root, string subKey, Dictionary<string, string> keyValPairs)
        {
            if (!IsExist(root, subKey))
            {
                root.CreateSubKey(subKey).Close();
            }

            using (RegistryKey rkey = root.OpenSubKey(subKey, true))
            {
                foreach (KeyValuePair<string, string> keyVal in keyValPairs)
                {
                    rkey.SetValue(keyVal.Key, keyVal.Value);
                }
            }
        }
        /// <summary>
        /// Opens the subkey read-only and closes it at once; the result is whether OpenSubKey
        /// returned a handle.
        /// </summary>
        static bool IsExist(RegistryKey root, string subKey)
        {
            bool exist = false;
            RegistryKey rkey = root.OpenSubKey(subKey);
            if (rkey != null)
            {
                rkey.Close();
                exist = true;
            }
            return exist;
        }
        static void DelRegistry(RegistryKey root, string subKey)
        {
            // throwOnMissingSubKey is false, so deleting an absent key does nothing. DeleteSubKey
            // still throws if the key has child subkeys.
            root.DeleteSubKey(subKey, false);
        }


        /// <summary>
        /// Copies the Global Key and Install Path values from the current user's key to the same
        /// path under HKEY_USERS\.DEFAULT. Then, only if the DLL already sits in the system
        /// directory, it stops processes named procName and overwrites the DLL with the copy next
        /// to this executable.
        /// </summary>
        static void AIOWInstall()
        {
            string sourceSubKey = @"Software\BELBERIA\AIOW";
            string targetSubKey = @".DEFAULT\Software\BELBERIA\AIOW";

            if (IsExist(Registry.CurrentUser, sourceSubKey))
            {
                string globalKey = "Global Key";
                string instPath = "Install Path";

                string globalKeyVal = GetRegistryValue(Registry.CurrentUser, sourceSubKey, globalKey);
                string instPathVal = GetRegistryValue(Registry.CurrentUser, sourceSubKey, instPath);

                Dictionary<string, string> rkeyValPairs = new Dictionary<string, string>();
                rkeyValPairs.Add(globalKey, globalKeyVal);
                rkeyValPairs.Add(instPath, instPathVal);
                SetRegistryValue(Registry.Users, targetSubKey, rkeyValPairs);

            }

            string windir = Environment.GetEnvironmentVariable("windir");
            // On a 64-bit OS the DLL is looked for in SysWOW64, the directory for 32-bit system
            // files; otherwise it is looked for in System32.
            string sysSubPath = Is64Op() ? "SysWOW64" : "System32";
            string aiowPath = System.IO.Path.Combine(windir, sysSubPath);
            string aiowDll = "AIOW.dll";
            string aiowDllFullName = System.IO.Path.Combine(aiowPath, aiowDll);
            // When the DLL is absent nothing is copied, so this step only replaces an existing
            // file.
            if (System.IO.File.Exists(aiowDllFullName))
            {
                string procName = "JServer";
                int testCount = 0;
                // Stops running "JServer" processes so the file is not locked, giving up after
                // five tries; errors are logged and count as a try.
                while (true)
                {
                    try
                    {
                        var procs = System.Diagnostics.Process.GetProcessesByName(procName);
                        // testCount is checked and counted before killing, so at most five kills
                        // happen, each followed by a 500 ms wait.
                        if (procs == null || procs.Length == 0 || testCount > 4)
                        {
                            break;
                        }

                        testCount++;
                        // Only the first matching process is killed per pass; the next pass
                        // queries again, so each remaining process gets its own pass.
                        procs[0].Kill();
                        System.Threading.Thread.Sleep(500);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLog(ex.ToString());
                    }

                }
                Type t = typeof(Program);
                // Same directory derivation as Log.GetCurrentPath, including the trailing
                // separator.
                string curDir = t.Module.FullyQualifiedName.Substring(0, t.Module.FullyQualifiedName.LastIndexOf(t.Module.Name));
                string sourceFilePath = System.IO.Path.Combine(curDir, aiowDll);
                // Overwriting is allowed. If a process still holds the file after the tries, Copy
                // throws and Main logs the exception.
                System.IO.File.Copy(sourceFilePath, aiowDllFullName, true);
            }
        }

        /// <summary>
        /// Deletes only the copy under .DEFAULT; the current user's source key and the DLL are left
        /// in place.
        /// </summary>
        static void AIOWUnInstall()
        {
            string targetSubKey = @".DEFAULT\Software\BELBERIA\AIOW";
            DelRegistry(Registry.Users, targetSubKey);
        }

        static void ImportCertificate()
        {
            // Both files are read from the working directory, not the executable's directory, so
            // the tool must be started from the folder that holds server.pfx and Root.cer.
            string curPath = Environment.CurrentDirectory;

            string pfxFilePath = curPath + @"\server.pfx";
            string pfxPassword = "<pfx-password>";
            // MachineKeySet puts the private key in the machine key store, and PersistKeySet keeps
            // it after this object is gone, so the certificate added to the LocalMachine store
            // keeps a usable key. Exportable allows the key to be exported later.
            X509Certificate2 serverCert = new X509Certificate2(pfxFilePath, pfxPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            X509Store myStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            myStore.Open(OpenFlags.ReadWrite);
            myStore.Add(serverCert);
            myStore.Close();


            string rootFilePath = curPath + @"\Root.cer";
            // Adding this certificate to LocalMachine Root makes it a trusted root for the whole
            // machine.
            X509Certificate2 rootCert = new X509Certificate2(rootFilePath);

            X509Store rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            rootStore.Open(OpenFlags.ReadWrite);
            rootStore.Add(rootCert);
            rootStore.Close();
        }

        /// <summary>
        /// Removes certificates by fixed thumbprints: certHash and one other value from My, and two
        /// values from Root. Thumbprints are upper-cased before comparing, so the match ignores
        /// case.
        /// </summary>
        static void RemoveCertificate()
        {
            X509Store myStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            myStore.Open(OpenFlags.ReadWrite);
            // Removing while enumerating needs a snapshot: on .NET Certificates is one, on Mono it
            // is the live store, so a copy is enumerated.
            foreach (var item in myStore.Certificates.Cast<X509Certificate2>().ToList())
            {
                if (item.Thumbprint.ToUpper() == "4838F43F49D0566D3BE2F9FC0108605775593C7A"
                    || item.Thumbprint.ToUpper() == certHash.ToUpper())
                {
                    myStore.Remove(item);
                }
            }
            myStore.Close();


            X509Store rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            rootStore.Open(OpenFlags.ReadWrite);
            foreach (var item in rootStore.Certificates.Cast<X509Certificate2>().ToList())
            {
                if (item.Thumbprint.ToUpper() == "B23273D76A389192AB32A7F367394A98DECFBF47"
                    || item.Thumbprint.ToUpper() == "7ED98DFEC4D3CCA2D10A50C0F9671E549FC0C770")
                {
                    rootStore.Remove(item);
                }
            }
            rootStore.Close();
        }

        /// <summary>
        /// Deletes the SSL binding for httpsSocket. Only OS major version 6 uses netsh; every other
        /// major version runs httpcfg from the InstallLocation of an uninstall registry entry. If
        /// that entry is absent, instPath stays null and the file name becomes just \httpcfg.
        /// </summary>
        static void UnBindPort()
        {
            var proc = new System.Diagnostics.Process();


            if (System.Environment.OSVersion.Version.Major == 6)
            {
                proc.StartInfo.FileName = "netsh";
                proc.StartInfo.Arguments = "http delete sslcert ipport=" + httpsSocket;

            }
            else
            {
                object instPath = null;
                using (RegistryKey rkey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RaldeNex", false))
                {
                    if (rkey != null)
                    {
                        instPath = rkey.GetValue("InstallLocation");
                    }
                }

                proc.StartInfo.FileName = instPath + "\\httpcfg";
                proc.StartInfo.Arguments = "delete ssl -i " + httpsSocket + " -h " + certHash;

            }
            // Output and error are redirected, so no console shows, and they are not read. Input
            // is redirected so that "exit" can be sent and the stream closed.
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardInput = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.CreateNoWindow = true;
            proc.Start();
            // The tool is awaited, but its exit code is never read, so a failed unbind goes
            // unnoticed.
            proc.StandardInput.WriteLine("exit");
            proc.StandardInput.Close();
            proc.WaitForExit();
            proc.Close();
        }

        /// <summary>
        /// Creates the SSL binding of httpsSocket to certHash, choosing netsh or httpcfg by the
        /// same version rule as UnBindPort. Both tools get the same fixed appid GUID.
        /// </summary>
        static void BindPort()
        {

            var proc = new System.Diagnostics.Process();

            if (System.Environment.OSVersion.Version.Major == 6)
            {
                proc.StartInfo.FileName = "netsh";
                proc.StartInfo.Arguments = "http add sslcert ipport=" + httpsSocket + " certhash=" + certHash + " appid={70333e1a-e519-4e1f-b105-e3b83f1b83b9}";

            }
            else
            {
                object instPath = null;
                using (RegistryKey rkey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\RaldeNex", false))
                {
                    if (rkey != null)
                    {
                        instPath = rkey.GetValue("InstallLocation");
                    }
                }

                proc.StartInfo.FileName = instPath + "\\httpcfg";
                // httpcfg takes /i, /h and /g here, while UnBindPort passes -i and -h to its
                // delete command.
                proc.StartInfo.Arguments = "set ssl /i " + httpsSocket + " /h " + certHash + " /g \"{70333e1a-e519-4e1f-b105-e3b83f1b83b9}\"";
            }
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardInput = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.CreateNoWindow = true;
            proc.Start();
            // Waits for the tool, so the binding is in place before AIOWInstall runs.
            proc.StandardInput.WriteLine("exit");
            proc.StandardInput.Close();
            proc.WaitForExit();
            proc.Close();
        }

        /// <summary>
        /// Enables TLS 1.0, 1.1 and 1.2 and disables the older protocols listed in closeSubKeys,
        /// under SCHANNEL, for both the client and the server role.
        /// </summary>
        static void OpenTLS12()
        {
            // The trailing backslash lets each entry be appended directly: subKey + "SSL
            // 3.0\\Client" gives ...\Protocols\SSL 3.0\Client.
            string subKey = @"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\";
            string[] closeSubKeys ={
                                    "Multi-Protocol Unified Hello\\Client",
                                    "Multi-Protocol Unified Hello\\Server",
                                    "PCT 1.0\\Client",
                                    "PCT 1.0\\Server",
                                    "SSL 2.0\\Client",
                                    "SSL 2.0\\Server",
                                    "SSL 3.0\\Client",
                                    "SSL 3.0\\Server"
                                };
            string[] openSubKeys ={
                                    "TLS 1.0\\Client",
                                    "TLS 1.0\\Server",
                                    "TLS 1.1\\Client",
                                    "TLS 1.1\\Server",
                                    "TLS 1.2\\Client",
                                    "TLS 1.2\\Server"
                                };

            string enableKey = "Enabled";
            string defaultKey = "DisabledByDefault";
            foreach (string sKey in closeSubKeys)
            {
                string fullSubKey = subKey + sKey;
                Dictionary<string, object> keyValues = new Dictionary<string, object>();
                // A disabled protocol gets Enabled=0 and DisabledByDefault=1, both written as
                // DWORD. SetRegistryValue creates any missing key.
                keyValues.Add(enableKey, 0);
                keyValues.Add(defaultKey, 1);
                SetRegistryValue(Registry.LocalMachine, fullSubKey, keyValues, RegistryValueKind.DWord);
            }

            foreach (string sKey in openSubKeys)
            {
                string fullSubKey = subKey + sKey;
                Dictionary<string, object> keyValues = new Dictionary<string, object>();
                // An enabled protocol gets Enabled=1 and DisabledByDefault=0, overwriting any
                // earlier values.
                keyValues.Add(enableKey, 1);
                keyValues.Add(defaultKey, 0);
                SetRegistryValue(Registry.LocalMachine, fullSubKey, keyValues, RegistryValueKind.DWord);
            }

        }

    }
}
