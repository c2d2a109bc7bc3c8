/*
 * Uses "as" to get a Type; any other object gives null.
 */
using System;

namespace App.Security
{
    internal sealed class TypeCast
    {
        internal static Type AsType(object a)
        {
            return a as Type;
        }
    }
}
