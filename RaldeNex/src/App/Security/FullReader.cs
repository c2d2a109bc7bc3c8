/*
 * Sealed class with only a protected internal static readonly Instance of itself, left null.
 */
namespace App.Security
{
    internal sealed class FullReader
    {
        protected internal static readonly FullReader Instance;
    }
}
