/*
 * A WorkingThread that stops itself when FireAutoClose is called. Every instance subscribes to one
 * shared static event, so one call stops them all.
 */
using System;

namespace Service
{
    class AutoCloseThread : WorkingThread
    {
        public AutoCloseThread(string name)
            : base(name)
        {
            AutoClose += (sender, e) => Stop();
        }

        private static event EventHandler AutoClose;

        public static void FireAutoClose()
        {
            if (AutoClose != null)
                AutoClose(null, EventArgs.Empty);
        }
    }
}
