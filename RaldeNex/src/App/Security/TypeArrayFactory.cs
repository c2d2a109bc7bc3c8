/*
 * Allocates a Type array of the given length with every slot null.
 */
using System;

namespace App.Security
{
    internal sealed class TypeArrayFactory
    {
        internal static Type[] Create(int a)
        {
            return new Type[a];
        }
    }
}
