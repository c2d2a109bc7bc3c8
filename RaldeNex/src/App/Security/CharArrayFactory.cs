/*
 * Allocates a char array of the given length; a negative length throws OverflowException.
 */
namespace App.Security
{
    internal sealed class CharArrayFactory
    {
        internal static char[] Create(int a)
        {
            return new char[a];
        }
    }
}
