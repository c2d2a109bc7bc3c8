/*
 * Direct cast to MethodInfo; a wrong type throws InvalidCastException, and null passes through.
 */
using System.Reflection;

namespace App.Security
{
    internal sealed class MethodInfoCast
    {
        internal static MethodInfo ToMethodInfo(object a)
        {
            return (MethodInfo)a;
        }
    }
}
