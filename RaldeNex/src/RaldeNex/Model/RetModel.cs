/*
 * Builds the JSON envelope of a reply from a numeric return code, a message and a data payload;
 * ToJson adds the client version from SystemConfig.
 */
using System.Web;
using RaldeNex.Util;

namespace RaldeNex.Model
{
    class RetModel : IJSONSerializer
    {
        private int retCode;

        private string retMsg;

        private string data;

        private string formate;

        private string callBack;

        public RetModel(RetCode retCode, string retMsg) : this(retCode, retMsg, (string)null, null, null) { }

        public RetModel(RetCode retCode, string retMsg, string data, string formate, string callBack)
        {
            this.retCode = (int)retCode;
            this.retMsg = retMsg;
            this.data = data;
            this.callBack = callBack;
            this.formate = formate;
        }

        public RetModel(RetCode retCode, string retMsg, IJSONSerializer data, string formate, string callBack)
        {
            this.retCode = (int)retCode;
            this.retMsg = retMsg;
            // data must already be JSON: this overload serializes the object here, while the
            // string overload takes it verbatim.
            this.data = data==null?null:data.ToJson();
            this.callBack = callBack;
            this.formate = formate;
        }

        //返回码
        public int RetCode
        {
            get
            {
                return this.retCode;
            }
        }

        //返回消息
        public string RetMsg
        {
            get
            {
                // Null becomes the text "null", which ToJson quotes, giving "retMsg":"null" rather
                // than a JSON null.
                if (this.retMsg != null)
                    return this.retMsg;
                else
                    return "null";
            }
        }

        //返回数据
        public string RetData
        {
            get
            {
                // Here "null" is inserted unquoted by ToJson, so a missing payload becomes a JSON
                // null.
                if (this.data != null)
                    return this.data;
                else
                    return "null";
            }
        }

        public string ToJson()
        {
            // Only retMsg is escaped; data goes in raw. For example, RetModel(code, "ok") gives
            // {"retCode":<code>,"retMsg":"ok","data":null,"version":"<ClientVersion>"}.
            string jItems = "{"+string.Format("\"retCode\":{0},\"retMsg\":\"{1}\",\"data\":{2},\"version\":\"{3}\"",RetCode,HttpUtility.JavaScriptStringEncode(RetMsg),RetData,SystemConfig.ClientVersion) + "}";
            return jItems;
        }

    }
}
