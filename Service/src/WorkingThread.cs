/*
 * Runs queued tasks on four named, process-wide worker threads, one per kind of work. AddTask can
 * be called from any thread: it queues the task and signals an auto-reset event, and the worker
 * wakes, drains the whole queue in order, and waits again. Pause and Stop also set a flag and
 * signal the same event, so the worker acts on them at its next wake-up. Tasks on one worker run
 * one at a time, never concurrently with each other.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using Service.Logging;

namespace Service
{
  class WorkingThread
  {
    public static WorkingThread LoggingThread { get; private set; }
    public static WorkingThread InFilesThread { get; private set; }
    public static WorkingThread UdpBroadcastThread { get; private set; }
    public static WorkingThread ConfigurationThread { get; private set; }

    static WorkingThread()
    {
      LoggingThread = new WorkingThread("LoggingThread");
      InFilesThread = new WorkingThread("InFilesThread");
      UdpBroadcastThread = new WorkingThread("UdpBroadcastThread");
      ConfigurationThread = new WorkingThread("ConfigurationThread");
    }

    private SafeQueue<ITask> _tasks = new SafeQueue<ITask>();
    /// <summary>
    /// Created already signalled, so the first WaitOne returns at once and runs any tasks queued
    /// before Start.
    /// </summary>
    private EventWaitHandle _wakeUpNeo = new EventWaitHandle(true, EventResetMode.AutoReset);
    private bool _pause = false;
    private bool _stop = false;
    private Thread _thread;

    public WorkingThread(String name)
    {
      _thread = new Thread(StaticThreadProc);
      _thread.Name = String.Intern(name);
    }

    public bool InContextOf()
    {
      // Compares thread names, not thread objects, so the four names must stay distinct.
      return Thread.CurrentThread.Name == this.Name;
    }

    public void AssertContext()
    {
      Trace.Assert(this.InContextOf());
    }

    public String Name
    {
      get
      {
        return _thread.Name;
      }
    }

    private static void StaticThreadProc(Object param)
    {
      WorkingThread self = (WorkingThread)param;
      self.ThreadProc();
    }

    private void ThreadProc()
    {
      do
      {
        _wakeUpNeo.WaitOne();
        // Stop is checked before the queue, so tasks still queued when Stop is called are not run.
        if (_stop)
        {
          break;
        }
        // While paused, each wake-up is consumed without running tasks; queued tasks wait until
        // Pause(false) signals again.
        if (_pause)
          continue;
        while (!_tasks.Empty)
          _tasks.Pop().Execute();
      }
      while (true);
    }

    public void Start()
    {
      _thread.Start(this);
    }

    public void Pause(bool pause)
    {
      _pause = pause;
      _wakeUpNeo.Set();
    }

    public void Stop()
    {
      _stop = true;
      Log.Message("Stopping thread " + this.Name);
      _wakeUpNeo.Set();
      // Waits up to 10 seconds for the loop to exit; only then does it abort the thread and wait
      // up to another 10 seconds.
      if (_thread.Join(10000))
      {
        Log.Message("Working thread stopped successfully");
        // Closed only here, after Stop's own Set, which would throw on a closed handle.
        _wakeUpNeo.Close();
      }
      else
      {
        Log.Error("Unable to softly shutdown working thread, trying to abort it...");
        _thread.Abort();
        if(_thread.Join(10000))
          Log.Message("Working thread aborted soccessfully");
        else
          Log.Error("Unable to abort working thread, just leaving it alone");
      }
    }

    public void AddTask(ITask task)
    {
      _tasks.Push(task);
      _wakeUpNeo.Set();
    }

    public void AddTask(ThreadTaskDelegate task)
    {
      this.AddTask(new DelegateHandler(task));
    }

    public bool IsStopped()
    {
      return _stop;
    }

    public void Sleep(int time)
    {
      // Valid only on this worker's own thread; Trace.Assert reports a failure otherwise.
      this.AssertContext();
      Thread.Sleep(time);
    }

    public interface ITask
    {
      void Execute();
    }

    public delegate void ThreadTaskDelegate();

    private class DelegateHandler : ITask
    {
      private ThreadTaskDelegate _task;

      public DelegateHandler(ThreadTaskDelegate task)
      {
        _task = task;
      }

      #region ITask Members

      public void Execute()
      {
        _task.Invoke();
      }

      #endregion
    }

    private class SafeQueue<T>
    {
      Object _lock = new Object();
      private Queue<T> _queue = new Queue<T>();

      public void Push(T t)
      {
        lock(_lock)
        {
          _queue.Enqueue(t);
        }
      }

      public T Pop()
      {
        lock(_lock)
        {
          return _queue.Dequeue();
        }
      }

      public Boolean Empty
      {
        get
        {
          lock(_lock)
          {
            return _queue.Count == 0;
          }
        }
      }
    }
  }

}
