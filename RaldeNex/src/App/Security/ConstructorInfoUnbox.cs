/*
 * Direct cast to ConstructorInfo; a wrong type throws InvalidCastException instead of giving null.
 */
using System.Reflection;

namespace App.Security
{
    internal sealed class ConstructorInfoUnbox
    {
        internal static ConstructorInfo ToConstructorInfo(object a)
        {
            return (ConstructorInfo)a;
        }
    }
}
