/*
 * Keeps the companion interface service running: when the service manager starts this service, a
 * background thread checks the other service's status, tries to start it if it is not running,
 * sleeps ten seconds and repeats. The KeepGoing flag is shared between that thread and the stop
 * methods; OnStart sets it, and OnStop or Stop clears it. The thread sees the change only after
 * its current sleep ends.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using SatinCommon;


namespace WatchService
{
    public class Service : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        public bool KeepGoing = true;
        public Service()
        {
            InitializeComponent();

            
        }

 

        /// <summary>
        /// Returns at once so the service manager sees the start complete, while the background
        /// thread does the repeated checks.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            KeepGoing = true;
            Thread t = new Thread(new ThreadStart(ThreadTask));
            t.IsBackground = true;
            t.Start();
        }
        
        public void Start()
        {
            // Make sure Interface is running
            string name = "Satin Interface";
            string status = ServiceManager.GetServiceStatus(name);
             
            // Any text other than Running, including Start Pending, Not Installed or an empty
            // string, leads to a start attempt; a failure is passed to g.WriteLog and retried on
            // the next pass.
            if (status != "Running")
            {
                g.WriteLog("Satin Interface Status = " + status);
                g.WriteLog("Starting 'Satin Interface'");

                try
                {
                   ServiceManager.ServiceControl(name, "Start");
                }
                catch (Exception ex)
                {
                    g.WriteLog("Error Starting Service: " + ex.Message);
                }
            }
        }

       private void ThreadTask()
       {
            while (KeepGoing)
            {
                Start();
                // Because of this sleep, the loop can take up to ten seconds to end after
                // KeepGoing is cleared.
                Thread.Sleep(10000);
            }
        }

        // Console Mode 
        public new void Stop()
        {
            KeepGoing = false;
        }

        // Service Mode
        protected override void OnStop()
        {
            KeepGoing = false;
        }
    }
}
