/*
 * Returns the runtime type handle of RouteHandler, fixed when the code is compiled.
 */
using System;

namespace App.Security
{
    internal sealed class RouteHandlerTypeHandle
    {
        internal static RuntimeTypeHandle GetTypeHandle()
        {
            return typeof(RouteHandler).TypeHandle;
        }
    }
}
