/*
 * Makes a channel an FTP client that takes the server address, port and credentials from the
 * channel configuration and turns each file request into a task on its own worker thread. FtpSend
 * uploads a file and FtpReceive downloads one, each making up to ten attempts. A failed attempt
 * queues a fresh copy of the task with one attempt fewer and asks the worker to sleep 600000 ms,
 * ten minutes. The password is held as plain text in memory but is read from and written to the
 * configuration as Base64 of its UTF-8 bytes.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Service.InFileCreation;
using Service.Logging;

namespace Service.Channels.Types
{
	class FtpClient : IChannelType
	{
		private Channel _channel;
		private WorkingThread _thread;
		/// <summary>
		/// The port stays a string and is parsed only when a URI is built; a null address is logged
		/// as undefined.
		/// </summary>
		private string _address = null,
					   _port = "21",
					   _username = string.Empty,
					   _password = string.Empty;

		public FtpClient(Channel channel)
		{
			_channel = channel;
			_thread = new AutoCloseThread("FTP client on " + _channel.Name);
			_thread.Start();
			Log.Message(string.Format("Channel {0}: type set to FTP client", _channel.Name));
		}

		/// <summary>
		/// Each value passes the current one to conf.Get as the fallback, and quotes around the
		/// username and password are trimmed. The password is Base64-decoded as UTF-8, so a stored
		/// "YWI=" becomes "ab". The log shows asterisks in place of a non-empty password.
		/// </summary>
		public void Configure(ConfigParams conf)
		{
			_address = conf.Get("address", _address);
			_port = conf.Get("port", _port);
			_username = conf.Get("username", _username).Trim('"');
			string password = conf.Get("password")?.Trim('"');
			if (password != null)
				_password = Encoding.UTF8.GetString(Convert.FromBase64String(password));

			Log.Message(string.Format("Configuring channel {0} as FTP client\r\n" +
					"     address={1}\r\n" +
					"     port={2}\r\n" +
					"     username={3}\r\n" +
					"     password={4}\r\n",
					_channel.Name,
					_address ?? "undefined",
					_port,
					_username,
					string.IsNullOrEmpty(_password) ? string.Empty : "********"
			));

		}

		public void Close()
		{
			Log.Message(string.Format("Channel {0}: closing ftp client", _channel.Name));
		}

		/// <summary>
		/// A missing local file is logged and reported, and no task is queued. Otherwise the remote
		/// path goes into an ftp URI with the parsed port, so a non-numeric port throws here, on
		/// the caller's thread.
		/// </summary>
		public void FileTransmit(string local, string remote)
		{
			if (!File.Exists(local))
			{
				Log.Error(_channel.Name, string.Format("Channel {0} as ftp client: attempt to transmit file {1}, which doesn't exist", _channel.Name, local));
				new Report(_channel.Name, "file doesn't exist | " + local);
			}
			else
			{
				Uri uri = new UriBuilder("ftp", _address, int.Parse(_port), remote).Uri;

				_thread.AddTask(new FtpSend(uri, _username, _password, local, _channel.Name, _thread, 10));
			}
		}

		/// <summary>
		/// The local path is not checked; the local file is created or overwritten only when the
		/// download starts with the expected status.
		/// </summary>
		public void FileReceive(string local, string remote)
		{
			Uri uri = new UriBuilder("ftp", _address, int.Parse(_port), remote).Uri;

			_thread.AddTask(new FtpReceive(uri, _username, _password, local, _channel.Name, _thread, 10));
		}


		/// <summary>
		/// Writes the password back as Base64 of its UTF-8 bytes, the form Configure decodes, so a
		/// channel that is saved and reloaded gets the same password.
		/// </summary>
		public ConfigParams GetCurrentConfig()
		{
			var conf = new ConfigParams();
			conf.Add("address", _address);
			conf.Add("port", _port);
			conf.Add("username", _username);
			string pass = Convert.ToBase64String(Encoding.UTF8.GetBytes(_password));
			conf.Add("password", pass);
			return conf;
		}

		public void Transmit(byte[] data)
		{
			Log.Error(_channel.Name, string.Format("Channel {0}: transmit operation isn't supported on FTP client", _channel.Name));
		}
	}

	/// <summary>
	/// One upload attempt carrying its own remaining attempt count; a retry is a new instance, not
	/// a second run of this one.
	/// </summary>
	class FtpSend : WorkingThread.ITask
	{
		private string _username,
					   _password,
					   _file,
					   _channelName;
		private Uri _uri;
		private WorkingThread _thread;
		private int _retryAttempts;

		public FtpSend(Uri uri, string username, string password, string file, string channelName, WorkingThread thread, int retryAttempts)
		{
			_uri = uri;
			_username = username;
			_password = password;
			_file = file;
			_channelName = channelName;
			_retryAttempts = retryAttempts;
			_thread = thread;
		}

		/// <summary>
		/// Only status ClosingData (226) counts as success; any other status, or any exception,
		/// goes to OnFailure, which decides whether to retry.
		/// </summary>
		public void Execute()
		{
			try
			{
				Log.Message(string.Format("Channel {0} as ftp client: sending file {1}", _channelName, _file));
				FtpWebRequest request = WebRequest.Create(_uri) as FtpWebRequest;
				SetBasicParams(request);
				AddFile(request);
				using (FtpWebResponse response = request.GetResponse() as FtpWebResponse)
				{
					if (response.StatusCode == FtpStatusCode.ClosingData)
						OnSuccess();
					else
						OnFailure(response.StatusDescription);
				}
			}
			catch (Exception e)
			{
				OnFailure(e.Message);
			}

		}

		private void SetBasicParams(FtpWebRequest request)
		{
			request.UsePassive = true;
			request.UseBinary = true;
			request.Method = WebRequestMethods.Ftp.UploadFile;
			// Credentials are set only when both the username and the password are non-empty.
			if (_username != string.Empty && _password != string.Empty)
				request.Credentials = new NetworkCredential(_username, _password);
		}

		private void AddFile(FtpWebRequest request)
		{
			// The whole file is read into memory before the request stream is opened, then written
			// in one call.
			byte[] content = File.ReadAllBytes(_file);
			using (Stream stream = request.GetRequestStream())
			{
				stream.Write(content, 0, content.Length);
			}
		}

		private void OnSuccess()
		{
			Log.Message(string.Format("Channel {0}: FTP send completed successfully", _channelName));
			new Report(_channelName, "File successfully sent | " + _file);
		}

		/// <summary>
		/// The count is decremented before the test, so a task created with 10 makes ten attempts.
		/// After the tenth failure the count reaches 0 and an Error record is created in place of a
		/// retry. Each retry is reported with the remaining count, queued, and followed by a 600000
		/// ms sleep request to the worker.
		/// </summary>
		private void OnFailure(string error)
		{
			bool retry = (--_retryAttempts) > 0;
			Log.Error(_channelName, string.Format("Channel {0}: FTP send failed, status: {1}. {2}", _channelName, error, retry ? _retryAttempts.ToString() + " retry attempts remain(s)" : "Giving up, no more retries"));
			if (retry)
			{
				new Report(_channelName, string.Format("FTP send failed | error = {0} | retries = {1} |", error, _retryAttempts));
				_thread.AddTask(new FtpSend(_uri, _username, _password, _file, _channelName, _thread, _retryAttempts));
				_thread.Sleep(600000);
			}
			else
				new Error(_channelName, "FTP send failed | error = " + error);
		}
	}

	/// <summary>
	/// Download counterpart of FtpSend with the same retry rules; success requires status
	/// OpeningData (150).
	/// </summary>
	class FtpReceive : WorkingThread.ITask
	{
		private string _username,
					   _password,
					   _file,
					   _channelName;
		private Uri _uri;
		private WorkingThread _thread;
		private int _retryAttempts;

		public FtpReceive(Uri uri, string username, string password, string file, string channelName, WorkingThread thread, int retryAttempts)
		{
			_uri = uri;
			_username = username;
			_password = password;
			_file = file;
			_channelName = channelName;
			_retryAttempts = retryAttempts;
			_thread = thread;
		}

		public void Execute()
		{
			try
			{
				Log.Message(string.Format("Channel {0} as ftp client: receiving file {1}", _channelName, _file));
				FtpWebRequest request = WebRequest.Create(_uri) as FtpWebRequest;
				SetBasicParams(request);
				using (FtpWebResponse response = request.GetResponse() as FtpWebResponse)
				{
					if (response.StatusCode == FtpStatusCode.OpeningData)
						OnSuccess(response);
					else
						OnFailure(response.StatusDescription);
				}
			}
			catch (Exception e)
			{
				OnFailure(e.Message);
			}

		}

		private void SetBasicParams(FtpWebRequest request)
		{
			request.UsePassive = true;
			request.UseBinary = true;
			request.Method = WebRequestMethods.Ftp.DownloadFile;
			if (_username != string.Empty && _password != string.Empty)
				request.Credentials = new NetworkCredential(_username, _password);
		}

		/// <summary>
		/// Copies the response one byte at a time into the local file, which is created anew or
		/// truncated, and counts the bytes for the log; then it creates a FileRx record for the
		/// file.
		/// </summary>
		private void OnSuccess(FtpWebResponse response)
		{
			int counter = 0;
			using (Stream localFile = File.Open(_file, FileMode.Create))
			{
				using (Stream serverFile = response.GetResponseStream())
				{
					localFile.Position = 0;
					while (true)
					{
						int read = serverFile.ReadByte();
						if (read < 0)
							break;
						localFile.WriteByte((byte)read);
						counter++;
					}
				}
			}
			Log.Message(string.Format("Channel {0}: FTP receive completed successfully, received {1} bytes", _channelName, counter));
			new FileRx(_channelName, _file);
		}

		private void OnFailure(string error)
		{
			bool retry = (--_retryAttempts) > 0;
			Log.Error(_channelName, string.Format("Channel {0}: FTP receive failed, status: {1}. {2}", _channelName, error, retry ? _retryAttempts.ToString() + " retry attempts remain(s)" : "Giving up, no more retries"));
			if (retry)
			{
				new Report(_channelName, string.Format("FTP receive failed | error = {0} | retries = {1} |", error, _retryAttempts));
				_thread.AddTask(new FtpReceive(_uri, _username, _password, _file, _channelName, _thread, _retryAttempts));
				_thread.Sleep(600000);
			}
			else
				new Error(_channelName, "FTP receive failed | error = " + error);
		}
	}
}
