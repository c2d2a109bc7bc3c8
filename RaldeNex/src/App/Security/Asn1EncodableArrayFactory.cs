/*
 * Allocates an Asn1Encodable array of the given length with every slot null.
 */
using Org.BouncyCastle.Asn1;

namespace App.Security
{
    internal sealed class Asn1EncodableArrayFactory
    {
        internal static Asn1Encodable[] Create(int a)
        {
            return new Asn1Encodable[a];
        }
    }
}
