/*
 * Uses "as" to get an HttpListener; any other type gives null.
 */
using System.Net;

namespace App.Security
{
    internal sealed class HttpListenerCast
    {
        internal static HttpListener AsHttpListener(object a)
        {
            return a as HttpListener;
        }
    }
}
