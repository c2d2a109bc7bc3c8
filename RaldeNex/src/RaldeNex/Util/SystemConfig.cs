/*
 * Provides settings taken from the program's location and the registry: the data folder beside the
 * assembly, the assembly version, and the AIOW client's global key, along with the action names
 * used as audit ActionType values.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace RaldeNex.Util
{
    /// <summary>
    /// 系统配置
    /// </summary>
    class SystemConfig
    {
        public const string Action_Type_CHECKPW = "CHECKPW";
        public const string Action_Type_DELTCER = "DELTCER";
        public const string Action_Type_PSWDERR = "PSWDERR";
        public const string Action_Type_MODFPWD = "MODFPWD";
        public const string Action_Type_EXPTCER = "EXPTCER";
        public const string Action_Type_IMPTAIOWCER = "IMPTAIOWCER";

        /// <summary>
        /// AIOW客户端的注册表项(HttpsSetup复制到默认用户下)
        /// </summary>
        private static readonly string aiowSubKey = @".DEFAULT\Software\BELBERIA\AIOW";

        /// <summary>
        /// 数据目录，在程序目录下
        /// </summary>
        public static string DataRootPath
        {
            get
            {
                // Worked out on every read from the assembly's location, not the working
                // directory; an assembly in bin gives bin\Data.
                return Path.Combine(Path.GetDirectoryName(typeof(SystemConfig).Assembly.Location), "Data");
            }
        }

        /// <summary>
        /// 客户端版本
        /// </summary>
        public static string ClientVersion
        {
            get
            {
                // Four-part assembly version, such as 1.0.0.0.
                return typeof(SystemConfig).Assembly.GetName().Version.ToString();
            }
        }

        public static string GetFilePathByName(string fileName)
        {
            return Path.Combine(DataRootPath, fileName);
        }

        /// <summary>
        /// AIOW客户端的全局密钥(Base64)：SM4取前16字节，3DES取全部
        /// </summary>
        public static byte[] GetGlobalKey(bool isSM4)
        {
            object value;
            // Read under HKEY_USERS rather than the current user, so the path does not depend on
            // the account the service runs as.
            using (RegistryKey rkey = Registry.Users.OpenSubKey(aiowSubKey))
            {
                value = rkey == null ? null : rkey.GetValue("Global Key");
            }
            // A missing key or value throws InvalidOperationException instead of returning null.
            if (value == null)
            {
                throw new InvalidOperationException("Global Key not found: HKEY_USERS\\" + aiowSubKey);
            }
            // The stored value is Base64 text; a value that is not valid Base64 throws
            // FormatException.
            byte[] key = Convert.FromBase64String(value.ToString());
            if (!isSM4)
            {
                return key;
            }
            byte[] sm4Key = new byte[CrypToSM4.SM4KeyLength];
            // Array.Copy throws if the decoded key is shorter than SM4KeyLength; a longer key is
            // cut, so only its leading bytes are used.
            Array.Copy(key, sm4Key, sm4Key.Length);
            return sm4Key;
        }
    }
}
