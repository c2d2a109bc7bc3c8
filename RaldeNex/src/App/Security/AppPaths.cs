/*
 * Finds the install folder and reads the license from the registry, decodes it and turns it into
 * key bytes. Paths, keys and messages all come from BlobStringReader or BlobReader offsets.
 * InstallPath and License are not cached, so each call to GetDataPath or LoadKeyBytes repeats the
 * folder lookup or the registry reads and can throw again.
 */
using System;

namespace App.Security
{
    /// <summary>
    /// yst配置类.
    /// </summary>
    internal static class AppPaths
    {
        /// <summary>
        /// These seven names are read once, on first use of the class; the strings in the
        /// properties below are read again on every access.
        /// </summary>
        internal static readonly string SoftwareKey = BlobStringReader.ReadInternedString(8762);
        internal static readonly string SystemKey = BlobStringReader.ReadInternedString(8781);
        internal static readonly string SystemVendorKey = BlobStringReader.ReadInternedString(8808);
        internal static readonly string InstallPathName = BlobStringReader.ReadInternedString(8827);
        internal static readonly string LicenseName = BlobStringReader.ReadInternedString(8846);
        internal static readonly string BaseServerUrlName = BlobStringReader.ReadInternedString(8865);
        internal static readonly string ProduceServerUrlName = BlobStringReader.ReadInternedString(8884);

        /// <summary>
        /// 安装路径.
        /// </summary>
        public static string InstallPath
        {
            get
            {
                // The folder enum value and the added name both come from blob offsets; a result
                // that fails the SharedHolder042 check is rejected below.
                string a = SharedHolder087.Invoke(SharedHolder134.Invoke((Environment.SpecialFolder)BlobReader.ReadInt32(4032)), BlobStringReader.ReadInternedString(8409));
                if (SharedHolder042.Invoke(a))
                {
                    throw InstanceHolder009.Invoke(BlobStringReader.ReadInternedString(8426));
                }
                return a;
            }
        }
        /// <summary>
        /// 操作文件路径.
        /// </summary>
        /// <param name="a">指定路径.</param>
        /// <returns>操作路径.</returns>
        public static string GetDataPath(string a)
        {
            // Exceptions from InstallPath pass straight through, so GetDataPath throws whenever
            // InstallPath does.
            return SharedHolder087.Invoke(InstallPath, a);
        }
        internal static string LocalMachineKey
        {
            get { return BlobStringReader.ReadInternedString(8445); }
        }
        internal static string UsersKey
        {
            get { return BlobStringReader.ReadInternedString(8516); }
        }
        internal static string ValueName
        {
            get { return BlobStringReader.ReadInternedString(8611); }
        }
        internal static string MissingFileMessage
        {
            get { return BlobStringReader.ReadInternedString(8632); }
        }
        internal static string License
        {
            get
            {
                // The machine-wide key is read first and the per-user key only when that gives
                // null; if both give null, a DecodeException is thrown.
                object a = RegistryHelper.GetValue(LocalMachineKey, ValueName);
                if (a == null)
                {
                    a = RegistryHelper.GetValue(UsersKey, ValueName);
                    if (a == null)
                    {
                        throw new DecodeException(BlobStringReader.ReadInternedString(8643));
                    }
                }
                string AdminSID = BlobStringReader.ReadInternedString(8686);
                // Drift.Call turns the registry object into a string, which is decoded using a
                // second blob string; a result that fails the same check as InstallPath throws
                // DecodeException.
                string license = StandardDefaults.Invoke(Drift.Call(a), AdminSID);
                if (SharedHolder042.Invoke(license))
                {
                    throw new DecodeException(BlobStringReader.ReadInternedString(8719));
                }
                return license;
            }
        }
        /// <summary>
        /// 制作Aes测试的skey.
        /// </summary>
        /// <param name="a"> 使用注册表中的License算法v1<标志位>）  </param>
        /// <returns> 返回Aes加密的Byte数组 </returns>
        internal static byte[] LoadKeyBytes(bool a)
        {
            // License goes through the same Tunnel.Invoke that TripleDesCipher.Decrypt(string)
            // uses to turn its input into bytes.
            byte[] b = Tunnel.Invoke(License);
            if (a)
            {
                // With the flag set, the result is always TextCipher.DefaultKeySize bytes, filled
                // by Isthmus.Invoke from the decoded license; without it, the decoded bytes come
                // back at their own length.
                byte[] c = ByteArrayFactory.Create(TextCipher.DefaultKeySize);
                Isthmus.Invoke(b, c, (int)ByteArrayHelper.GetLength(c));
                return c;
            }
            else
            {
                return b;
            }
        }
    }
}
