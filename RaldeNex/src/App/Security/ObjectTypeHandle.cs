/*
 * Returns the runtime type handle of System.Object, fixed when the code is compiled.
 */
using System;

namespace App.Security
{
    internal sealed class ObjectTypeHandle
    {
        internal static RuntimeTypeHandle GetTypeHandle()
        {
            return typeof(object).TypeHandle;
        }
    }
}
