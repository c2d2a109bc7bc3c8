namespace RaldeNex.Util
{
    /// <summary>
    /// 对称加解密
    /// </summary>
    interface ICrypt
    {
        /// <summary>
        /// 密钥(Base64)
        /// </summary>
        string Key { get; }

        /// <summary>
        /// 密钥的长度
        /// </summary>
        int KeyLength { get; }

        byte[] Encrypt(byte[] input);

        byte[] Decrypt(byte[] input);
    }
}
