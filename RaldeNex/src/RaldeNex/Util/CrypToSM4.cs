/*
 * Encrypts and decrypts strings and byte arrays with SM4 in CBC mode with PKCS5 padding, using one
 * 16-byte key per instance and the same 16-byte iv field for every call. The key comes from a
 * Base64 string, from a caller's byte array, or from 16 random bytes drawn by BouncyCastle's
 * SecureRandom, and the Key property returns it as Base64 so the string constructor can take it
 * back. The string overloads convert text with the Encoding property and carry ciphertext as
 * Base64, then hand off to the byte overloads. Those return null for null or empty input and
 * otherwise call the SM4 helper.
 */
using Org.BouncyCastle.Security;
using System;
using System.Text;

namespace RaldeNex.Util
{
    /// <summary>
    /// SM4加解密
    /// </summary>
    internal class CrypToSM4:ICrypt
    {
        /// <summary>
        /// 密钥长度
        /// </summary>
        public static int SM4KeyLength = 16;
        /// <summary>
        /// 默认的初始化向量
        /// </summary>
        private byte[] iv = new byte[] { 0x03, 0xa8, 0x19, 0x7f, 0xed, 0x25, 0x01, 0x87,
            0xf9, 0xe6, 0x56, 0x7e, 0xa6, 0x04, 0x91, 0xd3 };
        /// <summary>
        /// Holds no key of its own; key and iv are passed on each call, so one helper serves every
        /// method here.
        /// </summary>
        private SM4 sm4;
        private byte[] key = null;
        private Encoding encoding;

        public CrypToSM4(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }
            // Invalid Base64 throws FormatException before the length check; a valid key is 24
            // Base64 characters ending in two '=' that decode to 16 bytes.
            this.key = Convert.FromBase64String(key);
            if (this.key.Length != SM4KeyLength)
            {
                throw new ArgumentException("key");
            }
            sm4 = new SM4();
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <exception cref="System.ArgumentNullException">key参数不能为null或empty</exception>
        /// <exception cref="System.ArgumentException">key的长度必须=16</exception>
        /// <param name="key">密钥</param>
        public CrypToSM4(byte[] key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            // The caller's array is kept by reference, so changing it afterwards changes the key
            // used here.
            this.key = key;
            if (this.key.Length != SM4KeyLength)
            {
                throw new ArgumentException("key");
            }
            sm4 = new SM4();
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public CrypToSM4()
        {
            sm4 = new SM4();
            SecureRandom srand = new SecureRandom();
            // Read Key afterwards to keep this random key; no other member returns its bytes.
            key = srand.GenerateSeed(SM4KeyLength);
        }

        /// <summary>
        /// 获取密钥
        /// </summary>
        public string Key
        {
            get
            {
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
        /// 获取或设置字符串编码格式
        /// </summary>
        public Encoding Encoding
        {
            get
            {
                if (encoding == null)
                {
                    // Setting null through the setter also lands here, so the next read returns
                    // UTF-8.
                    encoding = Encoding.UTF8;
                }
                return encoding;
            }
            set
            {
                encoding = value;
            }
        }

        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="input"> 需要加密的字符串</param>
        /// <returns>加密后的字符串</returns>
        public string Encrypt(string input)
        {
            // GetBytes throws on a null string, so only an empty string reaches the null return
            // below.
            byte[] bInput = Encoding.GetBytes(input);
            byte[] output = Encrypt(bInput);
            return output == null ? null : Convert.ToBase64String(output);
        }

        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="input"> 需要加密的字符串</param>
        /// <returns>加密后的字符串</returns>
        public byte[] Encrypt(byte[] input)
        {
            if (input == null || input.Length == 0)
            {
                return null;
            }
            // PKCS5 padding adds 1 to 16 bytes, e.g. 5 bytes encrypt to 16 and 16 bytes encrypt to
            // 32.
            return sm4.EncryptWithCBC(key, iv, input);
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="input">需要解密的字符串</param>
        /// <returns>解密后的字符串</returns>
        public string Decrypt(string input)
        {
            byte[] bInput = Convert.FromBase64String(input);
            byte[] output = Decrypt(bInput);
            return output == null ? null : Encoding.GetString(output);
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="input">需要解密的字符串</param>
        /// <returns>解密后的字符串</returns>
        public byte[] Decrypt(byte[] input)
        {
            if (input == null || input.Length == 0)
            {
                return null;
            }
            // Returns null when the cipher fails or the trailing padding does not check out, e.g.
            // with a different key.
            return sm4.DecryptWithCBC(key, iv, input);
        }
    }
}
