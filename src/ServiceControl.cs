using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WiFiAPService
{
    /// <summary>
    /// Reports the service's status to the Service Control Manager
    /// </summary>
    class ServiceControl
    {
        /// <summary>
        /// Type of service
        /// </summary>
        public enum ServiceType : uint
        {
            SERVICE_WIN32_OWN_PROCESS = 0x10
        }

        /// <summary>
        /// Current state of the service
        /// </summary>
        public enum ServiceState : uint
        {
            SERVICE_STOPPED = 1,
            SERVICE_START_PENDING = 2,
            SERVICE_STOP_PENDING = 3,
            SERVICE_RUNNING = 4
        }

        /// <summary>
        /// Control codes the service accepts
        /// </summary>
        [Flags]
        public enum ServiceControlAccept : uint
        {
            SERVICE_ACCEPT_STOP = 0x1,
            SERVICE_ACCEPT_PAUSE_CONTINUE = 0x2,
            SERVICE_ACCEPT_SHUTDOWN = 0x4,
            SERVICE_ACCEPT_POWEREVENT = 0x40,
            SERVICE_ACCEPT_SESSIONCHANGE = 0x80
        }

        /// <summary>
        /// Win32 exit code telling that the service-specific exit code holds the error
        /// </summary>
        public enum ServiceSpecificExitCode : uint
        {
            ERROR_SERVICE_SPECIFIC_ERROR = 1066
        }

        /// <summary>
        /// SERVICE_STATUS record sent to the Service Control Manager
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public ServiceType dwServiceType;
            public ServiceState dwCurrentState;
            public uint dwControlsAccepted;
            public ServiceSpecificExitCode dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus status);

        /// <summary>
        /// Message of the last failed status report
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Report a status to the Service Control Manager
        /// </summary>
        /// <param name="handle">Service status handle</param>
        /// <param name="status">Status to report</param>
        /// <returns>Success?</returns>
        public bool UpdateServiceStatus(IntPtr handle, ref ServiceStatus status)
        {
            if (SetServiceStatus(handle, ref status))
            {
                return true;
            }
            LastError = "Failed to update the service status.\n" +
                new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return false;
        }
    }
}
