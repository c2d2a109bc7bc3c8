/*
 * Direct cast to ECPrivateKeyParameters; a wrong type throws InvalidCastException, and null passes
 * through unchanged.
 */
using Org.BouncyCastle.Crypto.Parameters;

namespace App.Security
{
    internal sealed class EcPrivateKeyCast
    {
        internal static ECPrivateKeyParameters ToEcPrivateKey(object a)
        {
            return (ECPrivateKeyParameters)a;
        }
    }
}
