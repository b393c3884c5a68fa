/*
 * Adds a program to the Windows Firewall's authorized applications through the firewall's COM
 * type library, so that the service can be reached on its ports.
 */
using NetFwTypeLib;

namespace Service
{
    class WinFirewall
    {
        public void AuthorizeApplication(string title, string applicationPath)
        {
            NetFwAuthorizedApplication application = new NetFwAuthorizedApplication();
            application.Name = title;
            application.ProcessImageFileName = applicationPath;
            application.Enabled = true;
            new NetFwMgr().LocalPolicy.CurrentProfile.AuthorizedApplications.Add(application);
        }
    }
}
