/*
 * Stores the user list in one encrypted file through a lazily created singleton, one UserInfo
 * record per line. On first use it prefers the SM4 file and migrates the older 3DES file to SM4
 * when only that one exists. Each change reads and parses the whole file, edits the list or text
 * and rewrites the file in full with WriteFile(..., false). Records are matched by UserID.
 */
using System.IO;
using RaldeNex.Util;

namespace RaldeNex.Model
{
    class MetaFile
    {
        private static MetaFile instance;
        /// <summary>
        /// The instance, and with it the file migration in the constructor, is created on the first
        /// read of this property.
        /// </summary>
        public static MetaFile Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MetaFile();
                }
                return instance;
            }
        }

        CryptFile file;
        System.Text.Encoding encoding = System.Text.Encoding.UTF8;
        private MetaFile()
        {
            // The two data files differ only in name; GetGlobalKey(true) supplies the SM4 key and
            // GetGlobalKey(false) the 3DES key.
            string tripleDesCryFilePath = SystemConfig.GetFilePathByName("1da4fd75-fc8c-41b7-b80a-0c34ac797803.dat");
            string sm4CryFilePath = SystemConfig.GetFilePathByName("1da4fd75-fc8c-41b7-b80a-0c34ac797804.dat");

            // If the SM4 file exists but cannot be opened, the 3DES file is used instead and the
            // SM4 file is deleted; without a 3DES file the SM4 file is the only copy and the error
            // is thrown.
            if (File.Exists(sm4CryFilePath)) //SM4密钥
            {
                try
                {
                    // The file is not read at this point: CryptFile's constructor only stores the
                    // path and picks the cipher by key length, so a failure here comes from
                    // getting the key or building the cipher.
                    file = new CryptFile(sm4CryFilePath, SystemConfig.GetGlobalKey(true));
                }
                catch
                {
                    if (!File.Exists(tripleDesCryFilePath))
                        throw;
                    file = new CryptFile(tripleDesCryFilePath, SystemConfig.GetGlobalKey(false));
                    File.Delete(sm4CryFilePath);
                }
            }
            else//3des密钥
            {
                // Without an SM4 file, the 3DES file is converted to SM4 and then deleted. If
                // conversion fails, the error is logged and the 3DES file, still in place, is used.
                var syscryFile = new CryptFile(tripleDesCryFilePath, SystemConfig.GetGlobalKey(false));
                try
                {
                    // TransferToSM4 decrypts the 3DES file and writes it under SM4 to the new
                    // path; the 3DES file is deleted only after that call has returned.
                    file = syscryFile.TransferToSM4(sm4CryFilePath, SystemConfig.GetGlobalKey(true));
                    File.Delete(tripleDesCryFilePath);
                }
                catch(System.Exception e)
                {
                    Log.WriteLog(e.ToString());
                    // file is still null when TransferToSM4 threw, and syscryFile may by then hold
                    // the SM4 cipher and path, so a fresh 3DES CryptFile is built. If only the
                    // delete failed, file already points to the SM4 copy and is kept.
                    if (file == null)
                        file = new CryptFile(tripleDesCryFilePath, SystemConfig.GetGlobalKey(false));
                }
            }
        }

        /// <summary>
        /// A UserID already present is rejected with UserExistsError, with the quoted ID. Otherwise
        /// the record, which ends in a newline, is appended to the decrypted text and the file is
        /// rewritten. For example, "a|A|a.pfx|k|True\n" plus user b becomes two lines.
        /// </summary>
        public void AddUserInfo(UserInfo userInfo,LangEnum lang)
        {
            byte[] data = file.ReadFile();
            string strUserInfos = data == null ? string.Empty : encoding.GetString(data);
            var userInfos = GetUserInfos(strUserInfos);

            if(userInfos != null && userInfos.Count > 0)
            {
                foreach(var ui in userInfos)
                {
                    if(ui.IsSameUser(userInfo))
                    {
                        throw new ViewException(RetCode.UserExistsError, lang, null, "\""+ userInfo.UserID + "\"");
                    }
                }
            }

            strUserInfos += userInfo.ToString();

            file.WriteFile(encoding.GetBytes(strUserInfos), false);
        }

        /// <summary>
        /// Copies the records into a list of the base UserItem type; their ToJson yields only
        /// userId, name and isAIOW, so the certificate file name and key stay out of that JSON.
        /// </summary>
        public TALRARIAList<UserItem> GetUserItems(LangEnum lang)
        {
            var userInfos = GetUserInfos(lang);
            if (userInfos == null)
                return null;

            TALRARIAList<UserItem> userItems = new TALRARIAList<UserItem>();
            foreach (var user in userInfos)
            {
                userItems.Add(user);
            }
            return userItems;
        }

        /// <summary>
        /// A null userInfo returns at once and an empty store throws UserNotFoundError. A non-empty
        /// store with no match returns without writing. Every record with the same UserID is
        /// replaced, except a record that is the same object as userInfo.
        /// </summary>
        public void ModUserInfo(UserInfo userInfo,LangEnum lang)
        {
            if (userInfo == null)
                return;

            var userInfos = GetUserInfos(lang);

            if (userInfos != null && userInfos.Count > 0)
            {
                string userInfoString = "";
                bool bModifyed = false;
                foreach (var ui in userInfos)
                {
                    if (ui.IsSameUser(userInfo)&&!ReferenceEquals(ui,userInfo))
                    {
                        userInfoString += userInfo.ToString();
                        bModifyed = true;
                    }
                    else
                    {
                        userInfoString += ui.ToString();
                    }
                }

                if (bModifyed)
                {
                    file.WriteFile(encoding.GetBytes(userInfoString), false);
                }
            }
            else
                throw new ViewException(RetCode.UserNotFoundError,lang);
        }

        #region multi-user
        /// <summary>
        /// Returns an empty list when the file is missing or empty; otherwise every non-empty line
        /// is parsed, and a malformed one throws AppException.
        /// </summary>
        internal TALRARIAList<UserInfo> GetUserInfos(LangEnum lang)
        {
            byte[] data = file.ReadFile();

            if (data == null || data.Length == 0)
                return new TALRARIAList<UserInfo>();

            string strUserInfos = encoding.GetString(data);

            return GetUserInfos(strUserInfos);
        }

        /// <summary>
        /// Returns the first record whose UserID matches exactly and case-sensitively; absence
        /// throws instead of returning null.
        /// </summary>
        internal UserInfo GetUserInfoByUserId(string userId,LangEnum lang)
        {
            if (string.IsNullOrEmpty(userId))
                throw new AppException("输入一事通ID为空");

            var userInfos = GetUserInfos(lang);
            if (userInfos == null || userInfos.Count == 0)
                throw new ViewException(RetCode.UserNotFoundError, lang);
            foreach(var ui in userInfos)
            {
                if(ui.UserID == userId)
                {
                    return ui;
                }
            }
            throw new ViewException(RetCode.UserNotFoundError, lang);
        }

        /// <summary>
        /// Drops every record with that UserID and rewrites the file only if one was dropped; an
        /// unknown ID changes nothing and throws nothing.
        /// </summary>
        internal void DeleteUserInfoByUserId(string userId, LangEnum lang)
        {
            if (string.IsNullOrEmpty(userId))
                throw new AppException("输入一事通ID为空");

            var userInfos = GetUserInfos(lang);
            if (userInfos != null && userInfos.Count > 0)
            {
                string userInfoString = string.Empty;
                bool bModifyed = false;
                foreach (var ui in userInfos)
                {
                    if (ui.IsSameUser(userId))
                    {
                        bModifyed = true;
                    }
                    else
                    {
                        userInfoString += ui.ToString();
                    }
                }

                if (bModifyed)
                {
                    file.WriteFile(encoding.GetBytes(userInfoString), false);
                }
            }
        }
        #endregion

        private TALRARIAList<UserInfo> GetUserInfos(string content)
        {
            return UserInfo.ParseList(content);
        }
    }
}
