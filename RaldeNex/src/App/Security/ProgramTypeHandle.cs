/*
 * Returns the runtime type handle of SecureFileWriter, fixed when the code is compiled.
 */
using System;

namespace App.Security
{
    internal sealed class ProgramTypeHandle
    {
        internal static RuntimeTypeHandle GetTypeHandle()
        {
            return typeof(SecureFileWriter).TypeHandle;
        }
    }
}
