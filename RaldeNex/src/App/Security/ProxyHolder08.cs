/*
 * Sealed class with only a protected internal static readonly Instance, left null.
 */
namespace App.Security
{
    internal sealed class ProxyHolder08
    {
        protected internal static readonly ProxyHolder08 Instance;
    }
}
