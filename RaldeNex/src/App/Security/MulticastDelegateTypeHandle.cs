/*
 * Returns the runtime type handle of MulticastDelegate, which is fixed when the code is compiled.
 */
using System;

namespace App.Security
{
    internal sealed class MulticastDelegateTypeHandle
    {
        internal static RuntimeTypeHandle GetTypeHandle()
        {
            return typeof(MulticastDelegate).TypeHandle;
        }
    }
}
