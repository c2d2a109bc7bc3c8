/*
 * Sealed class with only a protected internal static readonly Instance, left null.
 */
namespace App.Security
{
    internal sealed class ProxyHolder18
    {
        protected internal static readonly ProxyHolder18 Instance;
    }
}
