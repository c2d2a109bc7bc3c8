/*
 * Gives a NetworkInterface array's length as nuint; a null array throws NullReferenceException.
 */
using System;
using System.Net.NetworkInformation;

namespace App.Security
{
    internal sealed class NetworkInterfaceArrayHelper
    {
        internal static nuint GetLength(NetworkInterface[] a)
        {
            return (nuint)a.Length;
        }
    }
}
