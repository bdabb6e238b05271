/*
 * Loads the add-in into a fresh session and checks what it sets up (the trial licence, the command
 * bars and the ribbon), then what disposing the session leaves behind.
 */
using System.Linq;
using Xunit;

namespace GardaDor.Tests
{
    public class AddInTests
    {
        [Fact]
        public void LoadingSetsUpToolbarContextMenuAndRibbon()
        {
            AccessSession session = new AccessSession();
            {
                Assert.True(session.Settings.IsLicensed);
                Assert.Equal("DEMO - " + System.DateTime.Today.AddDays(30).ToShortDateString(), session.Settings.LicenseKey);
                // The trial start must be stored in both the registry and the settings file, with
                // the same value.
                Assert.Equal(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(AccessSession.RegistryPath).GetValue("TrailStartDate"), session.Settings.IniFileHandler.GetValue("TrailStartDate", ""));
                // Ten buttons on the add-in's own bar and five added to the Code Window popup,
                // which the VBE already holds when the session starts.
                Assert.Equal(10, session.Access.VBE.CommandBars[Setting.AddInBarName].Controls.Count);
                Assert.Equal(5, session.Access.VBE.CommandBars["Code Window"].Controls.Count);
                NetOffice.OfficeApi.Tools.RibbonHost ribbon = new NetOffice.OfficeApi.Tools.RibbonHost(session.AddIn);
                Assert.Equal(new[] { "correct_text", "summarize_text", "custom_prompt", "control_properties", "settings", "program_info" }, ribbon.Buttons.Select(b => b.Key));
                // Turning ShowUserRibbon off must empty the buttons of the same ribbon host
                // object.
                session.Settings.ShowUserRibbon = false;
                Assert.Empty(ribbon.Buttons);
            }
            // Dispose is called outside the block so that the VBE service flag and the dropped log
            // handler can be checked afterwards.
            session.Dispose();
            Assert.True(session.Settings.StopVBEService);
            Assert.Null(session.Settings.LogFileHandler);
        }
    }
}
