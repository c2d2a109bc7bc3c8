/*
 * Runs SM4 encryption and decryption through BouncyCastle's named-cipher factory in ECB, CBC, CFB
 * and OFB modes. Each public method validates key, input and, where used, IV, then passes an
 * algorithm string to one of four private helpers. The helpers build a cipher, stream the data
 * through a CipherStream, and return null instead of throwing when the cipher can't be initialised
 * or the stream fails. Encryption asks BouncyCastle for PKCS5 padding, while decryption asks for
 * NoPadding and then checks and strips the padding by hand, so the four decrypt methods return
 * null on bad padding.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System;
using System.IO;

namespace RaldeNex.Util
{
    class SM4
    {
        /// <summary>
        /// SM4-ECB是共用给定密钥加密来加密明文的，也就是说分组使用的密钥都是一样
        /// ECB 码本模式
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="input">需要加密的数据</param>
        /// <returns>返回加密后的数据</returns>
        public byte[] EncryptWithECB(byte[] key, byte[] input)
        {
            // Argument checks throw ArgumentException; only cipher and stream failures further
            // down come back as null.
            CheckKeyAndInput(key, input);

            // ECB takes no IV, so this goes through the key-only helper.
            return Encrypt_NoIV(key, input, "SM4/ECB/PKCS5PADDING");
        }

        /// <summary>
        /// SM4-ECB是共用给定密钥加密来加密明文的，也就是说分组使用的密钥都是一样
        /// ECB 码本模式
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="input">需要解密的数据</param>
        /// <returns>返回解密后的数据</returns>
        public byte[] DecryptWithECB(byte[] key, byte[] input)
        {
            CheckKeyAndInput(key, input);

            // Decryption keeps the padding bytes, and the lines below check and remove them by
            // hand.
            byte[] o = Decrypt_NoIV(key, input, "SM4/ECB/NoPadding");
            if (o == null)
            {
                return null;
            }
            int len = o.Length;
            // The last byte is the pad length, e.g. 32 decrypted bytes ending in four bytes of
            // value 4 give 28 bytes of data.
            int pad = o[len - 1];
            // PKCS5 on a 16-byte block pads with 1 to 16 bytes, so 0 or more than 16 means the
            // key, IV or data does not match.
            if (pad == 0 || pad > 16)
            {
                return null;
            }
            // Each of the last pad bytes must equal pad; the first mismatch returns null.
            for (int i = 1; i <= pad; i++)
            {
                if (o[len - i] != pad)
                {
                    return null;
                }
            }
            byte[] result = new byte[len - pad];
            Buffer.BlockCopy(o, 0, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// 密文分组链接模式(CBC)在CBC模式中，每个明文块先与前一个密文块进行异或后，
        /// 再进行加密。在这种方式中，每个密文块都依赖于它前面的所有明文块
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="input">需要加密的数据</param>
        /// <returns>返回加密后的数据</returns>
        public byte[] EncryptWithCBC(byte[] key, byte[] iv, byte[] input)
        {
            CheckKeyAndInput(key, input);
            CheckIV(iv);
            // This is the mode CrypToSM4 uses; output is the next multiple of 16 above the input
            // length, e.g. 20 bytes give 32.
            return EncryptWithIV(key, iv, input, "SM4/CBC/PKCS5PADDING");
        }

        /// <summary>
        /// 密文分组链接模式(CBC)在CBC模式中，每个明文块先与前一个密文块进行异或后，
        /// 再进行加密。在这种方式中，每个密文块都依赖于它前面的所有明文块
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="input">需要解密的数据</param>
        /// <returns>返回解密后的数据</returns>
        public byte[] DecryptWithCBC(byte[] key, byte[] iv, byte[] input)
        {
            CheckKeyAndInput(key, input);
            CheckIV(iv);

            // In CBC a wrong IV garbles only the first 16 bytes of plaintext, so for longer
            // messages the padding check below can still pass.
            byte[] o = DecryptWithIV(key, iv, input, "SM4/CBC/NoPadding");
            if (o == null)
            {
                return null;
            }
            int len = o.Length;
            int pad = o[len - 1];
            if (pad == 0 || pad > 16)
            {
                return null;
            }
            for (int i = 1; i <= pad; i++)
            {
                if (o[len - i] != pad)
                {
                    return null;
                }
            }
            byte[] result = new byte[len - pad];
            Buffer.BlockCopy(o, 0, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// 密文反馈模式(CFB)这种工作方式允许将分组密码变成自同步的流密码
        /// CFB工作方式中，当前密文块是通过将明文块与前密文块经加密而成的块进行异或而得
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="input">需要加密的数据</param>
        /// <returns>返回加密后的数据</returns>
        public byte[] EncryptWithCFB(byte[] key, byte[] iv, byte[] input)
        {
            CheckKeyAndInput(key, input);
            CheckIV(iv);
            // Same helper as CBC with only the mode name changed; DecryptWithCFB expects and
            // strips the padding added here.
            return EncryptWithIV(key, iv, input, "SM4/CFB/PKCS5PADDING");
        }

        /// <summary>
        /// 密文反馈模式(CFB)这种工作方式允许将分组密码变成自同步的流密码
        /// CFB工作方式中，当前密文块是通过将明文块与前密文块经加密而成的块进行异或而得
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="input">需要解密的数据</param>
        /// <returns>返回解密后的数据</returns>
        public byte[] DecryptWithCFB(byte[] key, byte[] iv, byte[] input)
        {
            CheckKeyAndInput(key, input);
            CheckIV(iv);

            byte[] o = DecryptWithIV(key, iv, input, "SM4/CFB/NoPadding");
            if (o == null)
            {
                return null;
            }
            int len = o.Length;
            int pad = o[len - 1];
            if (pad == 0 || pad > 16)
            {
                return null;
            }
            for (int i = 1; i <= pad; i++)
            {
                if (o[len - i] != pad)
                {
                    return null;
                }
            }
            byte[] result = new byte[len - pad];
            Buffer.BlockCopy(o, 0, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// 输出反馈模式(OFB)这种工作方式允许将分组密码变成同步的流密码
        /// 下一个加密运算的输入值为上一个的输出值与明文块异或（也就是上一个加密运算的密文值）
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="input">需要加密的数据</param>
        /// <returns>返回加密后的数据</returns>
        public byte[] EncryptWithOFB(byte[] key, byte[] iv, byte[] input)
        {
            CheckKeyAndInput(key, input);
            CheckIV(iv);
            // Uses the same helper and padding as CBC and CFB, so DecryptWithOFB must get output
            // of this method made with the same key and IV.
            return EncryptWithIV(key, iv, input, "SM4/OFB/PKCS5PADDING");
        }

        /// <summary>
        /// 输出反馈模式(OFB)这种工作方式允许将分组密码变成同步的流密码
        /// 下一个加密运算的输入值为上一个的输出值与明文块异或（也就是上一个加密运算的密文值）
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="input">需要解密的数据</param>
        /// <returns>返回解密后的数据</returns>
        public byte[] DecryptWithOFB(byte[] key, byte[] iv, byte[] input)
        {
            CheckKeyAndInput(key, input);
            CheckIV(iv);

            byte[] o = DecryptWithIV(key, iv, input, "SM4/OFB/NoPadding");
            if (o == null)
            {
                return null;
            }
            int len = o.Length;
            int pad = o[len - 1];
            if (pad == 0 || pad > 16)
            {
                return null;
            }
            for (int i = 1; i <= pad; i++)
            {
                if (o[len - i] != pad)
                {
                    return null;
                }
            }
            byte[] result = new byte[len - pad];
            Buffer.BlockCopy(o, 0, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// 检验密钥和输入是否可用
        /// </summary>
        /// <param name="key">密钥</param>
        /// <param name="input">待加解密的数据</param>
        private void CheckKeyAndInput(byte[] key, byte[] input)
        {
            // Key length comes from CrypToSM4.SM4KeyLength, so both classes enforce one 16-byte
            // rule; empty input throws here, which is why CrypToSM4 returns null before calling
            // in.
            if (key == null || key.Length != CrypToSM4.SM4KeyLength)
            {
                throw new ArgumentException("key");
            }
            if (input == null || input.Length == 0)
            {
                throw new ArgumentException("input");
            }
        }

        /// <summary>
        /// 检查初始化向量是否可用
        /// </summary>
        /// <param name="iv">初始化向量</param>
        private void CheckIV(byte[] iv)
        {
            // SM4 blocks are 16 bytes, so every IV-based mode here needs a 16-byte IV.
            if (iv == null || iv.Length != 16)
            {
                throw new ArgumentException("iv");
            }
        }

        /// <summary>
        /// Builds a cipher from the algorithm name and key, then writes the input through a
        /// CipherStream into a MemoryStream and returns the collected bytes.
        /// </summary>
        private byte[] Encrypt_NoIV(byte[] key, byte[] input, string algorithm)
        {
            // CreateKeyParameter and GetCipher sit outside the try, so their exceptions reach the
            // caller; only exceptions from Init become null.
            KeyParameter keyParameter = ParameterUtilities.CreateKeyParameter("SM4", key);
            IBufferedCipher cipher = CipherUtilities.GetCipher(algorithm);
            try
            {
                cipher.Init(true, keyParameter);
            }
            catch (Exception)
            {
                return null;
            }
            MemoryStream ms = new MemoryStream();
            CipherStream cs = new CipherStream(ms, null, cipher);
            try
            {
                // Writes the first half byte by byte and the rest in one Write, e.g. 5 bytes:
                // indexes 0 and 1 singly, then 3 bytes from index 2.
                for (int i = 0; i != input.Length / 2; i++)
                {
                    cs.WriteByte(input[i]);
                }

                cs.Write(input, input.Length / 2, input.Length - input.Length / 2);
                // Closing runs the cipher's final step, which emits the last block with its
                // padding; ms is read only after this.
                cs.Close();
            }
            catch (IOException)
            {
                // Only IOException turns into null; any other exception from the writes or the
                // final block reaches the caller.
                return null;
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Reads the plaintext back through a CipherStream over the ciphertext into a buffer of the
        /// same length; with NoPadding the two lengths match, so the buffer fills exactly.
        /// </summary>
        private byte[] Decrypt_NoIV(byte[] key, byte[] input, string algorithm)
        {
            KeyParameter keyParameter = ParameterUtilities.CreateKeyParameter("SM4", key);
            IBufferedCipher cipher = CipherUtilities.GetCipher(algorithm);
            try
            {
                cipher.Init(false, keyParameter);
            }
            catch (Exception)
            {
                return null;
            }
            MemoryStream mi = new MemoryStream(input, false);
            CipherStream cs = new CipherStream(mi, cipher, null);
            byte[] ret = new byte[input.Length];
            try
            {
                BinaryReader br = new BinaryReader(cs);

                // Reads the first half one byte at a time and the rest with ReadBytes, e.g. 32
                // bytes: 16 single reads, then ReadBytes(16).
                for (int i = 0; i != input.Length / 2; i++)
                {
                    ret[i] = br.ReadByte();
                }

                int r = ret.Length - input.Length / 2;
                byte[] b2 = br.ReadBytes(r);
                // ReadBytes returns a short array at end of stream instead of throwing, so a short
                // read is raised here and turned into null by the catch.
                if (b2.Length < r)
                {
                    throw new EndOfStreamException();
                }
                b2.CopyTo(ret, input.Length / 2);
                return ret;
            }
            catch (Exception)
            {
                // Every exception in the read, not only IO errors, returns null, unlike the
                // encrypt helpers.
                return null;
            }
        }

        /// <summary>
        /// Same steps as Encrypt_NoIV, but Init receives the key and IV wrapped in
        /// ParametersWithIV.
        /// </summary>
        private byte[] EncryptWithIV(byte[] key, byte[] iv, byte[] input, string algorithm)
        {
            KeyParameter keyParameter = ParameterUtilities.CreateKeyParameter("SM4", key);
            IBufferedCipher cipher = CipherUtilities.GetCipher(algorithm);
            try
            {
                cipher.Init(true, new ParametersWithIV(keyParameter, iv));
            }
            catch (Exception)
            {
                return null;
            }
            MemoryStream ms = new MemoryStream();
            CipherStream cs = new CipherStream(ms, null, cipher);
            try
            {
                for (int i = 0; i != input.Length / 2; i++)
                {
                    cs.WriteByte(input[i]);
                }

                cs.Write(input, input.Length / 2, input.Length - input.Length / 2);
                cs.Close();
            }
            catch (IOException)
            {
                return null;
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Same steps as Decrypt_NoIV, with the key and IV passed to Init through ParametersWithIV.
        /// </summary>
        private byte[] DecryptWithIV(byte[] key, byte[] iv, byte[] input, string algorithm)
        {
            KeyParameter keyParameter = ParameterUtilities.CreateKeyParameter("SM4", key);
            IBufferedCipher cipher = CipherUtilities.GetCipher(algorithm);
            try
            {
                cipher.Init(false, new ParametersWithIV(keyParameter, iv));
            }
            catch (Exception)
            {
                return null;
            }
            MemoryStream mi = new MemoryStream(input, false);
            CipherStream cs = new CipherStream(mi, cipher, null);
            byte[] ret = new byte[input.Length];
            try
            {
                BinaryReader br = new BinaryReader(cs);

                for (int i = 0; i != input.Length / 2; i++)
                {
                    ret[i] = br.ReadByte();
                }

                int r = ret.Length - input.Length / 2;
                byte[] b2 = br.ReadBytes(r);
                if (b2.Length < r)
                {
                    throw new EndOfStreamException();
                }
                b2.CopyTo(ret, input.Length / 2);
                return ret;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
