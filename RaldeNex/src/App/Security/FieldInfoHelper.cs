/*
 * Gives a FieldInfo array's length as nuint; a null array throws NullReferenceException.
 */
using System;
using System.Reflection;

namespace App.Security
{
    internal sealed class FieldInfoHelper
    {
        internal static nuint GetLength(FieldInfo[] a)
        {
            return (nuint)a.Length;
        }
    }
}
