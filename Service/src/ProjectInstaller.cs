/*
 * Registers the program as an automatically started Windows service running as LocalSystem. After
 * installation is committed, it uses the Win32 service control manager to attach recovery actions:
 * restart on the first two failures and reboot on the third. Install first makes sure an
 * Application event log source named like the service exists, then defers to the base installer,
 * which runs the nested process and service installers. The recovery actions are written only in
 * OnCommitted, because OpenService must find the service by name and the service is registered
 * only by then. Failures in these steps are logged to the install context or console and do not
 * abort the installation.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Collections;
using System.Runtime.InteropServices;
using System.Diagnostics;
using NetFwTypeLib;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Permissions;

namespace Service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        #region constants

        private const Int32 SC_MANAGER_ALL_ACCESS = 0xf003f;
        private const Int32 SERVICE_ALL_ACCESS = 0xf01ff;
        private const Int32 SERVICE_CONFIG_DESCRIPTION = 0x01;
        private const Int32 SERVICE_CONFIG_FAILURE_ACTIONS = 0x02;
        private const Int32 SERVICE_NO_CHANGE = -1;
        private const Int32 ERROR_ACCESS_DENIED = 5;
        private const Int32 TOKEN_ADJUST_PRIVILEGES = 32;
        private const Int32 TOKEN_QUERY = 8;
        private const String SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        private const Int32 SE_PRIVILEGE_ENABLED = 2;
        #endregion

        #region structures

        /// <summary>
        /// Mirrors the native TOKEN_PRIVILEGES with room for exactly one privilege entry, so
        /// PrivilegeCount must stay 1; Pack = 1 keeps the 64-bit LUID directly after the count with
        /// no padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TOKEN_PRIVILEGES
        {
            public Int32 PrivilegeCount;
            public LUID_AND_ATTRIBUTES Privileges;
        }

        public struct LUID_AND_ATTRIBUTES
        {
            public Int64 Luid;
            public Int32 Attributes;
        }

        /// <summary>
        /// Mirrors the native SERVICE_FAILURE_ACTIONS; lpsaActions carries the address of an
        /// unmanaged block of cActions entries, each a pair of Int32 values: the action type, then
        /// its delay in milliseconds.
        /// </summary>
        public struct SERVICE_FAILURE_ACTIONS
        {
            public Int32 dwResetPeriod;
            public String lpRebootMsg;
            public String lpCommand;
            public Int32 cActions;
            public IntPtr lpsaActions;
        }

        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        private IContainer components = null;

        public ProjectInstaller()
            : base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Values match the native action type codes written into each action entry; only Restart
        /// and Reboot are used here.
        /// </summary>
        public enum RecoverAction
        {
            None = 0,
            Restart = 1,
            Reboot = 2,
            RunCommand = 3,
        };
        #endregion



        #region unmanaged win32 functions

        [DllImport("advapi32.dll")]
        public static extern IntPtr OpenSCManager(
        String lpMachineName,
        String lpDatabaseName,
        Int32 dwDesiredAccess);

        [DllImport("advapi32.dll")]
        public static extern IntPtr OpenService(
        IntPtr hSCManager,
        String lpServiceName,
        Int32 dwDesiredAccess);

        [DllImport("advapi32.dll")]
        public static extern IntPtr LockServiceDatabase(
        IntPtr hSCManager);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", SetLastError = true)]
        public static extern Boolean ChangeServiceFailureActions(
        IntPtr hService,
        Int32 dwInfoLevel,
        [MarshalAs(UnmanagedType.Struct)]ref SERVICE_FAILURE_ACTIONS lpInfo);

        [DllImport("advapi32.dll")]
        public static extern Boolean CloseServiceHandle(
        IntPtr hSCObject);

        [DllImport("advapi32.dll")]
        public static extern Boolean UnlockServiceDatabase(
        IntPtr hSCManager);

        /// <summary>
        /// The error code of the last failing call declared with SetLastError, as the runtime saved
        /// it before any later call could overwrite it.
        /// </summary>
        public static Int32 GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern Boolean AdjustTokenPrivileges(
        IntPtr TokenHandle,
        Boolean DisableAllPrivileges,
        [MarshalAs(UnmanagedType.Struct)]ref TOKEN_PRIVILEGES NewState,
        Int32 BufferLength,
        IntPtr PreviousState,
        ref Int32 ReturnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern Boolean LookupPrivilegeValue(
        String lpSystemName,
        String lpName,
        ref Int64 lpLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern Boolean OpenProcessToken(
        IntPtr ProcessHandle,
        Int32 DesiredAccess,
        ref IntPtr TokenHandle);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern Boolean CloseHandle(
        IntPtr hndl);
        #endregion


        #region methods

        /// <summary>
        /// The event source is registered before the base installers run, and an existing source is
        /// left alone; any error is printed to the console and swallowed, so the service itself
        /// still installs.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            try
            {
                EventSourceCreationData e = new EventSourceCreationData(null, null);
                e.Source = ServiceName;
                e.LogName = "Application";

                if (!EventLog.SourceExists(e.Source)) EventLog.CreateEventSource(e);
            }
            catch (Exception e)
            {
                Console.Write(e.ToString());
            }

            base.Install(stateSaver);
        }

        /// <summary>
        /// Shared by the event source, the service installer, the reboot message and the OpenService
        /// lookup, so the name that is registered and the name that is reconfigured are always the
        /// same.
        /// </summary>
        public static string ServiceName => "Satin Interface";
        /// <summary>
        /// Depth-first search of the installer tree: each installer is checked, then its nested
        /// Installers collection, returning the first EventLogInstaller found, or null when there
        /// is none.
        /// </summary>
        EventLogInstaller FindInstaller(InstallerCollection installers)
        {
            foreach (Installer i in installers)
            {
                if (i is System.Diagnostics.EventLogInstaller)
                    return (EventLogInstaller)i;

                EventLogInstaller lookIn = FindInstaller(i.Installers);

                if (lookIn != null) return lookIn;
            }

            return null;
        }

        /// <summary>
        /// Enables the shutdown privilege on the current process token, which the reboot recovery
        /// action requires. Returns false when the token cannot be opened. When a later step
        /// throws, the message is logged and the result of AdjustTokenPrivileges is returned as it
        /// stood. The token handle is closed in finally on every path.
        /// </summary>
        Boolean GrantShutdownPrivilege()
        {
            Boolean bOK = false;
            TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES();
            Int64 luid = 0;
            Int32 ret_len = 0;
            IntPtr hToken = IntPtr.Zero;
            IntPtr pHandle = IntPtr.Zero;
            try
            {
                pHandle = GetCurrentProcess();
                bOK = OpenProcessToken(pHandle,
                TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY,
                ref hToken);

                if (!bOK) return bOK;

                LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref luid);
                tp.PrivilegeCount = 1;
                tp.Privileges.Luid = luid;
                tp.Privileges.Attributes = SE_PRIVILEGE_ENABLED;

                // A zero buffer length and IntPtr.Zero mean the previous privilege state is not
                // returned.
                bOK = AdjustTokenPrivileges(hToken, false, ref tp,
                0, IntPtr.Zero, ref ret_len);

                // A true result from AdjustTokenPrivileges does not by itself show that the
                // privilege was assigned, so a nonzero last error is treated as failure as well.
                if (GetLastError() != 0)
                    throw new Exception("Failed to grant shutdown privilege");

                bOK = true;

            }
            catch (Exception e)
            {
                Context.LogMessage(e.Message);
            }
            finally
            {
                if (hToken != IntPtr.Zero)
                    CloseHandle(hToken);
            }

            return bOK;
        }

        /// <summary>
        /// Opens the service control manager, locks its database, opens this service and writes
        /// three failure actions with a three-day reset period. Each early return still passes
        /// through finally, which unlocks the database, closes the handles and frees unmanaged
        /// memory for whatever was acquired.
        /// </summary>
        void UpdateServiceConfig()
        {
            IntPtr hSCManager = IntPtr.Zero;
            IntPtr hService = IntPtr.Zero;
            IntPtr tmpPtrSAActions = IntPtr.Zero;
            IntPtr hLock = IntPtr.Zero;

            try
            {
                hSCManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);

                // A zero handle means the call failed; each failure is logged and ends the method
                // without throwing.
                if (hSCManager == IntPtr.Zero)
                {
                    Context.LogMessage("Failed to Open Service Control Manager");
                    return;
                }

                hLock = LockServiceDatabase(hSCManager);

                if (hLock == IntPtr.Zero)
                {
                    Context.LogMessage("Failed to Lock Service Database for Write");
                    return;
                }

                hService = OpenService(hSCManager, ServiceName, SERVICE_ALL_ACCESS);

                if (hService == IntPtr.Zero)
                {
                    Context.LogMessage("Failed to Open Service");
                    return;
                }

                // Each action takes two Int32 slots, type then delay in milliseconds, so three
                // actions need six entries: restart after 10 ms, restart after 10 ms, then reboot
                // after 10 ms.
                Int32 NUM_ACTIONS = 3;
                Int32[] actions = new Int32[NUM_ACTIONS * 2];

                // Define Recovery Actions
                actions[0] = (Int32)RecoverAction.Restart;
                actions[1] = 10;
                actions[2] = (Int32)RecoverAction.Restart;
                actions[3] = 10;
                actions[4] = (Int32)RecoverAction.Reboot;
                actions[5] = 10;

                // Grant shutdown privilege, 
                // This is required when using reboot option
                GrantShutdownPrivilege();

                // Copy the array into unmanaged memory
                tmpPtrSAActions = Marshal.AllocHGlobal(NUM_ACTIONS * 8);
                // The block allocated above is 3 actions times 8 bytes, 24 bytes, which holds
                // exactly these six Int32 values.
                Marshal.Copy(actions, 0, tmpPtrSAActions, NUM_ACTIONS * 2);

                // Initialise a SERVICE_FAILURE_ACTIONS structure

                SERVICE_FAILURE_ACTIONS sfa = new SERVICE_FAILURE_ACTIONS();
                sfa.cActions = NUM_ACTIONS;                             // Number of actions
                sfa.dwResetPeriod = 3 * 24 * 60 * 60;         // Failure count expiration time (In seconds), set to 3 days
                sfa.lpCommand = "";                                     // Command line to run
                sfa.lpRebootMsg = "Rebooting computer because of " +
                ServiceName + " failure";
                // Message to broadcast on restart
                sfa.lpsaActions = tmpPtrSAActions;                      // Pointer to actions in unmanaged memory

                // A failure is raised as an exception, access denied under its own message, so the
                // catch below logs it in place of the success message.
                Boolean bSuccess = ChangeServiceFailureActions(hService, SERVICE_CONFIG_FAILURE_ACTIONS, ref sfa);

                if (bSuccess == false)
                {
                    Int32 iLastError = GetLastError();
                    if (iLastError == ERROR_ACCESS_DENIED)
                    {
                        throw new Exception("Access Denied while setting Failure Actions");
                    }
                    throw new Win32Exception(iLastError);
                }
                // Freed here on the normal path and cleared, so the finally block does not free it
                // a second time.
                Marshal.FreeHGlobal(tmpPtrSAActions);
                tmpPtrSAActions = IntPtr.Zero;
                Context.LogMessage("Successfully configured Recovery Actions");

            }
            catch (Exception e)
            {
                Context.LogMessage(e.Message);
            }
            finally
            {
                // The lock is released before the manager handle it belongs to is closed.
                if (hSCManager != IntPtr.Zero)
                {
                    if (hLock != IntPtr.Zero)
                    {
                        UnlockServiceDatabase(hLock);
                        hLock = IntPtr.Zero;
                    }
                    CloseServiceHandle(hSCManager);
                    hSCManager = IntPtr.Zero;
                }

                if (hService != IntPtr.Zero)
                {
                    CloseServiceHandle(hService);
                    hService = IntPtr.Zero;
                }

                if (tmpPtrSAActions != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tmpPtrSAActions);
                    tmpPtrSAActions = IntPtr.Zero;
                }

            }
        }

        /// <summary>
        /// Runs after all installers have committed, so the service is already registered when
        /// UpdateServiceConfig opens it by name.
        /// </summary>
        protected override void OnCommitted(IDictionary savedState)
        {
            base.OnCommitted(savedState);
            UpdateServiceConfig();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both installers are added as children, so base.Install registers the LocalSystem process
        /// account and the automatic-start service.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = ServiceName;
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller1.Description = "Satin software communications interface";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
        #endregion
    }
}
