using System;
using Microsoft.Deployment.WindowsInstaller;

namespace UpgradeCheckCustomAction
{
    /// <summary>
    /// The installer's part for this action: sets ProductVersion and UpgradeCode on the install session, calls
    /// UpgradeVersionCheck and prints its result. The installed products come from the file named by MSI_PRODUCTS.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono Example.exe ProductVersion UpgradeCode");
                return 2;
            }

            Session session = Session.FromHandle((IntPtr)1, false);
            session["ProductVersion"] = args[0];
            session["UpgradeCode"] = args[1];

            Console.WriteLine(CustomActions.UpgradeVersionCheck(session));
            return 0;
        }
    }
}
