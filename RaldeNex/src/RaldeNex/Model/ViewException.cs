/*
 * Carries a RetCode and language up to the view layer, with an optional message and extra data.
 * Message prefers the explicit text and otherwise looks up the tip text for the code and language
 * in TipMsg.
 */
using RaldeNex.Util;

namespace RaldeNex.Model
{
    class ViewException : System.Exception
    {
        public ViewException(RetCode retCode, LangEnum lang, string msg, string data)
        {
            this.retCode = retCode;
            this.lang = lang;
            this.data = data;
            this.msg = msg;
        }
        public ViewException(RetCode retCode, LangEnum lang, string msg) : this(retCode, lang, msg, null)
        {
        }
        public ViewException(RetCode retCode, LangEnum lang) : this(retCode, lang, null, null)
        {
        }
        /// <summary>
        /// With no language given, English is used for the tip lookup.
        /// </summary>
        public ViewException(RetCode retCode) : this(retCode, LangEnum.EN, null, null)
        {
        }

        public RetCode RetCode
        {
            get
            {
                return retCode;
            }
        }

        public LangEnum Language
        {
            get
            {
                return this.lang;
            }
        }

        /// <summary>
        /// This string property hides Exception.Data, so code holding a System.Exception reference
        /// sees the base dictionary instead.
        /// </summary>
        public string Data
        {
            get
            {
                return data;
            }
        }

        /// <summary>
        /// A null or empty msg falls back to TipMsg, so the shorter constructors still yield text.
        /// </summary>
        public override string Message
        {
            get
            {
                if (!string.IsNullOrEmpty(this.msg))
                    return this.msg;

                return TipMsg.GetTipMsg(this.RetCode, this.Language);
            }
        }

        RetCode retCode;
        LangEnum lang;
        string msg;
        string data;
    }
}
