/*
 * Runs a Windows service that starts a wireless hosted network through netsh when the service
 * starts or the machine resumes from sleep, and stops it when the service stops. Main builds the
 * service, whose constructor makes sure the event log source exists and fills the fixed fields of
 * a shared status record, then hands the service to ServiceBase.Run. OnStart, OnStop and
 * OnPowerEvent call StartService and StopService. These report pending, running or stopped states
 * through ServiceControl, run netsh, and on failure leave a message in lastError for the caller to
 * log. The status record and lastError are instance state shared by these paths, while log and sc
 * are static.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;

namespace WiFiAPService
{
    /// <summary>
    /// Service class
    /// </summary>
    class Service : ServiceBase
    {
        /// <summary>
        /// Static and assigned in the constructor; every handler writes through it, so it must be
        /// set before Run dispatches any control.
        /// </summary>
        private static EventLog log;
        /// <summary>
        /// One ServiceControl is used for every status report; after UpdateServiceStatus returns
        /// false, its LastError text is written to the log.
        /// </summary>
        private static ServiceControl sc = new ServiceControl();
        /// <summary>
        /// Holds the message from the most recent failed StartService or StopService; it is null
        /// until a failure and each later failure overwrites it.
        /// </summary>
        string lastError = null;

        /// <summary>
        /// One status record is reused for every report; StartService and StopService clear the exit
        /// codes that a failure set before they report again.
        /// </summary>
        private ServiceControl.ServiceStatus status = new ServiceControl.ServiceStatus();
        //** Basic Service Implementation of OnStart() and OnStop() **//

        /// <summary>
        /// Service contructor
        /// </summary>
        public Service()
        {
            // Set up the log.
            if (!EventLog.SourceExists("WiFiAPLogSource"))
            {
                // EventLog.CreateEventSource throws if the source already exists, so the check
                // lets later runs skip registration.
                EventLog.CreateEventSource("WiFiAPLogSource", "WiFiAPLog");
            }
            // Source and Log must match the names registered above so that entries land in
            // WiFiAPLog.
            log = new EventLog();
            log.Source = "WiFiAPLogSource";
            log.Log = "WiFiAPLog";

            // Identify the service.
            ServiceName = "wifiap";

            // Set the capabilities of the service.
            CanStop = true;
            // Required for the base class to call OnPowerEvent; it also sets the POWEREVENT bit in
            // dwControlsAccepted below.
            CanHandlePowerEvent = true;

            // Set the final status.
            status.dwWaitHint = 5000;
            // These fields are fixed once here; StartService and StopService change only the
            // current state and the exit codes.
            status.dwServiceType = ServiceControl.ServiceType.SERVICE_WIN32_OWN_PROCESS;
            status.dwCheckPoint = 0;
            // Example: only CanStop and CanHandlePowerEvent are set here, and the other flags keep
            // ServiceBase's default of false, so the mask is SERVICE_ACCEPT_STOP |
            // SERVICE_ACCEPT_POWEREVENT. A flag set after this line would not be included.
            status.dwControlsAccepted =
                (CanStop ? (uint)ServiceControl.ServiceControlAccept.SERVICE_ACCEPT_STOP : 0) |
                (CanShutdown ? (uint)ServiceControl.ServiceControlAccept.SERVICE_ACCEPT_SHUTDOWN : 0) |
                (CanPauseAndContinue ? (uint)ServiceControl.ServiceControlAccept.SERVICE_ACCEPT_PAUSE_CONTINUE : 0) |
                (CanHandleSessionChangeEvent ? (uint)ServiceControl.ServiceControlAccept.SERVICE_ACCEPT_SESSIONCHANGE : 0) |
                (CanHandlePowerEvent ? (uint)ServiceControl.ServiceControlAccept.SERVICE_ACCEPT_POWEREVENT : 0);
            // Zero exit codes mean no error; the failure paths overwrite them with
            // ERROR_SERVICE_SPECIFIC_ERROR and the netsh exit code.
            status.dwServiceSpecificExitCode = 0;
            status.dwWin32ExitCode = 0;
        }
        /// <summary>
        /// Main thread
        /// </summary>
        /// <param name="args">Arguments</param>
        public static void Main(string[] args)
        {
            Service service = new Service();
            // ServiceBase.Run blocks until the service stops, and the handlers below run on its
            // dispatch.
            Run(service);
        }

        /// <summary>
        /// On service start
        /// </summary>
        /// <param name="args">Arguments</param>
        protected override void OnStart(string[] args)
        {
            log.WriteEntry("Starting hosted network...");
            if (StartService())
            {
                log.WriteEntry("Network started successfully.");
            }
            else
            {
                // lastError carries the text StartService composed: the netsh exit code and
                // output, or the exception details.
                log.WriteEntry("Failed to start network.\n\n" + lastError, EventLogEntryType.Error);
                // Thrown so that the base class reports the service stopped, not running.
                throw new InvalidOperationException(lastError);
            }
            return;
        }
        /// <summary>
        /// On service stop
        /// </summary>
        protected override void OnStop()
        {
            log.WriteEntry("Stopping hosted network...");
            // A failed stop is only logged here; OnStop returns normally either way.
            if (StopService())
            {
                log.WriteEntry("Network stopped successfully.");
            }
            else
            {
                log.WriteEntry("Failed to stop network.\n\n" + lastError);
            }
        }

        /// <summary>
        /// On power event
        /// </summary>
        /// <param name="powerStatus">Power status</param>
        /// <returns>Success?</returns>
        protected override
        bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // Handle Resume from Sleep
            if (powerStatus == PowerBroadcastStatus.ResumeSuspend)
            {
                // Only ResumeSuspend triggers a restart; every other power event falls through to
                // return true.
                log.WriteEntry("Woke from sleep.  Restarting network.");
                if (!StartService())
                {
                    // Unlike OnStart, a failed restart is logged without throwing.
                    log.WriteEntry(lastError, EventLogEntryType.Error);
                }
            }

            // True is returned whether or not the network restarted.
            return true;
        }

        //** Service method implementations **//
        #region Service Methods
        /// <summary>
        /// Start the service
        /// </summary>
        /// <returns>Success?</returns>
        bool StartService()
        {
            // Any exception in the status reports or the netsh call only sets lastError and
            // returns false, with no further status report.
            try
            {
                // Clearing the exit codes means a retry after a failed start, for example on
                // resume, does not report the old error codes alongside the pending state.
                status.dwCurrentState = ServiceControl.ServiceState.SERVICE_START_PENDING;
                status.dwWin32ExitCode = 0;
                status.dwServiceSpecificExitCode = 0;
                // A failed status report is logged but does not stop the start attempt.
                if (!sc.UpdateServiceStatus(ServiceHandle, ref status))
                {
                    log.WriteEntry(sc.LastError, EventLogEntryType.Error);
                }
                // The result is checked in two steps: a non-null ex is handled first, and only
                // after that a non-zero exit code.
                CommandReturn cmd = Util.RunCommand("netsh.exe", "wlan start hostednetwork");
                
                if (cmd.ex != null)
                {
                    lastError = "An error occured while calling netsh.exe.\n" +
                         "Exit code: "+cmd.exitCode+"\n" +
                        "Output:\n" + cmd.output +
                        "\nDetails:\n" + cmd.ex.ToString();

                    status.dwCurrentState = ServiceControl.ServiceState.SERVICE_STOPPED;
                    // ERROR_SERVICE_SPECIFIC_ERROR tells the service control manager to read
                    // dwServiceSpecificExitCode instead.
                    status.dwWin32ExitCode =
                        ServiceControl.ServiceSpecificExitCode.ERROR_SERVICE_SPECIFIC_ERROR;
                    // The netsh exit code is passed through as the service-specific exit code.
                    status.dwServiceSpecificExitCode = cmd.exitCode;
                    if (!sc.UpdateServiceStatus(ServiceHandle, ref status))
                    {
                        log.WriteEntry(sc.LastError, EventLogEntryType.Error);
                    }
                    return false;
                }
                // Example: if netsh returns 1, the reported status is stopped, with
                // dwWin32ExitCode ERROR_SERVICE_SPECIFIC_ERROR and dwServiceSpecificExitCode 1.
                if (cmd.exitCode != 0)
                {
                    lastError = "Bad exit code from netsh.\n" +
                        "netsh.exe Exit code: " + cmd.exitCode +
                        "\nOutput:\n" + cmd.output;

                    status.dwCurrentState = ServiceControl.ServiceState.SERVICE_STOPPED;
                    status.dwWin32ExitCode =
                        ServiceControl.ServiceSpecificExitCode.ERROR_SERVICE_SPECIFIC_ERROR;
                    status.dwServiceSpecificExitCode = cmd.exitCode;
                    if (!sc.UpdateServiceStatus(ServiceHandle, ref status))
                    {
                        log.WriteEntry(sc.LastError, EventLogEntryType.Error);
                    }
                    return false;
                }
                // Reached only when ex is null and the exit code is 0, so the exit codes cleared
                // above are still zero.
                status.dwCurrentState = ServiceControl.ServiceState.SERVICE_RUNNING;
                if (!sc.UpdateServiceStatus(ServiceHandle, ref status))
                {
                    log.WriteEntry(sc.LastError, EventLogEntryType.Error);
                }
                return true;
            }
            catch (Exception ex)
            {
                lastError = "An unexpected error occured.\nDetails:\n" + ex.ToString();
                return false;
            }
        }
        /// <summary>
        /// Stop the service
        /// </summary>
        /// <returns>Successful?</returns>
        bool StopService()
        {
            try
            {
                log.WriteEntry("Service stopping...");
                // Reports stop pending with cleared exit codes before netsh runs, in the same
                // order as StartService.
                status.dwCurrentState = ServiceControl.ServiceState.SERVICE_STOP_PENDING;
                status.dwWin32ExitCode = 0;
                status.dwServiceSpecificExitCode = 0;
                if (!sc.UpdateServiceStatus(ServiceHandle, ref status))
                {
                    log.WriteEntry(sc.LastError, EventLogEntryType.Error);
                }
                // The result is checked the same way as in StartService: a non-null ex first, then
                // a non-zero exit code.
                CommandReturn cmd = Util.RunCommand("netsh.exe", "wlan stop hostednetwork");
                if (cmd.ex != null)
                {
                    lastError = "An error occured while calling netsh.exe.\n"+
                        "Exit code: "+  cmd.exitCode+"\n"+
                        "Output:\n" + cmd.output +
                        "\nDetails:\n" + cmd.ex.ToString();
                    // Both failure branches still report SERVICE_STOPPED with the netsh exit code,
                    // so the service ends stopped even though the network may still be up.
                    status.dwCurrentState = ServiceControl.ServiceState.SERVICE_STOPPED;
                    status.dwWin32ExitCode =
                        ServiceControl.ServiceSpecificExitCode.ERROR_SERVICE_SPECIFIC_ERROR;
                    status.dwServiceSpecificExitCode = cmd.exitCode;
                    if (!sc.UpdateServiceStatus(ServiceHandle, ref status))
                    {
                        log.WriteEntry(sc.LastError, EventLogEntryType.Error);
                    }
                    return false;
                }
                if (cmd.exitCode != 0)
                {
                    lastError = "Bad exit code from netsh.exe. Hosted network may not have stopped.\n" +
                        "netsh.exe Exit code: " + cmd.exitCode+"\n" +
                        "Output:\n" + cmd.output;
                    status.dwCurrentState = ServiceControl.ServiceState.SERVICE_STOPPED;
                    status.dwWin32ExitCode =
                        ServiceControl.ServiceSpecificExitCode.ERROR_SERVICE_SPECIFIC_ERROR;
                    status.dwServiceSpecificExitCode = cmd.exitCode;
                    if (!sc.UpdateServiceStatus(ServiceHandle, ref status))
                    {
                        log.WriteEntry(sc.LastError, EventLogEntryType.Error);
                    }
                    return false;
                }
                // On success the exit codes are still the zeros set above, so the stop is reported
                // without an error.
                status.dwCurrentState = ServiceControl.ServiceState.SERVICE_STOPPED;
                if (!sc.UpdateServiceStatus(ServiceHandle, ref status))  //set the current state of the service to stopped
                {
                    log.WriteEntry(sc.LastError, EventLogEntryType.Error);
                }
                return true;
            }
            catch (Exception ex)
            {
                // As in StartService, no status is reported from this path.
                lastError = "An unexpected error occured.\nDetails:\n" + ex.ToString();
                return false;
            }
        }
        #endregion
    }
}
