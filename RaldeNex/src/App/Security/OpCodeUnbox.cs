/*
 * Unboxes an object to OpCode; null throws NullReferenceException, and a wrong type throws
 * InvalidCastException.
 */
using System.Reflection.Emit;

namespace App.Security
{
    internal sealed class OpCodeUnbox
    {
        internal static OpCode ToOpCode(object a)
        {
            return (OpCode)a;
        }
    }
}
