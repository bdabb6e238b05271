using System.Linq;
using Xunit;

namespace GardaDor.Tests
{
    public class AddInTests
    {
        [Fact]
        public void LoadingSetsUpToolbarContextMenuAndRibbon()
        {
            using (AccessSession session = new AccessSession())
            {
                Assert.True(session.Settings.IsLicensed);
                Assert.StartsWith("DEMO - ", session.Settings.LicenseKey);
                Assert.Equal(10, session.Access.VBE.CommandBars[Setting.AddInBarName].Controls.Count);
                Assert.Equal(5, session.Access.VBE.CommandBars["Code Window"].Controls.Count);
                Assert.Contains("onAction=\"OnAction\"", session.AddIn.GetCustomUI("Microsoft.Access.Database"));
            }
        }
    }
}
