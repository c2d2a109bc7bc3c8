/*
 * Defines the user records and their two text forms. UserInfo is stored as a pipe-separated line,
 * while UserItem and the other types build their JSON by string formatting. ToString writes
 * "UserID|Name|CertFileName|Key|IsGM\n", and StrToUserInfo reads four or five fields back, with
 * IsGM false when the fifth is absent.
 */
using System;
using System.Web;
using RaldeNex.Util;

namespace RaldeNex.Model
{
    //请保持各依赖的JSON序列化类一致。
    class UserItem : IJSONSerializer
    {
        public string UserID
        {
            get; set;
        }
        public string Name
        {
            get; set;
        }

        /// <summary>
        /// Not part of the stored line; parsing always sets it to false.
        /// </summary>
        public bool IsAIOW
        {
            get; set;
        }

        /// <summary>
        /// UserID and Name are escaped as JSON strings, so a quote or backslash in them stays inside
        /// the value.
        /// </summary>
        public virtual string ToJson()
        {
            return "{" + string.Format("\"userId\":\"{0}\",\"name\":\"{1}\",\"isAIOW\":{2}", HttpUtility.JavaScriptStringEncode(UserID), HttpUtility.JavaScriptStringEncode(Name),IsAIOW.ToString().ToLower()) + "}";
        }
    }

    class UserInfo : UserItem
    {
        public static readonly char ClassSeparator = '\n';
        public static readonly char ItemSeparator = '|';

        /// <summary>
        /// A '|' inside any field changes the field count and throws. Convert.ToBoolean accepts the
        /// "True"/"False" that ToString writes, and other text in the fifth field throws
        /// FormatException.
        /// </summary>
        private static UserInfo StrToUserInfo(string input)
        {
            var strArray = input.Split(ItemSeparator);
            if (strArray.Length != 4 && strArray.Length != 5) throw new AppException("数据错误");

            return new UserInfo() { UserID = strArray[0], Name = strArray[1], CertFileName = strArray[2], Key = strArray[3], IsGM = strArray.Length == 5 ? Convert.ToBoolean(strArray[4]) : false, IsAIOW = false };
        }

        /// <summary>
        /// Only the first line is parsed and later lines are dropped; trimming newlines first keeps
        /// a leading blank line from becoming that first entry.
        /// </summary>
        public static UserInfo Parse(string input)
        {
            if (string.IsNullOrEmpty(input)) throw new AppException("输入用户信息为空");

            string str = input.Trim(ClassSeparator);
            var strArray = str.Split(ClassSeparator);
            var oneInfo = strArray[0];       //现在只有一个用户信息。

            return StrToUserInfo(oneInfo);
        }

        /// <summary>
        /// Null throws and an empty string gives an empty list; blank lines between records are
        /// skipped. "\na|A|c|k\n\nb|B|d|k2|True\n" yields a with IsGM false and b with IsGM true.
        /// </summary>
        public static TALRARIAList<UserInfo> ParseList(string input)
        {
            if (input == null) throw new AppException("输入用户信息为空");

            var ret = new TALRARIAList<UserInfo>();

            string str = input.Trim(ClassSeparator);
            var strArray = str.Split(ClassSeparator);

            foreach (var userInfo in strArray)
            {
                if(!string.IsNullOrEmpty(userInfo))
                   ret.Add(StrToUserInfo(userInfo));
            }

            return ret;
        }

        public string CertFileName
        {
            get; set;
        }
        public string Key
        {
            get; set;
        }

        /// <summary>
        /// Resolved from CertFileName through SystemConfig on every read and not stored.
        /// </summary>
        public string CertFilePath
        {
            get
            {
                return SystemConfig.GetFilePathByName(CertFileName);
            }
        }

        public bool IsGM
        {
            get; set;
        }
        public override string ToString()
        {
            return UserID + ItemSeparator + Name + ItemSeparator + CertFileName + ItemSeparator + Key+ ItemSeparator + IsGM.ToString() + ClassSeparator;
        }

        public override string ToJson()
        {
            return base.ToJson();
        }

        public bool IsSameUser(UserInfo other)
        {
            if (other == null)
                return false;
            return UserID == other.UserID;
        }

        /// <summary>
        /// Null or empty input never matches, not even a record whose UserID is empty.
        /// </summary>
        public bool IsSameUser(string otherUserId)
        {
            if (string.IsNullOrEmpty(otherUserId))
                return false;

            return UserID == otherUserId;
        }
    }

    class MacInfo : IJSONSerializer
    {
        public string Name
        {
            get; set;
        }
        public string PhysicalAdd
        {
            get; set;
        }
        public string Id
        {
            get; set;
        }

        public string ToJson()
        {
            return "{" + string.Format("\"id\":\"{0}\",\"name\":\"{1}\",\"mac\":\"{2}\"", Id, Name, PhysicalAdd) + "}";
        }
    }

    class HostInfo : IJSONSerializer
    {
        public string HostName
        {
            get; set;
        }
        public TALRARIAList<MacInfo> MacInfos
        {
            get; set;
        }

        public string ToJson()
        {
            // The time field is the current UTC time in yyyy/MM/dd HH:mm:ss, taken at
            // serialization, so two calls can differ.
            return "{" + string.Format("\"hostName\":\"{0}\",\"macInfos\":{1},\"time\":\"{2}\"", HostName,MacInfos.ToJson(),System.DateTime.Now.ToUniversalTime().ToString("yyyy/MM/dd HH:mm:ss")) + "}";
        }
    }

    class SignInfo : UserItem
    {
        public string PlainText
        {
            get; set;
        }
        public string SignText
        {
            get; set;
        }

        public string Cert
        {
            get; set;
        }

        public bool IsGMCer
        {
            get; set;
        }

        public override string ToJson()
        {
            // Only userId and name are JSON-escaped; plainText, signText and cert are inserted as
            // given, and isGMCer is written as a bare JSON boolean.
            return "{" + string.Format("\"userId\":\"{0}\",\"name\":\"{1}\",\"plainText\":\"{2}\",\"signText\":\"{3}\",\"cert\":\"{4}\",\"isGMCer\":{5}", HttpUtility.JavaScriptStringEncode(this.UserID), HttpUtility.JavaScriptStringEncode(this.Name), this.PlainText, this.SignText,this.Cert,this.IsGMCer?"true":"false") + "}";
        }     
    }

    class PfxInfo : UserItem
    {
        public string Pfx
        {
            get; set;
        }
        public override string ToJson()
        {
            return "{" + string.Format("\"userId\":\"{0}\",\"name\":\"{1}\",\"pfx\":\"{2}\"", HttpUtility.JavaScriptStringEncode(UserID), HttpUtility.JavaScriptStringEncode(Name), Pfx) + "}";
        }
    }
}
