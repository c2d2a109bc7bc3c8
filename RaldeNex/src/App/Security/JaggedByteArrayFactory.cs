/*
 * Allocates the outer array of a jagged byte array; each inner array starts null.
 */
namespace App.Security
{
    internal sealed class JaggedByteArrayFactory
    {
        internal static byte[][] Create(int a)
        {
            return new byte[a][];
        }
    }
}
