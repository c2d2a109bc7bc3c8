/*
 * Gives a char array's length as nuint; a null array throws NullReferenceException.
 */
using System;

namespace App.Security
{
    internal sealed class CharArrayHelper
    {
        internal static nuint GetLength(char[] a)
        {
            return (nuint)a.Length;
        }
    }
}
