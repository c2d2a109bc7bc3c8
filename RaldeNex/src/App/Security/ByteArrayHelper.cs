/*
 * Gives a byte array's length as nuint; a null array throws NullReferenceException.
 */
using System;

namespace App.Security
{
    internal sealed class ByteArrayHelper
    {
        internal static nuint GetLength(byte[] a)
        {
            return (nuint)a.Length;
        }
    }
}
