/*
 * Allocates an object array of the given length with every slot null.
 */
namespace App.Security
{
    internal sealed class ObjectArrayFactory
    {
        internal static object[] Create(int a)
        {
            return new object[a];
        }
    }
}
