/*
 * Allocates an X509CertificateEntry array of the given length, with every slot starting as null.
 */
using Org.BouncyCastle.Pkcs;

namespace App.Security
{
    internal sealed class X509CertificateEntryArrayFactory
    {
        internal static X509CertificateEntry[] Create(int a)
        {
            return new X509CertificateEntry[a];
        }
    }
}
