/*
 * Sealed class with only a static readonly Default field of itself, left null.
 */
namespace App.Security
{
    internal sealed class ProxyHolder28
    {
        internal static readonly ProxyHolder28 Default;
    }
}
