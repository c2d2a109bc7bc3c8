/*
 * Direct cast to ECPublicKeyParameters; a wrong type throws InvalidCastException, and null passes
 * through unchanged.
 */
using Org.BouncyCastle.Crypto.Parameters;

namespace App.Security
{
    internal sealed class EcPublicKeyCast
    {
        internal static ECPublicKeyParameters ToEcPublicKey(object a)
        {
            return (ECPublicKeyParameters)a;
        }
    }
}
