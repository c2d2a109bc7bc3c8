/*
 * Joins four strings in order; a null argument is treated as empty.
 */
namespace App.Security
{
    internal sealed class StringConcatHelper
    {
        internal static string Concat(string a, string b, string c, string d)
        {
            return a + b + c + d;
        }
    }
}
