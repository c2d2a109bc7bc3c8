/*
 * Sealed class with a Default and an Instance field of itself, both left null.
 */
namespace App.Security
{
    internal sealed class IsGmReader
    {
        internal static readonly IsGmReader Default;
        protected internal static readonly IsGmReader Instance;
    }
}
