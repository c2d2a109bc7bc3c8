/*
 * Carries a PFX configuration string for a user. GetText replaces the base text and drops the
 * IsAIOW element. The Pfx value goes inside a UserPFXConfig element tagged with the column name
 * "Pfx".
 */
namespace App.Security
{
    /// <summary>
    /// 证书配置文件
    /// </summary>
    internal sealed class PfxRequest : SignedMessageBase
    {
        private string _pfx;

        public string Pfx
        {
            get { return _pfx; }
            set { _pfx = value; }
        }

        public override string GetText()
        {
            string constValue1 = "<Root>";
            string constValue2 = "</Root>";

            return constValue1
                 + "<UserID>" + UserID + "</UserID>"
                 + "<Name>" + Name + "</Name>"
                 + "<UserPFXConfig COL=\"Pfx\">"
                 + Pfx
                 + "</UserPFXConfig>"
                 + constValue2;
        }
    }
}
