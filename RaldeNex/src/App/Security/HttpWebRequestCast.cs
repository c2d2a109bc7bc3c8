/*
 * Uses "as" to get an HttpWebRequest; any other type gives null.
 */
using System.Net;

namespace App.Security
{
    internal sealed class HttpWebRequestCast
    {
        internal static HttpWebRequest AsHttpWebRequest(object a)
        {
            return a as HttpWebRequest;
        }
    }
}
