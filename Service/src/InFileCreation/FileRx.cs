/*
 * Records a received file's name for a channel as a "file rx" record; the write begins as soon as
 * the object is constructed.
 */
namespace Service.InFileCreation
{
	/// <summary>InFile data manager for received files.</summary>
	class FileRx : InFile
	{
		#region Private fields
		string  _channel;
		string  _file;
		#endregion

		public FileRx(string channel, string file)
		{
			_channel = channel;
			_file = file;

			// write all
			BeginProcess();
		}

		protected override void CollectData()
		{
			Write(_channel, "file rx", _file);
		}
	};
}
