/*
 * Gives a string array's length as nuint; a null array throws NullReferenceException.
 */
using System;

namespace App.Security
{
    internal sealed class StringArrayHelper
    {
        internal static nuint GetLength(string[] a)
        {
            return (nuint)a.Length;
        }
    }
}
