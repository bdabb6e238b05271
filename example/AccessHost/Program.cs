// The host's part: opens the stand-in Access database from a folder of modules, loads the add-in
// as Access does and shows the Access window.
using System;
using System.Windows.Forms;
using NetOffice.OfficeApi.Tools;

namespace AccessHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            NetOffice.AccessApi.Application access = new NetOffice.AccessApi.Application();
            access.OpenCurrentDatabase(args.Length > 0 ? args[0] : "example/SampleDb");
            GardaDor.GardaDor addIn = new GardaDor.GardaDor();
            Array custom = new object[0];
            addIn.OnConnection(access, ext_ConnectMode.ext_cm_Startup, new NetOffice.VBIDEApi.AddIn(null, null), ref custom);
            addIn.OnAddInsUpdate(ref custom);
            addIn.OnStartupComplete(ref custom);
            Application.Run(new AccessStandIn.AccessWindow(access, addIn));
        }
    }
}
