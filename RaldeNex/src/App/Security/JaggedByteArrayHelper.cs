/*
 * Gives a jagged byte array's outer length as nuint; null throws NullReferenceException.
 */
using System;

namespace App.Security
{
    internal sealed class JaggedByteArrayHelper
    {
        internal static nuint GetLength(byte[][] a)
        {
            return (nuint)a.Length;
        }
    }
}
