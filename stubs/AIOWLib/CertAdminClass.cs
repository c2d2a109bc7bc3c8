// Stand-in for the AIOW certificate medium's COM library (a device). The medium is the folder that the
// environment variable AIOW_MEDIUM names; a user is the file <userName>/<userId>.pfx in it, a PKCS#12
// protected by Base64(MD5(password)). Results: 0 success, 2 wrong password, 1 other failure.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Pkcs;

namespace AIOWLib
{
    public class CertAdminClass
    {
        private readonly string medium = Environment.GetEnvironmentVariable("AIOW_MEDIUM");

        public int AIOWInitialize(out object reason)
        {
            reason = Directory.Exists(medium) ? null : "AIOW medium not found";
            return reason == null ? 0 : 1;
        }

        public int AIOWUninitialize(out object reason)
        {
            reason = null;
            return 0;
        }

        /// <summary>reason: name/id|name/id</summary>
        public int GetUserIDsString(ref object reason)
        {
            if (!Directory.Exists(medium))
            {
                return 1;
            }
            StringBuilder users = new StringBuilder();
            foreach (string file in Directory.GetFiles(medium, "*.pfx", SearchOption.AllDirectories))
            {
                users.Append(users.Length == 0 ? "" : "|").Append(Path.GetFileName(Path.GetDirectoryName(file))).Append('/').Append(Path.GetFileNameWithoutExtension(file));
            }
            reason = users.ToString();
            return 0;
        }

        public int GetPfx(ref object pfxPath, ref object userName, ref object passwd)
        {
            string file;
            int result = OpenUser(userName, passwd, out file);
            if (result == 0)
            {
                File.Copy(file, (string)pfxPath, true);
            }
            return result;
        }

        public int DeleteUserAuto(ref object userName, ref object passwd, ref object reason)
        {
            string file;
            int result = OpenUser(userName, passwd, out file);
            if (result == 0)
            {
                File.Delete(file);
            }
            else if (result != 2)
            {
                reason = "user not found";
            }
            return result;
        }

        private int OpenUser(object userName, object passwd, out string file)
        {
            string dir = Path.Combine(medium ?? "", (string)userName);
            string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.pfx") : new string[0];
            file = files.Length == 1 ? files[0] : null;
            if (file == null)
            {
                return 1;
            }
            string hash;
            using (MD5 md5 = MD5.Create())
            {
                hash = Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes((string)passwd ?? "")));
            }
            try
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    new Pkcs12Store().Load(stream, hash.ToCharArray());
                }
                return 0;
            }
            catch (IOException e) when (e.Message.Contains("wrong password"))
            {
                return 2;
            }
        }
    }
}
