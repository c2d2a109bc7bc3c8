/*
 * Uses "as" to get a string; any other type gives null.
 */
namespace App.Security
{
    internal sealed class StringCast
    {
        internal static string AsString(object a)
        {
            return a as string;
        }
    }
}
