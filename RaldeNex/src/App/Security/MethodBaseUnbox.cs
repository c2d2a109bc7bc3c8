/*
 * Direct cast to MethodBase; a wrong type throws InvalidCastException, and null passes through.
 */
using System.Reflection;

namespace App.Security
{
    internal sealed class MethodBaseUnbox
    {
        internal static MethodBase ToMethodBase(object a)
        {
            return (MethodBase)a;
        }
    }
}
