/*
 * Performs Triple DES encryption and decryption with the caller's key and one built-in IV, using
 * the provider defaults of CBC mode and PKCS7 padding. Each call creates a new provider, so an
 * instance keeps no cipher state between calls.
 */
using System;
using System.Security.Cryptography;

namespace RaldeNex.Util
{
    /// <summary>
    /// 3DES加解密(国密版本之前的文件)
    /// </summary>
    internal class CrypTo3DES : ICrypt
    {
        /// <summary>
        /// 默认的初始化向量
        /// </summary>
        private byte[] iv = new byte[] { 0x12, 0x34, 0x56, 0x78, 0x90, 0xab, 0xcd, 0xef };
        private byte[] key = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <exception cref="System.ArgumentNullException">key参数不能为null</exception>
        /// <param name="key">密钥</param>
        public CrypTo3DES(byte[] key)
        {
            // Only null is rejected here. A key that is not 16 or 24 bytes long, or is a weak key,
            // fails later when CreateEncryptor or CreateDecryptor throws a CryptographicException.
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            this.key = key;
        }

        /// <summary>
        /// 获取密钥
        /// </summary>
        public string Key
        {
            get
            {
                // Base64 of the raw key bytes; a 24-byte key gives 32 characters.
                return Convert.ToBase64String(key);
            }
        }

        /// <summary>
        /// 获取密钥的长度
        /// </summary>
        public int KeyLength
        {
            get
            {
                return key.Length;
            }
        }

        /// <summary>
        /// 加密
        /// </summary>
        public byte[] Encrypt(byte[] input)
        {
            // Null or empty input returns null, not an empty array.
            if (input == null || input.Length == 0)
            {
                return null;
            }
            using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
            using (ICryptoTransform transform = des.CreateEncryptor(key, iv))
            {
                // PKCS7 pads up to the next 8-byte block: 5 bytes give 8, and 8 bytes give 16.
                return transform.TransformFinalBlock(input, 0, input.Length);
            }
        }

        /// <summary>
        /// 解密
        /// </summary>
        public byte[] Decrypt(byte[] input)
        {
            if (input == null || input.Length == 0)
            {
                return null;
            }
            using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
            using (ICryptoTransform transform = des.CreateDecryptor(key, iv))
            {
                return transform.TransformFinalBlock(input, 0, input.Length);
            }
        }
    }
}
