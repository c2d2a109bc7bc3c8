/*
 * Carries a signing request: plain text, signature, certificate and a flag. GetText packs these
 * four into one comma-joined value, in the order given by the COL attribute. The base IsAIOW
 * element is left out.
 */
namespace App.Security
{
    internal sealed class SignRequest : SignedMessageBase
    {
        private string _signText;
        private string _plainText;
        private string _cert;
        private bool _isGMCer;

        public string PlainText
        {
            set { _plainText = value; }
            get { return _plainText; }
        }

        public string SignText
        {
            set { _signText = value; }
            get { return _signText; }
        }

        public string Cert
        {
            set { _cert = value; }
            get { return _cert; }
        }

        /// <summary>
        /// 是否国密证书
        /// </summary>
        public bool IsGMCer
        {
            get { return _isGMCer; }
            set { _isGMCer = value; }
        }

        public override string GetText()
        {
            string constValue1 = "<Root>";
            string constValue2 = "</Root>";

            return constValue1
                 + "<UserID>" + UserID + "</UserID>"
                 + "<Name>" + Name + "</Name>"
                 + "<PlainText COL=\"PlainText,SignText,Cert,IsGMCer\">"
                 + PlainText + ","
                 + SignText + ","
                 + Cert + ","
                 + (IsGMCer ? "1" : "0")
                 + "</PlainText>"
                 + constValue2;
        }
    }
}
