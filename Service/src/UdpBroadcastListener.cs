/*
 * Listens for UDP datagrams on port 60000 and answers two text queries. A discovery request is
 * answered by any instance with its stored ID. A state request addressed to that ID is answered
 * with whether new files are waiting. Only one asynchronous receive is pending at a time, each
 * restarting the next. Each completed datagram is decoded on the callback thread and queued as a
 * HandleIncoming task on the given WorkingThread, which checks FilesWatcher and replies to the
 * sender through SendMessage.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Service.Logging;

namespace Service
{
    class UdpBroadcastListener
    {
        private WorkingThread _worker;
        private Socket _socket = new Socket(AddressFamily.InterNetwork,
                    SocketType.Dgram, ProtocolType.Udp);
        /// <summary>
        /// Shared receive buffer. Each datagram is decoded into a string before the next receive
        /// starts, so reusing the buffer never overwrites a message still to be parsed.
        /// </summary>
        private byte[] _data = new byte[2048];
        private bool _listening = true;
        private FilesWatcher _filesWatcher;

        public UdpBroadcastListener(WorkingThread worker)
        {
            _worker = worker;
            _socket.Bind(new IPEndPoint(IPAddress.Any, 60000));
            // EnableBroadcast allows this socket to send to broadcast addresses.
            _socket.EnableBroadcast = true;
            _filesWatcher = new FilesWatcher();
        }

        public void BeginListen()
        {
            _listening = true;
            _filesWatcher.BeginWatch();
            EndPoint anyone = new IPEndPoint(IPAddress.Any, 0);
            _socket.BeginReceiveFrom(_data, 0, _data.Length, SocketFlags.None, ref anyone, OnIncoming, this);
        }

        public void EndListen()
        {
            _listening = false;
            _filesWatcher.EndWatch();
        }

        /// <summary>
        /// Completion callback; the listener comes from AsyncState. While listening, a new receive
        /// starts whether handling succeeded or threw, so the loop survives a bad datagram.
        /// </summary>
        private static void OnIncoming(IAsyncResult result)
        {
            Log.Message("Received message on trigger communication port");
            UdpBroadcastListener listener = (UdpBroadcastListener) result.AsyncState;
            try
            {
                // EndReceiveFrom fills in the sender's endpoint, which becomes the reply address.
                EndPoint anyone = new IPEndPoint(IPAddress.Any, 0);
                int bytesReceived = listener._socket.EndReceiveFrom(result, ref anyone);
                listener.OnIncoming(bytesReceived, anyone);
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            if (listener._listening)
                listener.BeginListen();
        }

        /// <summary>
        /// Datagram bytes are read as UTF-8. While _listening is false, the message is dropped
        /// without queuing a task.
        /// </summary>
        private void OnIncoming(int count, EndPoint remote)
        {
            if (_listening)
            {
                string msg = Encoding.UTF8.GetString(_data, 0, count);
                _worker.AddTask(new HandleIncoming(this, msg, remote));
            }
        }

        private class HandleIncoming : WorkingThread.ITask
        {
            private UdpBroadcastListener _listener;
            private string _message;
            string _id;
            private EndPoint _remote;

            public HandleIncoming(UdpBroadcastListener listener, string message, EndPoint remote)
            {
                _listener = listener;
                _message = message;
                _remote = remote;
                // The ID is read once per message, when the task is built on the receive callback
                // thread.
                _id = StoredData.Instance.GetStringData("ID", "");

            }

            /// <summary>
            /// Fields are split on '|' and must match exactly and case-sensitively, with no extra
            /// fields; any other message gets no reply. A ReportState reply carries the ID and one
            /// of "NewFiles", "NoNewFiles" or "Error".
            /// </summary>
            public void Execute()
            {
                try
                {
                    Log.Message("Incoming message: " + _message);
                    string[] parts = _message.Split('|');
                    if (parts.Length == 3 && parts[0] == "SatinInterface" && parts[1] == "ReportState" && parts[2] == _id)
                    {
                        Log.Message("Received ReportState message. Replying");
                        string response = String.Format("SatinInterface|StateReport|{0}|{1}", _id, CheckForNewFiles());
                        Log.Message("Sending message " + response);
                        _listener.SendMessage(_remote, response);
                    }
                    else if (parts.Length == 2 && parts[0] == "SatinInterface" && parts[1] == "EveryoneRevealYourself")
                    {
                        Log.Message("Received Reveal Yourself message. Replying");
                        string response = String.Format("SatinInterface|HereIAm|{0}", _id);
                        Log.Message("Sending message " + response);
                        _listener.SendMessage(_remote, response);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }

            /// <summary>
            /// Any failure while scanning becomes "Error", so the reply is still sent.
            /// </summary>
            private string CheckForNewFiles()
            {
                try
                {
                    _listener._filesWatcher.CheckForNewOutFiles();
                    return _listener._filesWatcher.InFilesExist ? "NewFiles" : "NoNewFiles";
                }
                catch(Exception e)
                {
                    Log.Error(e);
                    return "Error";
                }
            }
        }

        /// <summary>
        /// Send errors are logged, not thrown, so a failed reply never breaks the worker task.
        /// </summary>
        public void SendMessage(EndPoint to, string message)
        {
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(message);
                _socket.SendTo(data, to);
            }
            catch(Exception e)
            {
                Log.Error(e);
            }
        }
    }
}
