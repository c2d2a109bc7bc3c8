/*
 * Sealed class with only a static readonly Default field of itself, left null.
 */
namespace App.Security
{
    internal sealed class MemoryStreams
    {
        internal static readonly MemoryStreams Default;
    }
}
