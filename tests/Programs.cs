/*
 * Runs the programs as their users do: each under mono from its own build folder, a console mode
 * in a pseudo-terminal that presses Q, and the services under mono-service. Only 127.0.0.1 is
 * ever addressed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Helpers for starting processes and for polling. Test parallelization is disabled for the
    /// assembly, and every service is asked on the same UDP port, 60000.
    /// </summary>
    static class Programs
    {
        /// <summary>
        /// BaseDirectory ends in bin/&lt;configuration&gt;/ under the test project, so ../../..
        /// reaches the folder that holds the program folders Exe combines with.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../.."));
        /// <summary>
        /// The configuration name, such as Debug, is the output folder's own name, so the programs
        /// run from the same configuration as the tests.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Name;

        public static string Exe(string folder, string name)
        {
            return Path.Combine(Root, folder, "bin", Configuration, name);
        }

        public static string TempDir()
        {
            // Each call makes a new GUID-named folder, so hosts and fixtures never share files;
            // nothing here deletes them.
            string dir = Path.Combine(Path.GetTempPath(), "satin-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static ProcessStartInfo Info(string file, string args, string workDir, IDictionary<string, string> env)
        {
            // All three streams are redirected so Run can feed input and collect output; the
            // working directory falls back to the temp folder.
            var info = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workDir ?? Path.GetTempPath(),
            };
            // Given variables override inherited ones of the same name.
            if (env != null)
                foreach (var pair in env)
                    info.EnvironmentVariables[pair.Key] = pair.Value;
            return info;
        }

        /// <summary>Runs a command to its end; gives its exit code and its output.</summary>
        public static int Run(string file, string args, out string output, string workDir = null,
            IDictionary<string, string> env = null, Action whileRunning = null, string input = null)
        {
            using (var process = Process.Start(Info(file, args, workDir, env)))
            {
                // Both streams are drained in the background before any waiting, so a child that
                // fills a pipe buffer cannot stall.
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                // whileRunning runs while the child is alive and before any input is written;
                // InTerminal uses this to delay its Q key press.
                whileRunning?.Invoke();
                if (input != null)
                    process.StandardInput.Write(input);
                // Closing stdin lets a program that reads it see the end of input.
                process.StandardInput.Close();
                // After 90 seconds the child is killed and the call throws.
                if (!process.WaitForExit(90000))
                {
                    process.Kill();
                    throw new TimeoutException(file + " " + args + " did not end");
                }
                // The wait without an argument also waits until redirected output has been read to
                // its end, so the Results below are complete.
                process.WaitForExit();
                // Output is stdout followed by stderr, not interleaved.
                output = stdout.Result + stderr.Result;
                return process.ExitCode;
            }
        }

        public static int Mono(string exe, string args, out string output, string workDir = null,
            IDictionary<string, string> env = null)
        {
            // The exe path is quoted so that folders with spaces survive.
            return Run("mono", "\"" + exe + "\" " + args, out output, workDir, env);
        }

        /// <summary>
        /// Runs a -c console mode in a pseudo-terminal, as a user at a terminal does, and presses Q
        /// once whileRunning has returned.
        /// </summary>
        public static string InTerminal(string exe, string workDir, IDictionary<string, string> env, Action whileRunning)
        {
            string output;
            // script runs the command on a pseudo-terminal and discards its transcript to
            // /dev/null; the "q" input reaches the console mode as a key press.
            Run("script", "-qec \"mono '" + exe + "' -c\" /dev/null", out output, workDir, env, whileRunning, "q");
            return output;
        }

        public static void Kill(string lockFile)
        {
            // The lock file written by mono-service holds the service's process id.
            string pid = File.ReadAllText(lockFile).Trim(), output;
            Run("kill", pid, out output);
            // Waits up to 60 seconds for the process's /proc entry to vanish; the result is not
            // checked.
            Eventually(() => !Directory.Exists("/proc/" + pid), 60000);
        }

        /// <summary>
        /// Polls every 100 ms and returns true as soon as the condition holds; the condition is
        /// tried at least once, and false comes only once the timeout has passed, after about 200
        /// tries for the 20-second default.
        /// </summary>
        public static bool Eventually(Func<bool> condition, int timeoutMs = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port, which is released again before
            // returning.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Sends one datagram to the service's port; gives the answer, or null.</summary>
        public static string AskService(string message, int timeoutMs = 500)
        {
            // Binds an ephemeral loopback port so the answer comes back to this socket.
            using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                byte[] data = Encoding.ASCII.GetBytes(message);
                socket.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 60000));
                // With no answer within timeoutMs the receive throws SocketException and null is
                // returned; ServiceHost.Start treats null as the service not being up yet.
                socket.Client.ReceiveTimeout = timeoutMs;
                try
                {
                    IPEndPoint from = null;
                    return Encoding.ASCII.GetString(socket.Receive(ref from));
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }
    }
}
