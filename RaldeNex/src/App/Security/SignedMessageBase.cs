/*
 * Base for messages that carry a user ID and a name. It also provides a default XML-style text
 * form, which subclasses replace by overriding GetText.
 */
namespace App.Security
{
    internal class SignedMessageBase : ITextSource
    {
        private string _orgid;
        private string _name;
        private bool _isaiow;

        public string UserID
        {
            // UserID is stored in the _orgid field.
            get { return _orgid; }
            set { _orgid = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public bool IsAIOW
        {
            get { return _isaiow; }
            set { _isaiow = value; }
        }

        public virtual string GetText()
        {
            string constValue1 = "<Root>";
            string constValue2 = "</Root>";

            string orgId = UserID;
            string name = Name;
            bool isAIOW = IsAIOW;

            return constValue1 + "<UserID>" + orgId + "</UserID>"
                + "<Name>" + name + "</Name>"
                + "<IsAIOW>" + isAIOW.ToString().ToLower() + "</IsAIOW>"
                + constValue2;
        }
    }
}
