/*
 * Starts TelService under the Windows service control manager and writes any exception escaping it
 * to the Application event log as an error.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace TelemeteryService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            try
            {
                ServiceBase.Run(new TelService());

            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Application", e.ToString(), EventLogEntryType.Error);
            }
        }
    }
}
