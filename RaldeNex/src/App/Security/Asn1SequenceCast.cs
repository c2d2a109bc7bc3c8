/*
 * Direct cast to Asn1Sequence; a wrong type throws InvalidCastException, and null passes through.
 */
using Org.BouncyCastle.Asn1;

namespace App.Security
{
    internal sealed class Asn1SequenceCast
    {
        internal static Asn1Sequence ToAsn1Sequence(object a)
        {
            return (Asn1Sequence)a;
        }
    }
}
