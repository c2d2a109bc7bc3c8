/*
 * Returns the runtime type handle of System.Reflection.Emit.OpCodes, fixed when the code is
 * compiled.
 */
using System;
using System.Reflection.Emit;

namespace App.Security
{
    internal sealed class OpCodesTypeHandle
    {
        internal static RuntimeTypeHandle GetTypeHandle()
        {
            return typeof(OpCodes).TypeHandle;
        }
    }
}
