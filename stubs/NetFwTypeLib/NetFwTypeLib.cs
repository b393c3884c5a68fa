/*
 * Stand-in for the Windows Firewall's COM type library NetFwTypeLib, which these machines lack. It
 * holds only the members WinFirewall uses; adding an authorized application writes a line naming
 * the application and its path to the console instead of changing a firewall.
 */
using System;

namespace NetFwTypeLib
{
    public interface INetFwPolicy { INetFwProfile CurrentProfile { get; } }
    public interface INetFwProfile { INetFwAuthorizedApplications AuthorizedApplications { get; } }
    public interface INetFwAuthorizedApplications { void Add(NetFwAuthorizedApplication app); }

    public class NetFwAuthorizedApplication
    {
        public string Name { get; set; }
        public string ProcessImageFileName { get; set; }
        public bool Enabled { get; set; }
    }

    public class NetFwMgr : INetFwPolicy, INetFwProfile, INetFwAuthorizedApplications
    {
        public INetFwPolicy LocalPolicy { get { return this; } }
        public INetFwProfile CurrentProfile { get { return this; } }
        public INetFwAuthorizedApplications AuthorizedApplications { get { return this; } }

        public void Add(NetFwAuthorizedApplication app)
        {
            Console.WriteLine("Firewall: application '{0}' ({1}) authorized, enabled={2}", app.Name, app.ProcessImageFileName, app.Enabled);
        }
    }
}
