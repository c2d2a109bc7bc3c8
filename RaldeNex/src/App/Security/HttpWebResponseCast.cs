/*
 * Uses "as" to get an HttpWebResponse; any other type gives null without throwing.
 */
using System.Net;

namespace App.Security
{
    internal sealed class HttpWebResponseCast
    {
        internal static HttpWebResponse AsHttpWebResponse(object a)
        {
            return a as HttpWebResponse;
        }
    }
}
