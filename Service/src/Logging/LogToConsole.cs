/*
 * Writes messages to standard output and errors to standard error with an "ERROR: " prefix; the
 * channel and time arguments are not printed.
 */
using System;

namespace Service.Logging
{
    class LogToConsole : Log
    {
        public override void WriteMessage(string message, DateTime time)
        {
            Console.WriteLine(message);
        }

        public override void WriteError(string channel, string error, DateTime time)
        {
            Console.Error.WriteLine("ERROR: " + error);
        }
    }
}
