/**
 * To provide DES-3 encryption function.
 */
using System;
using System.IO;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.IO;

namespace App.Security
{
    /// <summary>
    /// Groups the public encrypt and decrypt entry points. Each one checks its arguments, then
    /// calls one of four private core methods with an algorithm name read through BlobStringReader.
    /// The decrypt methods also strip trailing padding from the core's output before returning it.
    /// </summary>
    internal sealed class CipherHelper
    {
        /// <summary>
        /// Holds no state, so one instance can serve any number of calls.
        /// </summary>
        public CipherHelper()
        {
        }
        /// <summary>
        /// DES-3 encrypt function. 
        /// </summary>
        /// <param name="key">DES-3 key</param>
        /// <param name="input">Source data</param>
        /// <returns>Encrypted data.</returns>
        public byte[] Encrypt(byte[] key, byte[] input)
        {
            // Validation runs first, so a missing or wrongly sized key, or null or empty input,
            // raises the exception built by Nimbus before any cipher work starts.
            CheckParameters(key, input);
            // The only thing chosen here is the algorithm name; EncryptCore does the key setup and
            // the streaming.
            return EncryptCore(key, input, BlobStringReader.ReadInternedString(5112));
        }

        /// <summary>
        /// DES-3 decrypt function. 
        /// </summary>
        /// <param name="key">DES-3 key</param>
        /// <param name="input">Source data</param>
        /// <returns>Decrypted data, null if decryption fails or the padding is invalid.</returns>
        public byte[] DecryptWithPadding(byte[] key, byte[] input)
        {
            CheckParameters(key, input);
            // DecryptCore catches cipher and read failures and returns EmptyBytes.BytesHolder, so
            // such errors reach this method only through the checks below.
            byte[] decrypted = DecryptCore(key, input, BlobStringReader.ReadInternedString(5153));
            int length = (int)ByteArrayHelper.GetLength(decrypted);
            // A zero-length decryption yields null rather than an empty array, so callers must
            // test for null.
            if (length == 0)
            {
                return null;
            }
            // The pad length is taken from a byte near the end of the decrypted data, at an offset
            // read from BlobReader. Because a byte is unsigned, the value is between 0 and 255.
            int padLength = decrypted[length - BlobReader.ReadInt32(3232)];
            // A pad length above the bound read from BlobReader counts as invalid padding and
            // yields null.
            if (padLength > BlobReader.ReadInt32(3236))
            {
                return null;
            }
            // Every byte the loop visits, counting back from the end, must equal the pad length
            // itself; a single mismatch returns null.
            for (int index = BlobReader.ReadInt32(3240); index <= padLength; index += BlobReader.ReadInt32(3244))
            {
                if (decrypted[length - index] != padLength)
                {
                    return null;
                }
            }
            // The result keeps everything before the padding; for example, 24 decrypted bytes with
            // a pad length of 5 give a 19-byte array.
            byte[] result = ByteArrayFactory.Create(length - padLength);
            // Copies the leading bytes of the decrypted buffer into the new array. The source and
            // destination offsets come from BlobReader, and the count is the result's own length.
            ArrayCopier.Invoke(decrypted, BlobReader.ReadInt32(3248), result, BlobReader.ReadInt32(3252), (int)ByteArrayHelper.GetLength(result));
            return result;
        }

        /// <summary>
        /// DES-3 encrypt function. 
        /// </summary>
        /// <param name="key">DES-3 key</param>
        /// <param name="iv">Initialization vector</param>
        /// <param name="input">Source data</param>
        /// <returns>Encrypted data.</returns>
        public byte[] EncryptWithIv(byte[] key, byte[] iv, byte[] input)
        {
            CheckParameters(key, input);
            // The IV is checked separately because only the IV-based methods take one; its
            // required length is another BlobReader value.
            CheckIv(iv);
            // EncryptWithIv, EncryptWithIvAlternate and EncryptWithIvSecondary all call
            // EncryptWithIvCore and differ only in the algorithm name they pass.
            return EncryptWithIvCore(key, iv, input, BlobStringReader.ReadInternedString(5188));
        }

        /// <summary>
        /// DES-3 decrypt function. 
        /// </summary>
        /// <param name="key">DES-3 key</param>
        /// <param name="iv">Initialization vector</param>
        /// <param name="input">Source data</param>
        /// <returns>Decrypted data, null if decryption fails or the padding is invalid.</returns>
        public byte[] DecryptWithIv(byte[] key, byte[] iv, byte[] input)
        {
            CheckParameters(key, input);
            CheckIv(iv);
            // The unpadding steps below repeat those in DecryptWithPadding step for step, each
            // copy with its own BlobReader offsets. A change to one copy has to be mirrored in the
            // other three.
            byte[] decrypted = DecryptWithIvCore(key, iv, input, BlobStringReader.ReadInternedString(5229));
            int length = (int)ByteArrayHelper.GetLength(decrypted);
            if (length == 0)
            {
                return null;
            }
            int padLength = decrypted[length - BlobReader.ReadInt32(3256)];
            if (padLength > BlobReader.ReadInt32(3260))
            {
                return null;
            }
            for (int index = BlobReader.ReadInt32(3264); index <= padLength; index += BlobReader.ReadInt32(3268))
            {
                if (decrypted[length - index] != padLength)
                {
                    return null;
                }
            }
            byte[] result = ByteArrayFactory.Create(length - padLength);
            ArrayCopier.Invoke(decrypted, BlobReader.ReadInt32(3272), result, BlobReader.ReadInt32(3276), (int)ByteArrayHelper.GetLength(result));
            return result;
        }

        /// <summary>
        /// DES-3 encrypt function. 
        /// </summary>
        /// <param name="key">DES-3 key</param>
        /// <param name="iv">Initialization vector</param>
        /// <param name="input">Source data</param>
        /// <returns>Encrypted data.</returns>
        public byte[] EncryptWithIvAlternate(byte[] key, byte[] iv, byte[] input)
        {
            CheckParameters(key, input);
            CheckIv(iv);
            // Same flow as EncryptWithIv; only the algorithm name read for this call differs.
            return EncryptWithIvCore(key, iv, input, BlobStringReader.ReadInternedString(5264));
        }

        /// <summary>
        /// DES-3 decrypt function. 
        /// </summary>
        /// <param name="key">DES-3 key</param>
        /// <param name="iv">Initialization vector</param>
        /// <param name="input">Source data</param>
        /// <returns>Decrypted data, null if decryption fails or the padding is invalid.</returns>
        public byte[] DecryptWithIvAlternate(byte[] key, byte[] iv, byte[] input)
        {
            CheckParameters(key, input);
            CheckIv(iv);
            // Pairs with EncryptWithIvAlternate. Data has to be decrypted by the variant that
            // encrypted it, because each variant passes its own algorithm name to the core.
            byte[] decrypted = DecryptWithIvCore(key, iv, input, BlobStringReader.ReadInternedString(5305));
            int length = (int)ByteArrayHelper.GetLength(decrypted);
            if (length == 0)
            {
                return null;
            }
            int padLength = decrypted[length - BlobReader.ReadInt32(3280)];
            if (padLength > BlobReader.ReadInt32(3284))
            {
                return null;
            }
            for (int index = BlobReader.ReadInt32(3288); index <= padLength; index += BlobReader.ReadInt32(3292))
            {
                if (decrypted[length - index] != padLength)
                {
                    return null;
                }
            }
            byte[] result = ByteArrayFactory.Create(length - padLength);
            ArrayCopier.Invoke(decrypted, BlobReader.ReadInt32(3296), result, BlobReader.ReadInt32(3300), (int)ByteArrayHelper.GetLength(result));
            return result;
        }

        /// <summary>
        /// DES-3 encrypt function. 
        /// </summary>
        /// <param name="key">DES-3 key</param>
        /// <param name="iv">Initialization vector</param>
        /// <param name="input">Source data</param>
        /// <returns>Encrypted data.</returns>
        public byte[] EncryptWithIvSecondary(byte[] key, byte[] iv, byte[] input)
        {
            CheckParameters(key, input);
            CheckIv(iv);
            // Same flow as EncryptWithIv, with a third algorithm name.
            return EncryptWithIvCore(key, iv, input, BlobStringReader.ReadInternedString(5340));
        }

        /// <summary>
        /// DES-3 decrypt function. 
        /// </summary>
        /// <param name="key">DES-3 key</param>
        /// <param name="iv">Initialization vector</param>
        /// <param name="input">Source data</param>
        /// <returns>Decrypted data, null if decryption fails or the padding is invalid.</returns>
        public byte[] DecryptWithIvSecondary(byte[] key, byte[] iv, byte[] input)
        {
            CheckParameters(key, input);
            CheckIv(iv);
            // Pairs with EncryptWithIvSecondary and uses the same unpadding checks as the other
            // decrypt methods.
            byte[] decrypted = DecryptWithIvCore(key, iv, input, BlobStringReader.ReadInternedString(5381));
            int length = (int)ByteArrayHelper.GetLength(decrypted);
            if (length == 0)
            {
                return null;
            }
            int padLength = decrypted[length - BlobReader.ReadInt32(3304)];
            if (padLength > BlobReader.ReadInt32(3308))
            {
                return null;
            }
            for (int index = BlobReader.ReadInt32(3312); index <= padLength; index += BlobReader.ReadInt32(3316))
            {
                if (decrypted[length - index] != padLength)
                {
                    return null;
                }
            }
            byte[] result = ByteArrayFactory.Create(length - padLength);
            ArrayCopier.Invoke(decrypted, BlobReader.ReadInt32(3320), result, BlobReader.ReadInt32(3324), (int)ByteArrayHelper.GetLength(result));
            return result;
        }


        /// <summary>
        /// Check parameters 
        /// </summary>
        /// <param name="key">DES-3 key</param>
        /// <param name="input">Source data</param>
        private void CheckParameters(byte[] key, byte[] input)
        {
            // The key length must exactly equal a value read from BlobReader. A null key is caught
            // by the same test before its length is read.
            if (key == null || (int)ByteArrayHelper.GetLength(key) != BlobReader.ReadInt32(3328))
            {
                throw Nimbus.Invoke(BlobStringReader.ReadInternedString(5105));
            }
            // Empty input is rejected here, so the cores never run on a zero-length array.
            if (input == null || (int)ByteArrayHelper.GetLength(input) == 0)
            {
                throw Nimbus.Invoke(BlobStringReader.ReadInternedString(5416));
            }
        }

        /// <summary>
        /// Check parameters 
        /// </summary>
        /// <param name="iv">Initialization vector</param>
        private void CheckIv(byte[] iv)
        {
            // A null IV is treated the same as an IV of the wrong length.
            if (iv == null || (int)ByteArrayHelper.GetLength(iv) != BlobReader.ReadInt32(3332))
            {
                throw Nimbus.Invoke(BlobStringReader.ReadInternedString(5427));
            }
        }

        /// <summary>
        /// DES-3 encrypt function. 
        /// </summary>
        /// <param name="key">DES-3 key</param>
        /// <param name="input">Source data</param>
        /// <param name="algorithm">Algorithm name</param>
        /// <returns>Encrypted data.</returns>
        private byte[] EncryptCore(byte[] key, byte[] input, string algorithm)
        {
            // All four cores build the key parameter the same way, from a fixed name string and
            // the raw key bytes.
            Org.BouncyCastle.Crypto.Parameters.KeyParameter keyParameter = InstanceHolder123.Invoke(BlobStringReader.ReadInternedString(5432), key);
            Org.BouncyCastle.Crypto.IBufferedCipher cipher = InstanceHolder103.Invoke(algorithm);
            try
            {
                // Any exception during this setup call is caught and turned into
                // EmptyBytes.BytesHolder, so a key or algorithm name that fails here does not
                // throw to the caller.
                InstanceHolder064.Call(cipher, BlobReader.ReadInt32(3336) != 0, keyParameter);
            }
            catch (Exception)
            {
                return EmptyBytes.BytesHolder;
            }
            // The encrypted bytes collect in this memory stream. It is passed with the cipher to
            // SharedHolder114, which builds the cipher stream that is written below.
            System.IO.MemoryStream output = MemoryStreams.Invoke();
            Org.BouncyCastle.Crypto.IO.CipherStream cipherStream = SharedHolder114.Invoke(output, null, cipher);
            int index;
            try
            {
                // Input up to a split point (its length divided by a BlobReader value) is fed one
                // byte at a time. The loop stops when the index equals that split point.
                for (index = BlobReader.ReadInt32(3340); index != (int)ByteArrayHelper.GetLength(input) / BlobReader.ReadInt32(3348); index += BlobReader.ReadInt32(3344))
                {
                    InstanceHolder0942.Call(cipherStream, input[index]);
                }
                // The rest of the input, from the split point to the end, goes in one bulk write.
                // When the divisors here match the loop's, the offset and count together cover the
                // full input length.
                InstanceHolder1352.Call(cipherStream, input, (int)ByteArrayHelper.GetLength(input) / BlobReader.ReadInt32(3352), (int)ByteArrayHelper.GetLength(input) - (int)ByteArrayHelper.GetLength(input) / BlobReader.ReadInt32(3356));
                // InstanceHolder0732 is called once, after both writes and before the memory
                // stream's bytes are taken.
                InstanceHolder0732.Call(cipherStream);
            }
            catch (System.IO.IOException)
            {
                // Only IOException is caught while writing; any other exception propagates to the
                // caller.
                return EmptyBytes.BytesHolder;
            }
            // Returns the bytes collected in the memory stream through the cipher stream.
            return InstanceHolder014.Call(output);
        }

        /// <summary>
        /// DES-3 decrypt function. 
        /// </summary>
        /// <param name="key">DES-3 key</param>
        /// <param name="input">Source data</param>
        /// <param name="algorithm">Algorithm name</param>
        /// <returns>Decrypted data.</returns>
        private byte[] DecryptCore(byte[] key, byte[] input, string algorithm)
        {
            Org.BouncyCastle.Crypto.Parameters.KeyParameter keyParameter = InstanceHolder123.Invoke(BlobStringReader.ReadInternedString(5432), key);
            Org.BouncyCastle.Crypto.IBufferedCipher cipher = InstanceHolder103.Invoke(algorithm);
            try
            {
                InstanceHolder064.Call(cipher, BlobReader.ReadInt32(3360) != 0, keyParameter);
            }
            catch (Exception)
            {
                return EmptyBytes.BytesHolder;
            }
            // Decryption reads instead of writing: the cipher stream wraps the stream that Mallet
            // builds over the input bytes, together with the cipher and
            // BufferedCipherHolder.Cipher.
            Org.BouncyCastle.Crypto.IO.CipherStream cipherStream = SharedHolder114.Invoke(Mallet.Invoke(input, BlobReader.ReadInt32(3364) != 0), cipher, BufferedCipherHolder.Cipher);
            // The buffer is sized to the ciphertext length; the public methods keep only the part
            // before the padding.
            byte[] result = ByteArrayFactory.Create((int)ByteArrayHelper.GetLength(input));
            try
            {
                System.IO.BinaryReader reader = Emitter.Invoke(cipherStream);
                int index;
                // The first part of the output, up to the input length divided by a BlobReader
                // value, is read one byte at a time through the reader.
                for (index = BlobReader.ReadInt32(3368); index != (int)ByteArrayHelper.GetLength(input) / BlobReader.ReadInt32(3376); index += BlobReader.ReadInt32(3372))
                {
                    result[index] = InstanceHolder075.Call(reader);
                }
                // The remaining count is the number of bytes still needed to fill the buffer past
                // the split point.
                int remaining = (int)ByteArrayHelper.GetLength(result) - (int)ByteArrayHelper.GetLength(input) / BlobReader.ReadInt32(3380);
                byte[] rest = FullReader.Call(reader, remaining);
                // If FullReader returns fewer bytes than needed, an exception is thrown. The catch
                // below turns it into EmptyBytes.BytesHolder.
                if ((int)ByteArrayHelper.GetLength(rest) < remaining)
                {
                    throw SharedHolder099.Invoke();
                }
                // Hitch places the bulk-read bytes into the buffer starting at the split point,
                // right after the bytes read one at a time.
                Hitch.Call(rest, result, (int)ByteArrayHelper.GetLength(input) / BlobReader.ReadInt32(3384));
                return result;
            }
            catch (Exception)
            {
                // Any failure while reading, including the short read above, ends in
                // EmptyBytes.BytesHolder. The public decrypt methods then test that result by its
                // length.
                return EmptyBytes.BytesHolder;
            }
        }


        /// <summary>
        /// DES-3 encrypt function. 
        /// </summary>
        /// <param name="key">DES-3 key</param>
        /// <param name="iv">Initialization vector</param>
        /// <param name="input">Source data</param>
        /// <param name="algorithm">Algorithm name</param>
        /// <returns>Encrypted data.</returns>
        private byte[] EncryptWithIvCore(byte[] key, byte[] iv, byte[] input, string algorithm)
        {
            Org.BouncyCastle.Crypto.Parameters.KeyParameter keyParameter = InstanceHolder123.Invoke(BlobStringReader.ReadInternedString(5432), key);
            Org.BouncyCastle.Crypto.IBufferedCipher cipher = InstanceHolder103.Invoke(algorithm);
            try
            {
                // This call is the only difference from EncryptCore: Jib combines the key
                // parameter with the IV before the setup call receives it.
                InstanceHolder064.Call(cipher, BlobReader.ReadInt32(3388) != 0, Jib.Invoke(keyParameter, iv));
            }
            catch (Exception)
            {
                return EmptyBytes.BytesHolder;
            }
            System.IO.MemoryStream output = MemoryStreams.Invoke();
            // From here on, the writing steps are the same as in EncryptCore.
            Org.BouncyCastle.Crypto.IO.CipherStream cipherStream = SharedHolder114.Invoke(output, null, cipher);
            int index;
            try
            {
                for (index = BlobReader.ReadInt32(3392); index != (int)ByteArrayHelper.GetLength(input) / BlobReader.ReadInt32(3400); index += BlobReader.ReadInt32(3396))
                {
                    InstanceHolder0942.Call(cipherStream, input[index]);
                }
                InstanceHolder1352.Call(cipherStream, input, (int)ByteArrayHelper.GetLength(input) / BlobReader.ReadInt32(3404), (int)ByteArrayHelper.GetLength(input) - (int)ByteArrayHelper.GetLength(input) / BlobReader.ReadInt32(3408));
                InstanceHolder0732.Call(cipherStream);
            }
            catch (System.IO.IOException)
            {
                return EmptyBytes.BytesHolder;
            }
            return InstanceHolder014.Call(output);
        }


        /// <summary>
        /// DES-3 decrypt function. 
        /// </summary>
        /// <param name="key">DES-3 key</param>
        /// <param name="iv">Initialization vector</param>
        /// <param name="input">Source data</param>
        /// <param name="algorithm">Algorithm name</param>
        /// <returns>Decrypted data.</returns>
        private byte[] DecryptWithIvCore(byte[] key, byte[] iv, byte[] input, string algorithm)
        {
            Org.BouncyCastle.Crypto.Parameters.KeyParameter keyParameter = InstanceHolder123.Invoke(BlobStringReader.ReadInternedString(5432), key);
            Org.BouncyCastle.Crypto.IBufferedCipher cipher = InstanceHolder103.Invoke(algorithm);
            try
            {
                // As in EncryptWithIvCore, Jib combines the key parameter with the IV; everything
                // after this matches DecryptCore.
                InstanceHolder064.Call(cipher, BlobReader.ReadInt32(3412) != 0, Jib.Invoke(keyParameter, iv));
            }
            catch (Exception)
            {
                return EmptyBytes.BytesHolder;
            }
            Org.BouncyCastle.Crypto.IO.CipherStream cipherStream = SharedHolder114.Invoke(Mallet.Invoke(input, BlobReader.ReadInt32(3416) != 0), cipher, BufferedCipherHolder.Cipher);
            byte[] result = ByteArrayFactory.Create((int)ByteArrayHelper.GetLength(input));
            try
            {
                System.IO.BinaryReader reader = Emitter.Invoke(cipherStream);
                int index;
                for (index = BlobReader.ReadInt32(3420); index != (int)ByteArrayHelper.GetLength(input) / BlobReader.ReadInt32(3428); index += BlobReader.ReadInt32(3424))
                {
                    result[index] = InstanceHolder075.Call(reader);
                }
                int remaining = (int)ByteArrayHelper.GetLength(result) - (int)ByteArrayHelper.GetLength(input) / BlobReader.ReadInt32(3432);
                byte[] rest = FullReader.Call(reader, remaining);
                if ((int)ByteArrayHelper.GetLength(rest) < remaining)
                {
                    throw SharedHolder099.Invoke();
                }
                Hitch.Call(rest, result, (int)ByteArrayHelper.GetLength(input) / BlobReader.ReadInt32(3436));
                return result;
            }
            catch (Exception)
            {
                return EmptyBytes.BytesHolder;
            }
        }


    }
}
