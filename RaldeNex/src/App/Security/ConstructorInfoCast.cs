/*
 * Uses "as" to get a ConstructorInfo, giving null instead of throwing when the type does not
 * match.
 */
using System.Reflection;

namespace App.Security
{
    internal sealed class ConstructorInfoCast
    {
        internal static ConstructorInfo AsConstructorInfo(object a)
        {
            return a as ConstructorInfo;
        }
    }
}
