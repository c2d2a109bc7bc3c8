/*
 * Direct cast to DerInteger; a wrong type throws InvalidCastException, and null passes through.
 */
using Org.BouncyCastle.Asn1;

namespace App.Security
{
    internal sealed class DerIntegerCast
    {
        internal static DerInteger ToDerInteger(object a)
        {
            return (DerInteger)a;
        }
    }
}
