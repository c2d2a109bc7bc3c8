/*
 * Allocates an OpCode array; every element starts as the default OpCode struct.
 */
using System.Reflection.Emit;

namespace App.Security
{
    internal sealed class OpCodeArrayFactory
    {
        internal static OpCode[] Create(int a)
        {
            return new OpCode[a];
        }
    }
}
