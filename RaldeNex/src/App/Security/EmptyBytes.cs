/*
 * Holds one mutable static byte array field, null until some code assigns it.
 */
namespace App.Security
{
    internal sealed class EmptyBytes
    {
        internal static byte[] BytesHolder;
    }
}
