/*
 * Allocates a ServiceBase array of the given length with every slot null.
 */
using System.ServiceProcess;

namespace App.Security
{
    internal sealed class ServiceBaseArrayFactory
    {
        internal static ServiceBase[] Create(int a)
        {
            return new ServiceBase[a];
        }
    }
}
