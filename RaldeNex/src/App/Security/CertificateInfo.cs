/*
 * Holds one certificate entry (user ID, name, certificate file name, key and a flag) and converts
 * it to and from a comma-separated text form. Records end with ';', so several ToString results
 * joined together form a list that ParseList can split. The per-record field parsing is left to
 * ParseFields.
 */
using System;

namespace App.Security
{
    internal sealed partial class CertificateInfo : SignedMessageBase
    {
        public static readonly char FieldSeparator = ';';
        public static readonly char ValueSeparator = ',';

        private string _key, _certfileName;
        private bool _isGM;

        public CertificateInfo()
        {
        }

        public static CertificateInfo Parse(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                throw new DecodeException("Certificate info string is empty.");
            }

            // Outer ';' are trimmed and only the first segment is parsed: "a,b;c,d;" yields one
            // certificate built from "a,b".
            string trimmed = s.Trim(new char[] { FieldSeparator });
            string[] strs = trimmed.Split(new char[] { FieldSeparator });

            return ParseFields(strs[0]);
        }

        /// <summary>
        /// Unlike Parse, an empty string is accepted here: it splits into one empty segment, which
        /// is skipped, so the result is an empty list.
        /// </summary>
        public static SerializableList<CertificateInfo> ParseList( string info )
        {
            if (info == null)
            {
                throw new DecodeException("Certificate info string is empty.");
            }

            SerializableList<CertificateInfo> list = new SerializableList<CertificateInfo>();

            string trimmed = info.Trim(new char[] { FieldSeparator });
            string[] userIdInfos = trimmed.Split(new char[] { FieldSeparator });
            foreach (string s in userIdInfos)
            {
                // Skips the empty segments left by doubled separators such as ";;".
                if (!string.IsNullOrEmpty(s))
                    list.Add(ParseFields(s));
            }
            return list;
        }

        public string CertFileName
        {
            get { return _certfileName; }
            set { _certfileName = value; }
        }

        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        public string CertFilePath
        {
            // Resolved through AppPaths.GetDataPath each time it is read, so it always follows the
            // current CertFileName.
            get { return AppPaths.GetDataPath(CertFileName); }
        }

        /// <summary>
        /// 是否为国密证书
        /// </summary>
        public bool IsGM
        {
            get { return _isGM; }
            set { _isGM = value; }
        }

        public override string ToString()
        {
            // Produces, for example, "u1,n1,c.pfx,k1,True;". Null values become empty text, and
            // IsGM is written as "True" or "False".
            return UserID + ValueSeparator
                + Name + ValueSeparator
                + CertFileName + ValueSeparator
                + Key + ValueSeparator
                + IsGM.ToString() + FieldSeparator;
        }

        public override string GetText()
        {
            return base.GetText();
        }

        /// <summary>
        /// Identity is the UserID alone, compared ordinally and case-sensitively.
        /// </summary>
        public bool IsSameAs( CertificateInfo other )
        {
            if (other == null)
                return false;

            return string.Equals(UserID, other.UserID);
        }

        public bool IsSameAs(string userid)
        {
            // An empty or null ID never matches, even when this UserID is also null.
            if (string.IsNullOrEmpty(userid))
                return false;

            return string.Equals(UserID, userid);
        }
    }
}
