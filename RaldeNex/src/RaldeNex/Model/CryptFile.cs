/*
 * Keeps one encrypted file on disk and always decrypts or rewrites it as a whole, with SM4 or 3DES
 * chosen by key length. TransferToSM4 re-encrypts the content under SM4, optionally at a new path.
 */
using System;
using System.IO;
using RaldeNex.Util;

namespace RaldeNex.Model
{
    class CryptFile
    {
        private ICrypt crypt;
        private string path;

        public CryptFile(string path,byte[] key)
        {
            this.path = path;

            // A key of exactly SM4KeyLength bytes selects SM4; a key of any other length goes to
            // 3DES.
            if (key.Length == CrypToSM4.SM4KeyLength)
                crypt = new CrypToSM4(key);
            else
                crypt = new CrypTo3DES(key);
        }
        internal string Path
        {
            get
            {
                return path;
            }
        }

        internal bool IsSM4Crypt
        {
            get
            {
                return crypt.KeyLength == CrypToSM4.SM4KeyLength;
            }
        }

        internal string Key
        {
            get
            {
                return crypt.Key;
            }
        }

        /// <summary>
        /// The plaintext is read before the cipher is swapped, because ReadFile decrypts with
        /// whatever cipher is set. A file already under SM4 is left as is. The file at the previous
        /// path is not removed here. Without a key of SM4 length, the parameterless CrypToSM4
        /// constructor is used.
        /// </summary>
        internal CryptFile TransferToSM4(string newFilePath = null,byte[] newKeyBytes = null)
        {
            if(!IsSM4Crypt)
            {
                byte[] data = ReadFile();
                if (newKeyBytes != null && newKeyBytes.Length == CrypToSM4.SM4KeyLength)
                    crypt = new CrypToSM4(newKeyBytes);
                else
                    crypt = new CrypToSM4();

                if (!string.IsNullOrEmpty(newFilePath))
                    path = newFilePath;

                WriteFile(data, false);
            }

            return this;
        }

        /// <summary>
        /// Returns null for a missing or zero-length file; otherwise the whole file is decrypted in
        /// one call.
        /// </summary>
        internal byte[] ReadFile()
        {
            if (!File.Exists(path))
                return null;

            byte[] cryptData = null;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                if(stream.Length > 0)
                {
                    byte[] fileData = new byte[stream.Length];
                    stream.Read(fileData, 0, fileData.Length);
                    cryptData = crypt.Decrypt(fileData);
                }
            }

            return cryptData;
        }

        /// <summary>
        /// Appending decrypts the existing content, joins input after it and encrypts everything
        /// again. FileMode.Create then truncates the file and replaces it, and a null writeData
        /// leaves it empty.
        /// </summary>
        internal void WriteFile(byte[] input, bool isAdd = true)
        {
            byte[] writeData = null;

            if (isAdd)
            {                
                byte[] data = ReadFile() ?? new byte[0];
                byte[] newdata = new byte[data.Length + input.Length];
                data.CopyTo(newdata,0);
                input.CopyTo(newdata,data.Length);
                writeData = crypt.Encrypt(newdata);
            }
            else
                writeData = crypt.Encrypt(input);
            
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                if(writeData != null)
                    stream.Write(writeData, 0, writeData.Length);
                stream.Flush();
            }
        }
    }
}
