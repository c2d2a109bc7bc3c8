/*
 * Gives a Process array's length as nuint; a null array throws NullReferenceException.
 */
using System;
using System.Diagnostics;

namespace App.Security
{
    internal sealed class ProcessArrayHelper
    {
        internal static nuint GetLength(Process[] a)
        {
            return (nuint)a.Length;
        }
    }
}
