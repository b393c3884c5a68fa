/*
 * Wraps the Win32 Service Control Manager through P/Invoke so the rest of the program can install,
 * describe, start, stop, delete and query services by name. Every public method follows the same
 * pattern: open the local service database with the rights its call needs, open the named service,
 * make one native call, close the handles, then map the result to a string, a struct or an
 * exception. Status and configuration queries have the API write into a 4096-byte unmanaged
 * buffer, which is then marshalled into the structs declared here. The enums carry the native
 * constant values so they can be passed straight to the API, and failure codes come from
 * GetLastError, which reads the code the runtime saved after the failing call.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;
namespace WatchService
{
    #region pInvoke structs
 
        #region Service Management Structs
            #region SERVICE_STATUS
                /// <summary>
                /// Sequential layout keeps the seven 32-bit fields in the order the native
                /// SERVICE_STATUS uses; ControlService fills it when a stop is sent, and the
                /// contents are not read afterwards.
                /// </summary>
                [StructLayout(LayoutKind.Sequential)]
                public struct SERVICE_STATUS
                {
                    public int dwServiceType;
                    public int dwCurrentState;
                    public int dwControlsAccepted;
                    public int dwWin32ExitCode;
                    public int dwServiceSpecificExitCode;
                    public int dwCheckPoint;
                    public int dwWaitHint;
                };
            #endregion
        #endregion

        #region
            /// <summary>
            /// Passed by ref to ChangeServiceConfig2A, where the single string field becomes the
            /// pointer to the new description text.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct SERVICE_DESCRIPTION
            {
                public string lpDescription;
            }
        #endregion
        #region
 
            /// <summary>
            /// Values are the native dwInfoLevel codes for ChangeServiceConfig2; only
            /// SERVICE_CONFIG_DESCRIPTION is used, by serviceDescription.
            /// </summary>
            public enum InfoLevel
            {
                SERVICE_CONFIG_DESCRIPTION = 1,
                SERVICE_CONFIG_FAILURE_ACTIONS = 2
            }

        #endregion
        #region
 
            [System.Flags]
            public enum SC_STATUS_TYPE
            {
                /// <summary>
                /// Zero is the info level that makes QueryServiceStatusEx write a
                /// SERVICE_STATUS_PROCESS into the caller's buffer.
                /// </summary>
                SC_STATUS_PROCESS_INFO = 0
            }
        #endregion
        #region 
            /// <summary>
            /// Matches the native SERVICE_STATUS_PROCESS field for field so Marshal.PtrToStructure
            /// can read it from the QueryServiceStatusEx buffer; dwCurrentState is typed as
            /// ServiceState so callers compare it with the enum directly.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct SERVICE_STATUS_PROCESS
            {
                [MarshalAs(UnmanagedType.U4)]
                public int dwServiceType;
                [MarshalAs(UnmanagedType.U4)]
                public ServiceState dwCurrentState;
                [MarshalAs(UnmanagedType.U4)]
                public int dwControlsAccepted;
                [MarshalAs(UnmanagedType.U4)]
                public int dwWin32ExitCode;
                [MarshalAs(UnmanagedType.U4)]
                public int dwServiceSpecificExitCode;
                [MarshalAs(UnmanagedType.U4)]
                public int dwCheckPoint;
                [MarshalAs(UnmanagedType.U4)]
                public int dwWaitHint;
                [MarshalAs(UnmanagedType.U4)]
                public int dwProcessID;
                [MarshalAs(UnmanagedType.U4)]
                public int dwServiceFlags;
            };
        #endregion
        #region 
            /// <summary>
            /// Only dwStartType is read, by GetStartupType; QueryServiceConfig writes this fixed
            /// part at the start of the buffer and the strings it points to after it, which is why
            /// the buffer given to it is much larger than the struct.
            /// </summary>
            public struct QUERY_SERVICE_CONFIG
            {
                [MarshalAs(UnmanagedType.U4)]
                public UInt32 dwServiceType;
                [MarshalAs(UnmanagedType.U4)]
                public ServiceStartupType dwStartType;
                [MarshalAs(UnmanagedType.U4)]
                public UInt32 dwErrorControl;
                [MarshalAs(UnmanagedType.LPStr)]
                public String lpBinaryPathName;
                [MarshalAs(UnmanagedType.LPStr)]
                public String lpLoadOrderGroup;
                [MarshalAs(UnmanagedType.U4)]
                public UInt32 dwTagID;
                [MarshalAs(UnmanagedType.LPStr)]
                public String lpDependencies;
                [MarshalAs(UnmanagedType.LPStr)]
                public String lpServiceStartName;
                [MarshalAs(UnmanagedType.LPStr)]
                public String lpDisplayName;
            }
        #endregion
 
    #endregion
    #region pInvoke Flags and Enums
 
        #region All Access Rights
            /// <summary>
            /// Per-service access bits; 0x000F0000 in SERVICE_ALL_ACCESS adds the standard rights
            /// (delete, read, write DAC and owner), while most methods below request only the bits
            /// their one call needs.
            /// </summary>
            [Flags]
            public enum ServiceAccessRights : int
            {
                SERVICE_QUERY_CONFIG = 0x00000001,
                SERVICE_CHANGE_CONFIG = 0x00000002,
                SERVICE_QUERY_STATUS = 0x00000004,
                SERVICE_ENUMERATE_DEPENDENTS = 0x00000008,
                SERVICE_START = 0x00000010,
                SERVICE_STOP = 0x00000020,
                SERVICE_PAUSE_CONTINUE = 0x00000040,
                SERVICE_INTERROGATE = 0x00000080,
                SERVICE_USER_DEFINED_CONTROL = 0x00000100,
                SERVICE_ALL_ACCESS = (0x000F0000 | SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG | SERVICE_QUERY_STATUS | SERVICE_ENUMERATE_DEPENDENTS | SERVICE_START | SERVICE_STOP | SERVICE_PAUSE_CONTINUE | SERVICE_INTERROGATE | SERVICE_USER_DEFINED_CONTROL)
            }

            /// <summary>
            /// Access bits for the service database itself; opening a service by name needs only
            /// SC_MANAGER_CONNECT, and creating one needs SC_MANAGER_CREATE_SERVICE.
            /// </summary>
            [Flags]
            public enum ServiceControlAccessRights : int
            {
                SC_MANAGER_CONNECT = 0x00001,
                SC_MANAGER_CREATE_SERVICE = 0x00002,
                SC_MANAGER_ENUMERATE_SERVICE = 0x00004,
                SC_MANAGER_LOCK = 0x00008,
                SC_MANAGER_QUERY_LOCK_STATUS = 0x00010,
                SC_MANAGER_MODIFY_BOOT_CONFIG = 0x00020,
                SC_MANAGER_ALL_ACCESS = (0x000F0000 | SC_MANAGER_CONNECT | SC_MANAGER_CREATE_SERVICE | SC_MANAGER_ENUMERATE_SERVICE | SC_MANAGER_LOCK | SC_MANAGER_QUERY_LOCK_STATUS | SC_MANAGER_MODIFY_BOOT_CONFIG),
            }
        #endregion
 
        #region Service Config Enums

            // UnmanagedType.U4 expects uint in C#, however uint is not CLS compliant and therefore not used.
            #region  ServiceStartupType
 
            [Flags]
            public enum ServiceStartupType : int
            {
                /// <summary>
                /// The values are consecutive numbers starting at zero, so they are compared by
                /// equality and never combined as bits.
                /// </summary>
                SERVICE_BOOT_START = 0x00000000,
                SERVICE_SYSTEM_START = 0x00000001,
                SERVICE_AUTO_START = 0x00000002,
                SERVICE_DEMAND_START = 0x00000003,
                SERVICE_DISABLED = 0x00000004
            }
            #endregion
 
            #region  ServiceType
            [Flags]
            public enum ServiceType : uint
            {
                SERVICE_KERNEL_DRIVER = 0x00000001,
                SERVICE_FILE_SYSTEM_DRIVER = 0x00000002,
                /// <summary>
                /// SERVICE_WIN32_OWN_PROCESS is the type installService registers.
                /// </summary>
                SERVICE_WIN32_OWN_PROCESS = 0x00000010,
                SERVICE_WIN32_SHARE_PROCESS = 0x00000020,
                SERVICE_INTERACTIVE_PROCESS = 0x00000100,
                /// <summary>
                /// With the uint base type this can hold all bits set, the value
                /// ChangeServiceConfig reads as leave the service type unchanged; ChangeStartupType
                /// relies on it.
                /// </summary>
                SERVICE_NO_CHANGE = 0xffffffff
            }
            #endregion

            #region ServiceState
            public enum ServiceState : int
            {
                /// <summary>
                /// Zero is not a state the service manager reports; GetServiceStatusStruct returns
                /// it when the service cannot be opened, while 1 through 7 match the native
                /// dwCurrentState codes.
                /// </summary>
                SERVICE_NOT_INSTALLED = 0x00000000,
                SERVICE_STOPPED = 0x00000001,
                SERVICE_START_PENDING = 0x00000002,
                SERVICE_STOP_PENDING = 0x00000003,
                SERVICE_RUNNING = 0x00000004,
                SERVICE_CONTINUE_PENDING = 0x00000005,
                SERVICE_PAUSE_PENDING = 0x00000006,
                SERVICE_PAUSED = 0x00000007
            }

            #endregion
        
            #region ServiceErrorControl
            public enum ServiceErrorControl : uint
            {
                SERVICE_ERROR_IGNORE = 0x00000000,
                SERVICE_ERROR_NORMAL = 0x00000001,
                SERVICE_ERROR_SEVERE = 0x00000002,
                SERVICE_ERROR_CRITICAL = 0x00000003,
                /// <summary>
                /// Passing this keeps the existing error-control setting, as ChangeStartupType
                /// does.
                /// </summary>
                SERVICE_NO_CHANGE = 0xffffffff
            }
            #endregion

            #region ControlCodes
            public enum ControlCodes : int
            {
                /// <summary>
                /// Only SERVICE_CONTROL_STOP is sent, by ServiceControl when asked to Stop.
                /// </summary>
                SERVICE_CONTROL_STOP = 0x00000001,
                SERVICE_CONTROL_PAUSE = 0x00000002,
                SERVICE_CONTROL_CONTINUE = 0x00000003,
                SERVICE_CONTROL_INTERROGATE = 0x00000004,
                SERVICE_CONTROL_SHUTDOWN = 0x00000005
            }
            #endregion
 
        #endregion
 
    #endregion    
    public class ServiceManager
    {
        /// <summary>
        /// Standard DELETE access bit; it is also part of 0x000F0000 inside SERVICE_ALL_ACCESS,
        /// which is how uninstallService holds the right DeleteService requires.
        /// </summary>
        public const int DELETE = 0x00010000;

        #region DLLImport
            #region CreateService
            /// <summary>
            /// Returns the new service handle, or zero on failure; lpdwTagId is passed as the
            /// integer 0 so no load-order tag is requested.
            /// </summary>
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern IntPtr CreateService(IntPtr SC_HANDLE, string lpSvcName, string lpDisplayName,
            ServiceAccessRights dwDesiredAccess, ServiceType dwServiceType, ServiceStartupType dwStartType,
            ServiceErrorControl dwErrorControl, string lpPathName, string lpLoadOrderGroup, int lpdwTagId,
            string lpDependencies, string lpServiceStartName, string lpPassword);
            #endregion
            #region ControlService
            /// <summary>
            /// The native BOOL result comes back in an IntPtr and is tested by casting it to int
            /// and comparing with zero.
            /// </summary>
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern IntPtr ControlService(IntPtr hService, ControlCodes dwControl, [MarshalAs(UnmanagedType.Struct)] ref SERVICE_STATUS ServiceStatus);
            #endregion
            #region StartService
            /// <summary>
            /// Same zero-means-failure convention as ControlService; no argument vector is ever
            /// passed.
            /// </summary>
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern IntPtr StartService(IntPtr hService, int dwNumServiceArgs, string lpServiceArgVectors);
            #endregion
            #region GetLastError
            
            /// <summary>
            /// Called directly after each failing call so its code is taken before later calls such
            /// as CloseServiceHandle can change it; the runtime saved it for each import declared
            /// with SetLastError.
            /// </summary>
            static Int32 GetLastError()
            {
                return Marshal.GetLastWin32Error();
            }
            #endregion
            #region OpenSCManager
             /// <summary>
             /// Handles from OpenSCManager and OpenService are pointer-sized and zero signals
             /// failure; passing null for both names opens the active service database on the local
             /// machine.
             /// </summary>
             [DllImport("advapi32.dll", SetLastError = true)]
            static extern IntPtr OpenSCManager(string machineName, string databaseName, ServiceControlAccessRights desiredAccess);
            #endregion
            #region CloseServiceHandle
            [DllImport("advapi32.dll")]
            static extern Int32 CloseServiceHandle(IntPtr hSCObject);
            #endregion
            #region OpenService
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern IntPtr OpenService(IntPtr hSCManager, string serviceName, ServiceAccessRights desiredAccess);
            #endregion
            #region GetServiceStatus

            /// <summary>
            /// Writes the status into lpBuffer; pcbBytesNeeded reports the size required if
            /// cbBufSize is too small.
            /// </summary>
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern Int32 QueryServiceStatusEx(IntPtr hService, SC_STATUS_TYPE InfoLevel, IntPtr lpBuffer, Int32 cbBufSize, out int pcbBytesNeeded);
            #endregion
            #region ChangeServiceConfig
            /// <summary>
            /// Null strings and the NO_CHANGE constants leave those settings as they are, so a
            /// caller can alter a single property.
            /// </summary>
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern Int32 ChangeServiceConfig(
                                IntPtr hService,
                                ServiceType dwServiceType,
                                ServiceStartupType dwStartType,
                                ServiceErrorControl dwErrorControl,
                                string lpBinaryPathName,
                                string lpLoadOrderGroup,
                                IntPtr lpdwTagId,
                                string lpDependencies,
                                string lpServiceStartName,
                                string lpPassword,
                                string lpDisplayName);

            #endregion
            #region QueryServiceConfig
            /// <summary>
            /// Writes QUERY_SERVICE_CONFIG plus its strings into lpServiceConfig; a buffer smaller
            /// than pcbBytesNeeded makes it return zero.
            /// </summary>
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern Int32 QueryServiceConfig(IntPtr hService, IntPtr lpServiceConfig, Int32 cbBufSize, out int pcbBytesNeeded);

            #endregion
            #region ChangeServiceConfig2
            /// <summary>
            /// Bound explicitly to the ANSI entry point with SetLastError, and returns false on
            /// failure.
            /// </summary>
            [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2A", CharSet = CharSet.Ansi, SetLastError = true)]
            public static extern bool ChangeServiceConfig2A( // ChangeServiceConfig2 for W2K systems!
                IntPtr hService,
                InfoLevel dwInfoLevel,
                [MarshalAs(UnmanagedType.Struct)] ref SERVICE_DESCRIPTION lpInfo);

            #endregion
 
            #region DeleteService
            /// <summary>
            /// Marks the service for deletion; the entry is removed once the service has stopped
            /// and all handles to it are closed.
            /// </summary>
            [DllImport("advapi32.dll", SetLastError = true)]
            public static extern bool DeleteService(IntPtr hService);
            #endregion

        #endregion


        #region ControlService
        /* Error Codes
        1051 ERROR_DEPENDENT_SERVICES_RUNNING A stop control has been sent to a 
        service that other running services are dependent on.
        1052 ERROR_INVALID_SERVICE_CONTROL The requested control is not valid for 
        this service.
        1053 ERROR_SERVICE_REQUEST_TIMEOUT The service did not respond to the 
        start or control request in a timely fashion.
        1061 ERROR_SERVICE_CANNOT_ACCEPT_CTRL The service cannot accept 
        control messages at this time.
        1062 ERROR_SERVICE_NOT_ACTIVE The service has not been started.
        */
        #endregion
 
        #region ChangeServiceConfig
        public static void ChangeStartupType(string serviceName, ServiceStartupType startupType)
        {
            // Connect rights are enough on the database; the change right is requested on the
            // service handle below.
            IntPtr databaseHandle = OpenSCManager(null, null, ServiceControlAccessRights.SC_MANAGER_CONNECT);
            if (databaseHandle == IntPtr.Zero)
            {
                throw new Exception(string.Format("Unable to open Service Control Manager. GetLastError returned {0}", GetLastError().ToString()));
            }

            IntPtr serviceHandle = OpenService(databaseHandle, serviceName, ServiceAccessRights.SERVICE_CHANGE_CONFIG);
            if (serviceHandle == IntPtr.Zero)
            {
                int openError = GetLastError();
                CloseServiceHandle(databaseHandle);
                throw new Win32Exception(openError);
            }

            // Every argument except startupType is null, zero or NO_CHANGE, so only the start type
            // is rewritten; passing SERVICE_DISABLED, for example, keeps the binary path, account
            // and display name.
            int configresult = ChangeServiceConfig(serviceHandle, ServiceType.SERVICE_NO_CHANGE, startupType, ServiceErrorControl.SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, null, null, null);
            int errorCode;
            if (configresult == 0)
            {
                // The error code is captured before the handles are closed so the closes cannot
                // replace it.
                errorCode = GetLastError();
                CloseServiceHandle(databaseHandle);
                CloseServiceHandle(serviceHandle);
                throw new Exception(string.Format("Unable to change the Service Config. GetLastError returned {0}", errorCode.ToString()));
            }
            
            // Both handles are closed on success, after the change has been applied.
            CloseServiceHandle(databaseHandle);
            CloseServiceHandle(serviceHandle);
        }
        #endregion
        #region QueryServiceConfig
        /// <summary>
        /// Returns Auto, Driver, Manual or Disabled for the matching start type, an empty string
        /// for SERVICE_SYSTEM_START or any unlisted value, and Stopped when the service cannot be
        /// opened.
        /// </summary>
        public static string GetStartupType(string serviceName)
        {
            IntPtr databaseHandle = OpenSCManager(null, null, ServiceControlAccessRights.SC_MANAGER_CONNECT);
            if (databaseHandle == IntPtr.Zero)
            {
                throw new Win32Exception(GetLastError());
            }

            // If the service cannot be opened (not installed, or access refused) nothing is
            // thrown: only the database handle is closed and the text Stopped is returned.
            IntPtr serviceHandle = OpenService(databaseHandle, serviceName, ServiceAccessRights.SERVICE_QUERY_CONFIG);
            int errorCode;
            if (serviceHandle == IntPtr.Zero)
            {
                errorCode = GetLastError();
                CloseServiceHandle(databaseHandle);
                return "Stopped";
            }

            int bufferBytesNeeded = 0;
            // 4096 bytes hold the fixed struct plus the strings written after it; a configuration
            // needing more makes the call return zero and the Win32Exception below is thrown.
            IntPtr buffer = Marshal.AllocHGlobal(4096);
            int result = QueryServiceConfig(serviceHandle, buffer, 4096, out bufferBytesNeeded);
            if (result == 0)
            {
                errorCode = GetLastError();
                Marshal.FreeHGlobal(buffer);
                CloseServiceHandle(databaseHandle);
                CloseServiceHandle(serviceHandle);
                throw new Win32Exception(errorCode);
            }

            
            // The handles can be closed before unpacking because the configuration already sits in
            // the unmanaged buffer.
            CloseServiceHandle(databaseHandle);
            CloseServiceHandle(serviceHandle);

            // PtrToStructure builds a managed struct from the buffer, so the buffer is freed right
            // after.
            QUERY_SERVICE_CONFIG config = (QUERY_SERVICE_CONFIG)Marshal.PtrToStructure(buffer, typeof(QUERY_SERVICE_CONFIG));
            Marshal.FreeHGlobal(buffer);

            string serviceInfo = "";

            // For example, a dwStartType of 3 matches SERVICE_DEMAND_START and yields Manual; 1
            // matches none of the tests and leaves the empty string.
            if (config.dwStartType == ServiceStartupType.SERVICE_AUTO_START)
                serviceInfo = "Auto";
            else if (config.dwStartType == ServiceStartupType.SERVICE_BOOT_START)
                serviceInfo = "Driver";
            else if (config.dwStartType == ServiceStartupType.SERVICE_DEMAND_START)
                serviceInfo = "Manual";
            else if (config.dwStartType == ServiceStartupType.SERVICE_DISABLED)
                serviceInfo = "Disabled";

            return serviceInfo; 
        }
        #endregion
 
        #region GetServiceStatus
        /* Service Types (Bit Mask)
            SERVICE_FILE_SYSTEM_DRIVER 0x00000002 File system driver service.
            SERVICE_KERNEL_DRIVER      0x00000001 Driver service.
            SERVICE_WIN32_OWN_PROCESS  0x00000010 Service that runs in its own process.
            SERVICE_WIN32_SHARE_PROCESS 0x00000020 Service that shares a process with one or more other services.

            Service State -- for CurrentState
            SERVICE_CONTINUE_PENDING 0x00000005 The service continue is pending.
            SERVICE_PAUSE_PENDING    0x00000006 The service pause is pending.
            SERVICE_PAUSED           0x00000007 The service is paused.
            SERVICE_RUNNING          0x00000004 The service is running.
            SERVICE_START_PENDING    0x00000002 The service is starting.
            SERVICE_STOP_PENDING     0x00000003 The service is stopping.
            SERVICE_STOPPED          0x00000001 The service is not running.
        
            Controls Accepted  (Bit Mask)
            SERVICE_ACCEPT_PAUSE_CONTINUE 0x00000002 The service can be paused and continued.
            SERVICE_ACCEPT_SHUTDOWN       0x00000004 The service can perform preshutdown tasks.
            SERVICE_ACCEPT_STOP           0x00000001 The service can be stopped.

            Win32ExitCode 
            Specifies a Win32 error code that the service uses to report an error that occurs when it is starting or stopping. 
            To return an error code specific to the service, the service must set this value to ERROR_SERVICE_SPECIFIC_ERROR to indicate that the dwServiceSpecificExitCode member contains the error code. 
            The service should set this value to NO_ERROR when it is running and on normal termination

            ServiceSpecificExitCode 
            Specifies a service-specific error code that the service returns when an error occurs while the service is starting or stopping. 
            This value is ignored unless the Win32ExitCode member is set to ERROR_SERVICE_SPECIFIC_ERROR

            CheckPoint 
            Specifies a value that the service increments periodically to report its progress during a 
            lengthy start, stop, pause, or continue operation. 
            For example, the service should increment this value as it completes each step of its initialization 
            when it is starting up. The user interface program that invoked the operation on the service uses this value to track 
            the progress of the service during a lengthy operation. This value is not valid and should be zero when the service does 
            not have a start, stop, pause, or continue operation pending.

            WaitHint 
            Specifies an estimate of the amount of time, in milliseconds, that the service expects 
            a pending start, stop, pause, or continue operation to take before the service makes its next call to the 
            SetServiceStatus function with either an incremented dwCheckPoint value or a change in dwCurrentState. 
            If the amount of time specified by dwWaitHint passes, and dwCheckPoint has not been incremented or dwCurrentState has not changed, 
            the service control manager or service control program can assume that an error has occurred and the service should be stopped. 
            However, if the service shares a process with other services, the service control manager cannot terminate the service 
            application because it would have to terminate the other services sharing the process as well. In such cases, 
            the service control manager writes an error to the eventlog.

        */
         #endregion
        public static string GetServiceStatus(string serviceName)
        {
            // All service manager calls and error handling happen in GetServiceStatusStruct, so a
            // missing service arrives here as SERVICE_NOT_INSTALLED rather than an exception.
            SERVICE_STATUS_PROCESS ssp = GetServiceStatusStruct(serviceName);

            string serviceStatus = "";

            // Each state maps to a fixed label, and a value outside 0 to 7 leaves the empty
            // string; Service.Start compares the result with the exact text Running, so the
            // spellings must stay as they are.
            if (ssp.dwCurrentState ==  ServiceState.SERVICE_CONTINUE_PENDING)
                serviceStatus = "Continue Pending";
            else if (ssp.dwCurrentState == ServiceState.SERVICE_NOT_INSTALLED)
                serviceStatus = "Not Installed";
            else if (ssp.dwCurrentState == ServiceState.SERVICE_PAUSE_PENDING)
                serviceStatus = "Pause Pending";
            else if (ssp.dwCurrentState == ServiceState.SERVICE_PAUSED)
                serviceStatus = "Paused";
            else if (ssp.dwCurrentState == ServiceState.SERVICE_RUNNING)
                serviceStatus = "Running";
            else if (ssp.dwCurrentState == ServiceState.SERVICE_START_PENDING)
                serviceStatus = "Start Pending";
            else if (ssp.dwCurrentState == ServiceState.SERVICE_STOP_PENDING)
                serviceStatus = "Stop Pending";
            else if (ssp.dwCurrentState == ServiceState.SERVICE_STOPPED)
                serviceStatus = "Stopped";

            return serviceStatus;
        }
        /// <summary>
        /// Returns the full status of the named service, or a struct whose only set field is
        /// SERVICE_NOT_INSTALLED whenever OpenService fails, whatever the reason; errors from the
        /// database open or the query itself are thrown as Win32Exception.
        /// </summary>
        public static SERVICE_STATUS_PROCESS GetServiceStatusStruct(string serviceName)
        {
            IntPtr databaseHandle = OpenSCManager(null, null, ServiceControlAccessRights.SC_MANAGER_CONNECT);
            if (databaseHandle == IntPtr.Zero)
            {
                throw new Win32Exception(GetLastError());
            }

            // Only query-status rights are requested, so callers need no start or stop permission
            // to read the state.
            IntPtr serviceHandle = OpenService(databaseHandle, serviceName, ServiceAccessRights.SERVICE_QUERY_STATUS);
            int errorCode;
            if (serviceHandle == IntPtr.Zero)
            {
                errorCode = GetLastError();
                CloseServiceHandle(databaseHandle);
                // Every other field, including dwProcessID, is zero in this result.
                return new SERVICE_STATUS_PROCESS() { dwCurrentState = ServiceState.SERVICE_NOT_INSTALLED };
            }

            int bufferBytesNeeded = 0;
            // SERVICE_STATUS_PROCESS is nine 32-bit fields, 36 bytes, so the 4096-byte buffer
            // always fits it.
            IntPtr buffer = Marshal.AllocHGlobal(4096);
            SERVICE_STATUS_PROCESS ssp = new SERVICE_STATUS_PROCESS();
            int result = QueryServiceStatusEx(serviceHandle, SC_STATUS_TYPE.SC_STATUS_PROCESS_INFO, buffer, 4096, out bufferBytesNeeded);
            if (result == 0)
            {
                errorCode = GetLastError();
                Marshal.FreeHGlobal(buffer);
                CloseServiceHandle(databaseHandle);
                CloseServiceHandle(serviceHandle);
                throw new Win32Exception(errorCode);
            }

            
            CloseServiceHandle(databaseHandle);
            CloseServiceHandle(serviceHandle);

            // The managed struct is built from the buffer before the buffer is freed on the next
            // line.
            ssp = (SERVICE_STATUS_PROCESS)Marshal.PtrToStructure(buffer, typeof(SERVICE_STATUS_PROCESS));
            Marshal.FreeHGlobal(buffer);
             
            return ssp; 
        }
 
        #region ServiceControl

        /// <summary>
        /// Starts or stops the named service when ServiceControlType is exactly Start or Stop
        /// (case-sensitive); any other text sends nothing and still returns 0, and service manager
        /// errors are thrown as Win32Exception.
        /// </summary>
        public static int ServiceControl(string serviceName, string ServiceControlType) 
        {
           // Start by opening the service manager (pass a nul as the machine name, to specify a local machine

            IntPtr databaseHandle = OpenSCManager(null, null, ServiceControlAccessRights.SC_MANAGER_CONNECT);
            if (databaseHandle == IntPtr.Zero)
            {
                throw new Win32Exception(GetLastError());
            }

            // Now get the handle to the specific service that we want

             IntPtr serviceHandle = OpenService(databaseHandle, serviceName, ServiceAccessRights.SERVICE_QUERY_STATUS | ServiceAccessRights.SERVICE_START | ServiceAccessRights.SERVICE_STOP );
            // One handle carrying query, start and stop rights covers both branches below.
            int errorCode;
            if (serviceHandle == IntPtr.Zero)
            {
                 errorCode = GetLastError();
                 CloseServiceHandle(databaseHandle);
                 throw new Win32Exception(errorCode);
            }

            if (ServiceControlType == "Start")
            {
                // StartService does not wait for the service to report Running; a service that is
                // already running makes the call fail, and that arrives as an exception like any
                // other error.
                IntPtr result = StartService(serviceHandle, 0, null);  // We can't pass an argument to the service.
                if ((int)result == 0)
                {
                    errorCode = GetLastError();
                    CloseServiceHandle(serviceHandle);
                    CloseServiceHandle(databaseHandle);
                    throw new Win32Exception(errorCode);
                }
                else
                {
                    CloseServiceHandle(serviceHandle);
                    CloseServiceHandle(databaseHandle);
                }
            }
            else if (ServiceControlType == "Stop")
            {
                SERVICE_STATUS ssStatus = new SERVICE_STATUS();
                // The stop request is sent and the call returns; the service may still be stopping
                // afterwards, which is why uninstallService pauses after calling this.
                IntPtr result = ControlService(serviceHandle, ControlCodes.SERVICE_CONTROL_STOP, ref ssStatus);
                if ((int)result == 0)
                {
                    errorCode = GetLastError();
                    CloseServiceHandle(serviceHandle);
                    CloseServiceHandle(databaseHandle);
                    throw new Win32Exception(errorCode);
                }
                else
                {
                    CloseServiceHandle(serviceHandle);
                    CloseServiceHandle(databaseHandle);
                }
            }
            // Always 0 when it returns at all; failures are reported only by exception.
            return 0;
        }
        #endregion
        #region installService
        /// <summary>
        /// Registers the executable at path as an own-process, auto-start service whose display
        /// name equals serviceName, then sets its description and starts it at once.
        /// </summary>
        public static int installService(string serviceName, string path, string Description)
        {
            // SC_MANAGER_CREATE_SERVICE is the right CreateService requires on the database
            // handle.
            IntPtr databaseHandle = OpenSCManager(null, null, ServiceControlAccessRights.SC_MANAGER_CREATE_SERVICE);
            if (databaseHandle == IntPtr.Zero)
            {
                throw new Win32Exception(GetLastError());
            }

            // No account name or password is given, so the service runs as LocalSystem.
            IntPtr serviceHandle = CreateService(databaseHandle, serviceName, serviceName,
                                                ServiceAccessRights.SERVICE_ALL_ACCESS,
                                                ServiceType.SERVICE_WIN32_OWN_PROCESS, ServiceStartupType.SERVICE_AUTO_START,
                                                ServiceErrorControl.SERVICE_ERROR_NORMAL, path,
                                                null, 0, null, null, null);
            if (serviceHandle != IntPtr.Zero) // Service CreateService tasks Success
            {
                CloseServiceHandle(serviceHandle); // close service handle
                CloseServiceHandle(databaseHandle);

                // serviceDescription and ServiceControl each open the service again by name, so
                // the handles above are closed first; an exception from the start reaches the
                // caller after the service has already been registered.
                serviceDescription(serviceName, Description);


                ServiceControl(serviceName, "Start");
             
            }
            else
            {
                // A service that already exists under this name makes CreateService fail and is
                // reported here.
                int createError = GetLastError();
                CloseServiceHandle(databaseHandle);
                throw new Win32Exception(createError);
            }
             return 0;
        }

        #endregion
        #region serviceDescription
        /// <summary>
        /// Sets the text shown as the service's description; failures to open the database or
        /// service throw, but a failed description change only writes a console line.
        /// </summary>
        public static void serviceDescription(string serviceName, string Description)
        {


            SERVICE_DESCRIPTION sd;
            // Open the Service manager ..
            IntPtr databaseHandle = OpenSCManager(null, null, ServiceControlAccessRights.SC_MANAGER_ALL_ACCESS);
            if (databaseHandle == IntPtr.Zero)
            {
                throw new Win32Exception(GetLastError());
            }
            // Now get the service that we want to update .
            IntPtr serviceHandle   = OpenService (databaseHandle, serviceName, ServiceAccessRights.SERVICE_ALL_ACCESS);
            if (serviceHandle == IntPtr.Zero)
            {
                // The error code is read before the close call so it reflects the failed
                // OpenService.
                int st = GetLastError();
                CloseServiceHandle(databaseHandle);
                throw new Win32Exception(st);
            }

            sd.lpDescription = Description;
            // A false result does not throw, so installService goes on to start the service even
            // when the description was not applied.
            if (!ChangeServiceConfig2A(
                    serviceHandle,                         // handle to service
                    InfoLevel.SERVICE_CONFIG_DESCRIPTION,  // change: description
                    ref sd))                   // new description
            {
                Console.WriteLine("ChangeServiceConfig2 failed");
            }
            else Console.WriteLine("Service description updated successfully.");

            // The service handle is closed before the database handle it was opened from.
            CloseServiceHandle(serviceHandle);
            CloseServiceHandle(databaseHandle);
        }


        #endregion
        #region uninstallService
        /// <summary>
        /// Stops the service if possible, waits two seconds, then marks it for deletion; errors
        /// opening the database or the service, or deleting it, are thrown.
        /// </summary>
        public static int uninstallService(string serviceName)
        {
            // Any stop failure, such as the service already being stopped, is ignored so deletion
            // is still attempted.
            try
            {
                ServiceControl(serviceName, "Stop");
            }
            catch (Exception)
            { }
            // The pause gives the stop request time to take effect, since ControlService returns
            // without waiting for the service to finish stopping.
            Thread.Sleep(2000);
 
            IntPtr databaseHandle = OpenSCManager(null, null, ServiceControlAccessRights.SC_MANAGER_ALL_ACCESS);
            if (databaseHandle == IntPtr.Zero)
            {
                throw new Win32Exception(GetLastError());
            }
            // SERVICE_ALL_ACCESS includes the DELETE right that DeleteService needs.
            IntPtr serviceHandle = OpenService(databaseHandle, serviceName, ServiceAccessRights.SERVICE_ALL_ACCESS);
            int errorCode;
            if (serviceHandle == IntPtr.Zero)
            {
                errorCode = GetLastError();
                CloseServiceHandle(databaseHandle);
                throw new Win32Exception(errorCode);
            }

            // Deletion completes once the service has stopped and its open handles are closed; a
            // refused deletion is thrown like the errors above.
            bool isDel = DeleteService(serviceHandle);
            errorCode = isDel ? 0 : GetLastError();
            CloseServiceHandle(serviceHandle);
            CloseServiceHandle(databaseHandle);
            if (!isDel)
                throw new Win32Exception(errorCode);
            return 0;
        }

        #endregion
    }
}
