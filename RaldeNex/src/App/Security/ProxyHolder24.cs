/*
 * Sealed class with only a protected internal static readonly Instance, left null.
 */
namespace App.Security
{
    internal sealed class ProxyHolder24
    {
        protected internal static readonly ProxyHolder24 Instance;
    }
}
