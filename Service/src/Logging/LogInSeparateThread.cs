/*
 * Fans each log message and error out to a set of targets chosen from the stored "LogTo" setting.
 * Every write is queued as a task on the shared logging thread, so callers never touch the targets
 * themselves. Targets are built once in the constructor, and a file-record target is always
 * appended last. Configuration problems are reported through the same queued error path once the
 * target list is complete.
 */
using System;
using System.Collections.Generic;

namespace Service.Logging
{
	/// <summary>Class with multiple log targets, written to from the separate logging thread.</summary>
	class LogInSeparateThread : Log
	{
		#region Private fields
		/// <summary>
		/// Filled only by ConfigureTargets; the queued tasks read it later on the logging thread.
		/// </summary>
		private List<Log>	_targets = new List<Log>();
		#endregion

		public LogInSeparateThread()
		{
			// configure targets
			ConfigureTargets();
		}

		private void ConfigureTargets()
		{
			string logs = StoredData.Instance.GetStringData("LogTo");
			List<string> errors = new List<string>();

			if (logs != null)
			{
				// if there is awaited targets in file add them
				string[] logNames = logs.Split('|');
				// Each "|"-separated name maps to one target, so "File|Console" gives a file
				// target plus a console target when running interactively. Repeated names add
				// duplicate targets.
				foreach (string log in logNames)
				{
					switch (log)
					{
						case "EventLog":
							_targets.Add(new LogToEventLog());
							break;
						case "Console":
							if (Environment.UserInteractive)
								_targets.Add(new LogToConsole());
							break;
						case "File":
							_targets.Add(new LogToFile());
							break;
						default:
							errors.Add(log + ": unknown log target in LogTo ini file's parameter, ignored");
							break;
					}
				}
			}

			// check that target is created
			if (_targets.Count == 0)
			{
				// add default target
				string err = "No log targets set in log file, logging to default target: ";
				// Falls back when the setting is missing or every name was unknown or skipped, for
				// example "Console" alone under a non-interactive service.
				if (Environment.UserInteractive)
				{
					_targets.Add(new LogToConsole());
					err += "console";
				}
				else
				{
					_targets.Add(new LogToEventLog());
					err += "system even log";
				}
				errors.Add(err);
			}

			// add log target anyway
			_targets.Add(new LogToInFile());

			// Errors are queued only after every target, including the in-file one, is in place,
			// so each error reaches all targets; all of them share one timestamp.
			if (errors.Count > 0)
			{
				DateTime now = DateTime.Now;
				foreach (string error in errors)
				{
					WriteError(null, error, now);
				}
			}
		}

		public override void WriteMessage(string message, DateTime time)
		{
			WorkingThread thread = WorkingThread.LoggingThread;
			// Once the logging thread is stopped, messages are dropped without any error.
			if (thread.IsStopped() == false)
				thread.AddTask(() =>
					{
						foreach (Log log in _targets)
							log.WriteMessage(message, time);
					});
		}

		public override void WriteError(string channel, string error, DateTime time)
		{
			WorkingThread thread = WorkingThread.LoggingThread;
			if (thread.IsStopped() == false)
				thread.AddTask(() =>
					{
						foreach (Log log in _targets)
							log.WriteError(channel, error, time);
					});
		}
	};
}
