/*
 * Sealed class with only a protected internal static readonly Instance, left null.
 */
namespace App.Security
{
    internal sealed class ProxyHolder12
    {
        protected internal static readonly ProxyHolder12 Instance;
    }
}
