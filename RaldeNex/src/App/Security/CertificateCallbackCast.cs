/*
 * Direct cast of an object to RemoteCertificateValidationCallback; a wrong type throws
 * InvalidCastException, and null passes through.
 */
using System.Net.Security;

namespace App.Security
{
    internal sealed class CertificateCallbackCast
    {
        internal static RemoteCertificateValidationCallback ToCertificateCallback(object a)
        {
            return (RemoteCertificateValidationCallback)a;
        }
    }
}
