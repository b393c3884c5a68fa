/*
 * Builds a one-line service status from the counts of open channels, errors and reports, and
 * writes it as a "status" record with an empty channel name.
 */
using System;

using Service.Channels;

namespace Service.InFileCreation
{
	/// <summary>InFile data manager for service state report.</summary>
	class ServiceStateReport : InFile
	{
		#region Private fields
		private string  _data;
		#endregion

		/// <summary>Create manager for service state.</summary>
		public ServiceStateReport()
		{
			WorkingThread.ConfigurationThread.AssertContext();
			// The counts are taken once here, so the record shows the state at construction time,
			// however late CollectData runs.
			_data = String.Format("Satin Interface service is active. {0} opened channels; {1} errors; {2} reports",
				ChannelsFactory.Instance.GetExistingChannels().Count,
				Logging.Log.GetAllErrors(false).Count,
				Logging.Log.GetAllReports(false).Count);

			// write all
			BeginProcess();
		}

		/// <summary>Write all data to file.</summary>
		protected override void CollectData()
		{
			Write(string.Empty, "status", _data);
		}
	};
}
