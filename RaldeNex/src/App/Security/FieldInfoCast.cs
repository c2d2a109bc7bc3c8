/*
 * Uses "as" to get a FieldInfo; any other type gives null.
 */
using System.Reflection;

namespace App.Security
{
    internal sealed class FieldInfoCast
    {
        internal static FieldInfo AsFieldInfo(object a)
        {
            return a as FieldInfo;
        }
    }
}
