using System.Security.Cryptography;
using System.Text;

namespace App.Security
{
    /// <summary>
    /// 加解密工具类.
    /// </summary>
    internal sealed class TripleDesCipher : ICodec
    {
        private Encoding encoding;
        private TripleDESCryptoServiceProvider tripleDes = null;
        private byte[] ivBytes = null;
        private byte[] keyBytes = null;
        public string Name
        {
            get { return Valley.Invoke(keyBytes); }
        }
        public int Length
        {
            get { return (int)ByteArrayHelper.GetLength(keyBytes); }
        }
        /// <summary>
        /// 获取或设置字符编码.
        /// </summary>
        public Encoding Encoding
        {
            get
            {
                // Created on first read and cached after that; setting null makes the next read
                // create it again.
                if (encoding == null)
                {
                    encoding = Parapet.Invoke();
                }
                return encoding;
            }
            set { encoding = value; }
        }
        /// <summary>
        /// 3des加密.
        /// </summary>
        /// <param name="a">明文.</param>
        /// <returns>密文.</returns>
        public string Encrypt(string a)
        {
            byte[] data = Dispatcher.Call(Encoding, a);
            return Valley.Invoke(Encrypt(data));
        }
        /// <summary>
        /// 3des加密.
        /// </summary>
        /// <param name="a">明文.</param>
        /// <returns>密文.</returns>
        public byte[] Encrypt(byte[] a)
        {
            // Null or zero-length input returns null rather than an empty array, so callers must
            // expect a null result.
            if (a == null || (int)ByteArrayHelper.GetLength(a) == 0)
            {
                return null;
            }
            // A new encryptor is created on every call, so no transform state carries over between
            // calls; it is disposed once used.
            using (ICryptoTransform transform = InstanceHolder137.Call(tripleDes))
            {
                return InstanceHolder023.Call(transform, a, BlobReader.ReadInt32(3992), (int)ByteArrayHelper.GetLength(a));
            }
        }
        /// <summary>
        /// 3des解密.
        /// </summary>
        /// <param name="a">密文.</param>
        /// <returns>明文.</returns>
        public string Decrypt(string a)
        {
            // Round trips work only if Tunnel reverses the Valley conversion used by
            // Encrypt(string).
            byte[] data = Tunnel.Invoke(a);
            return InstanceHolder141.Call(Encoding, Decrypt(data));
        }
        /// <summary>
        /// 3des解密.
        /// </summary>
        /// <param name="a">密文.</param>
        /// <returns>明文.</returns>
        public byte[] Decrypt(byte[] a)
        {
            // There is no empty-input guard here; a null array throws NullReferenceException when
            // its length is read.
            using (ICryptoTransform transform = Yarrow.Call(tripleDes))
            {
                return InstanceHolder023.Call(transform, a, BlobReader.ReadInt32(3996), (int)ByteArrayHelper.GetLength(a));
            }
        }
    }
}
