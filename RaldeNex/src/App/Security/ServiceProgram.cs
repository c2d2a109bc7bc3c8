/*
 * Service entry point. It first calls NativeMethods.ThrowIfDebuggerAttached, so a throw from that
 * call lands in the same catch. It then fills a ServiceBase array, sized and indexed by blob
 * integers, with a PageHttpService and runs it. Any exception goes through Drift.Call to
 * SecureFileWriter and does not leave Main.
 */
using System;
using System.ServiceProcess;

namespace App.Security
{
    /// <summary>
    /// Service启动类
    /// </summary>
    internal static class ServiceProgram
    {
        static void Main()
        {
            try
            {
                NativeMethods.ThrowIfDebuggerAttached();
                ServiceBase[] servicesToRun = ServiceBaseArrayFactory.Create(BlobReader.ReadInt32(3984));
                servicesToRun[BlobReader.ReadInt32(3988)] = new PageHttpService();
                ServiceBase.Run(servicesToRun);
            }
            catch (Exception ex)
            {
                SecureFileWriter.WriteProtectedFile(Drift.Call(ex));
            }
        }
    }
}
