/*
 * Queries a listening service over UDP broadcast for one identifier and turns the outcome into a
 * process exit code. Main runs the steps in order on one socket: enable broadcast, send the
 * request to port 60000, wait for one reply, check the sender's port, then parse the reply. Main
 * maps the first failed step to a code from 3 to 7, and any other exception to 8. A valid reply
 * yields 101 for NewFiles and 100 otherwise.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Trigger
{
    class Program
    {
        /// <summary>
        /// Serves both as the broadcast destination port and as the source port a reply must come
        /// from.
        /// </summary>
        const int port = 60000;

        static int Main(string[] args)
        {
            try
            {
                // Prepare request payload.
                string id = args.Length == 0 ? string.Empty : args[0];

                // Set up UDP socket to send and receive broadcast messages.
                Socket socket = new Socket(
                    AddressFamily.InterNetwork,
                    SocketType.Dgram,
                    ProtocolType.Udp);

                // Enable broadcast.
                if (!EnableBroadcast(socket))
                    return 3;

                // Broadcast request.
                if (!Send(id, socket))
                    return 4;

                // Wait for response.
                EndPoint remote;
                string buffer;
                if (!Receive(socket, out remote, out buffer))
                    return 5;

                // Confirm valid response.
                IPEndPoint remoteIPEndPoint = remote as IPEndPoint;
                // A reply from any other port, or from a non-IP endpoint, is rejected.
                if ((remoteIPEndPoint == null) || (remoteIPEndPoint.Port != port))
                    return 6;

                // Parse response.
                int serviceResponse;
                if (!ParseResponse(id, buffer, out serviceResponse))
                    return 7;

                return serviceResponse;
            }
            catch
            {
                return 8;
            }
        }

        static bool ParseResponse(string id, string buffer, out int serviceResponse)
        {
            // Confirm valid format.
            string[] parts = buffer.Split('|');
            // The reply must have exactly four pipe-separated fields and echo the request's id;
            // for id abc, a reply ending in StateReport|abc|NewFiles gives 101.
            if ((parts.Length == 4) &&
                (parts[0] == "SatinInterface") &&
                (parts[1] == "StateReport") &&
                (parts[2] == id))
            {
                serviceResponse = (parts[3] == "NewFiles") ? 101 : 100;
                return true;
            }

            serviceResponse = 0;
            return false;
        }

        static bool Receive(Socket socket, out EndPoint remote, out string buffer)
        {
            // ReceiveFrom overwrites this placeholder with the sender's address.
            remote = new IPEndPoint(IPAddress.Any, 0);

            byte[] raw = new byte[socket.ReceiveBufferSize];
            try
            {
                // The timeout is in milliseconds; when it expires ReceiveFrom throws, so the catch
                // returns false.
                socket.ReceiveTimeout = 100;
                int length = socket.ReceiveFrom(raw, ref remote);
                buffer = Encoding.ASCII.GetString(raw, 0, length);
                return true;
            }
            catch
            {
                buffer = string.Empty;
                return false;
            }
        }

        static bool Send(string id, Socket socket)
        {
            try
            {
                // With no argument the id is empty, so only the prefix is sent.
                byte[] request = Encoding.ASCII.GetBytes(
                    string.Concat("SatinInterface|ReportState|", id));

                // The appSettings key ServiceAddress of Trigger.exe.config names the destination;
                // without it the request is broadcast.
                string address = ConfigurationManager.AppSettings["ServiceAddress"];
                EndPoint remote = new IPEndPoint(address == null ? IPAddress.Broadcast : IPAddress.Parse(address), port);

                socket.SendTo(request, remote);
                return true;
            }
            catch
            {
                return false;
            }
        }

        static bool EnableBroadcast(Socket socket)
        {
            try
            {
                socket.EnableBroadcast = true;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
