/*
 * Runs the bridge as a Windows service. OnStart starts the four shared worker threads, restores
 * channels from saved configuration files, re-queues files left in progress, and begins listening
 * for UDP broadcasts. OnStop ends the listener first and then stops the threads in the reverse of
 * their start order. Start and End let a caller run the same two sequences directly, outside the
 * service control manager.
 */
using System;
using System.ServiceProcess;
using Service.Channels.Types;
using Service.Logging;

namespace Service
{
  public class Service : ServiceBase
  {
    private UdpBroadcastListener _udpBroadcastListener;

    #region service management

    private void InitializeComponent()
    {
      this.ServiceName = ProjectInstaller.ServiceName;
    }

    private System.ComponentModel.IContainer components = null;

    public Service()
    {
      InitializeComponent();

      // The listener is built once, tied to the broadcast worker thread, and only begins listening
      // in OnStart.
      _udpBroadcastListener = new UdpBroadcastListener(WorkingThread.UdpBroadcastThread);
    }

    /// <summary> 

    /// Clean up any resources being used.

    /// </summary>

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    public void Start()
    {
      // Runs the start sequence with an empty argument list, as the service control manager would.
      this.OnStart(new String[0]);
    }

    public void End()
    {
      this.OnStop();
    }

    private void StartThreads()
    {
      // The logging thread starts first and, in StopThreads, stops last, so it outlives every
      // other thread's shutdown.
      WorkingThread.LoggingThread.Start();
      WorkingThread.InFilesThread.Start();
      WorkingThread.ConfigurationThread.Start();
      WorkingThread.UdpBroadcastThread.Start();
    }

    private void StopThreads()
    {
      // FireAutoClose runs before any worker thread is stopped.
      AutoCloseThread.FireAutoClose();
      WorkingThread.UdpBroadcastThread.Stop();
      WorkingThread.ConfigurationThread.Stop();
      WorkingThread.InFilesThread.Stop();
      WorkingThread.LoggingThread.Stop();
    }

    #endregion service management

    #region working

    protected override void OnStart(string[] args)
    {
      try
      {
        // A failure at any step is logged and the remaining steps are skipped; OnStart still
        // returns normally, so the service counts as running.
        StartThreads();
        Log.Important("Starting service...");
        // Channels are restored before in-progress files are re-queued.
        RestoreSavedChannels();
        RestoreIncompleteActions();
        _udpBroadcastListener.BeginListen();
        Log.Important("Service started successfully");
        Log.Message(@"Satin Service v1.0.0.9");
      }
      catch (Exception ex)
      {
        Log.Error(ex);
      }
    }

    private void RestoreIncompleteActions()
    {
      try
      {
        string[] inFiles = FileManager.Instance.GetInProgressFiles();
        if (inFiles.Length > 0)
        {
          Log.Important("Found incomplete actions. Beginning processing...");
          foreach (String file in inFiles)
          {
            // The object is created only for its constructor's effect; the reference is discarded.
            new OutFile(file);
          }
          Log.Important("Incomplete actions enqued");
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex);
      }
    }

    private void RestoreSavedChannels()
    {
      // There is no catch here, so a failure propagates to OnStart's catch and also skips the
      // in-progress restore and the listener start.
      string[] confFiles = FileManager.Instance.GetConfFiles();
      if (confFiles.Length > 0)
      {
        Log.Important("Found previously stored channels configuration. Restoring channels...");
        foreach (String file in confFiles)
        {
          ConfFile.Open(file);
        }
        Log.Important("Restoring channels complete");
      }
    }

    protected override void OnStop()
    {
      Log.Important("Received Stop signal. Stopping service");
      _udpBroadcastListener.EndListen();
      StopThreads();
    }

    #endregion working
  }
}
