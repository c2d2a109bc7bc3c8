/*
 * Joins two objects' string forms with string.Concat; a null argument adds nothing.
 */
namespace App.Security
{
    internal sealed class ObjectConcat
    {
        internal static string Concat(object a, object b)
        {
            return string.Concat(a, b);
        }
    }
}
