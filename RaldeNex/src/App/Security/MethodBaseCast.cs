/*
 * Uses "as" to get a MethodBase; any other type gives null.
 */
using System.Reflection;

namespace App.Security
{
    internal sealed class MethodBaseCast
    {
        internal static MethodBase AsMethodBase(object a)
        {
            return a as MethodBase;
        }
    }
}
