/*
 * Allocates a zero-filled byte array; a negative length throws OverflowException.
 */
namespace App.Security
{
    internal sealed class ByteArrayFactory
    {
        internal static byte[] Create(int a)
        {
            return new byte[a];
        }
    }
}
