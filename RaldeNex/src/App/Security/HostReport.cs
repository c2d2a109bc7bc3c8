/*
 * Builds XML-style text that reports a host name, its network adapters and a UTC timestamp. Each
 * adapter writes its own <Root> fragment. The list's GetText places these fragments inside the
 * host's <Root>.
 */
using System;

namespace App.Security
{
    internal sealed class NetworkAdapterInfo : ITextSource
    {
        private string _Name;
        private string _PhysicalAdd;
        private string _Id;

        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        public string PhysicalAdd
        {
            get { return _PhysicalAdd; }
            set { _PhysicalAdd = value; }
        }

        public string Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        public string GetText()
        {
            string constValue1 = "<Root>";
            string constValue2 = "</Root>";

            // Values are inserted as they are, and null values become empty elements.
            return constValue1 
                + "<Name>" + Name + "</Name>"
                + "<PhysicalAdd>" + PhysicalAdd + "</PhysicalAdd>"
                + "<Id>" + Id + "</Id>"
                + constValue2;
        }
    }

    /// <summary>
    /// 机器对应的MAC地址列表
    /// </summary>
    internal sealed class HostReport : ITextSource
    {
        private string _hostname;
        private SerializableList<NetworkAdapterInfo> _macInfos;

        public string HostName
        {
            get { return _hostname; }
            set { _hostname = value; }
        }

        public SerializableList<NetworkAdapterInfo> MacInfos
        {
            get { return _macInfos; }
            set { _macInfos = value; }
        }

        public string GetText()
        {
            string constValue1 = "<Root>";
            string constValue2 = "</Root>";
            // MacInfos must be set before this call; a null list throws here.
            string macs = MacInfos.GetText();
            DateTime now = DateTime.Now;
            // Local time is converted to UTC, so the stamp is the same whichever time zone the
            // host uses. It changes on every call, so two calls give different text.
            DateTime signTime = now.ToUniversalTime();
            // 24-hour format with no offset, e.g. "2000-01-31 13:05:09".
            string dt = signTime.ToString("yyyy-MM-dd HH:mm:ss");

            return constValue1 
                + "<HostName>" + HostName + "</HostName>"
                + macs
                + "<SignTime>" + dt + "</SignTime>"
                + constValue2;
        }
    }
}
