/*
 * Stops or starts the Windows service named by SERVICE_NAME and blocks until it reaches the wanted
 * state. Each call opens and disposes its own ServiceController, and does nothing when the service
 * is already in that state.
 */
using System;
using System.ServiceProcess;

namespace SharedLib
{
    /// <summary>
    /// Stops and starts the back end's Windows service for the updater.
    /// </summary>
    public static class ServiceControl
    {
        private const string SERVICE_NAME = "LPService";
        /// <summary>
        /// WaitForStatus throws System.ServiceProcess.TimeoutException if the state is not reached
        /// in these 30 seconds, so a hung service reaches the caller as an exception.
        /// </summary>
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(30);

        public static void stopService()
        {
            using (ServiceController service = new ServiceController(SERVICE_NAME))
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
            }
        }

        public static void startService()
        {
            using (ServiceController service = new ServiceController(SERVICE_NAME))
            {
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
            }
        }
    }
}
