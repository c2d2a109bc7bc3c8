/*
 * Allocates a string array of the given length with every slot null.
 */
namespace App.Security
{
    internal sealed class StringArrayFactory
    {
        internal static string[] Create(int a)
        {
            return new string[a];
        }
    }
}
