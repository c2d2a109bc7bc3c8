/*
 * Starts the process as a Windows service hosting RaldeNexService.
 */
using System.ServiceProcess;

namespace RaldeNex
{
    static class Program
    {
        /// <summary>
        /// 服务入口
        /// </summary>
        static void Main()
        {
            // Blocks until the service stops.
            ServiceBase.Run(new RaldeNexService());
        }
    }
}
