/*
 * Sealed class with only a static readonly Default field of itself, left null.
 */
namespace App.Security
{
    internal sealed class ProxyHolder04
    {
        internal static readonly ProxyHolder04 Default;
    }
}
