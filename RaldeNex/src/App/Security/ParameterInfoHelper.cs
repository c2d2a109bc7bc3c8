/*
 * Gives a ParameterInfo array's length as nuint; a null array throws NullReferenceException.
 */
using System;
using System.Reflection;

namespace App.Security
{
    internal sealed class ParameterInfoHelper
    {
        internal static nuint GetLength(ParameterInfo[] a)
        {
            return (nuint)a.Length;
        }
    }
}
