/*
 * Writes one channel report as a "report" record through the InFile base. Constructing the object
 * starts the write, so both fields are set before BeginProcess.
 */
namespace Service.InFileCreation
{
	/// <summary>InFile data manager for channel reports.</summary>
	class Report : InFile
	{
		#region Private fields
		private string  _channel;
		private string  _report;
		#endregion

		/// <summary>Create manager for channel report.</summary>
		public Report(string channel, string report)
		{
			_channel = channel;
			_report = report;
			Logging.Log.Report(report);

			// write all to file
			BeginProcess();
		}

		/// <summary>Write all data to file.</summary>
		protected override void CollectData()
		{
			Write(_channel, "report", _report);
		}
	};
}
