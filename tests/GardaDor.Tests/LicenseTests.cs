/*
 * Tests the licence check made when a session connects, by writing encrypted trial start dates to
 * the settings file and the registry, or by writing a licence file, and then reading the one
 * message shown. An expired trial blocks the code jobs, a trial on its last day still runs, and
 * disagreeing dates or an unreadable licence file fail.
 */
using System;
using System.IO;
using System.Linq;
using GardaDor.Forms;
using Microsoft.Win32;
using Xunit;
using ZallaFen.Encryption;

namespace GardaDor.Tests
{
    /// <summary>
    /// LoadLicense at OnConnection: the trial's start is in the trial test of AddInTests
    /// </summary>
    public class LicenseTests
    {
        /// <summary>
        /// The per-user settings file in the add-in folder; each test overwrites it, so no state
        /// carries over from another test.
        /// </summary>
        private static readonly string _iniFile = Path.Combine(AccessSession.AddInFolder, "GardaDor_" + Environment.UserName + ".ini");

        /// <summary>
        /// The callback writes the two dates for the session to find when it connects; Single fails
        /// the test unless exactly one message is shown.
        /// </summary>
        private static AccessSession Connect(string sIniDate, string sRegistryDate, out string sMessage)
        {
            AccessSession session = null;
            sMessage = AccessSession.Answer(() => session = new AccessSession(true, access =>
            {
                File.WriteAllText(_iniFile, "TrailStartDate=" + sIniDate);
                Registry.CurrentUser.CreateSubKey(AccessSession.RegistryPath).SetValue("TrailStartDate", sRegistryDate);
            })).Single();
            return session;
        }

        [Fact]
        public void ExpiredTrialSendsNothing()
        {
            // Thirty-one days back is one day past the trial, since TrialOnItsLastDayStillRuns
            // shows that a start thirty days back is still valid.
            string sExpired = new SDEncryption().Encrypt(DateTime.Today.AddDays(-31).ToShortDateString());
            using (AccessSession session = Connect(sExpired, sExpired, out string sMessage))
            {
                Assert.StartsWith("DEMO License expired !", sMessage);
                Assert.False(session.Settings.IsLicensed);
                session.Settings.OpenAIApiKey = "sk-test";
                session.Select("modOrders", 9, 5, 9, 5);

                // With an API key set but no licence, the code job shows only the licence prompt
                // and the completion form stays empty, and the client is never created.
                Assert.Equal("Bitte hinterlegen Sie zuerst ihre Lizenz in den Einstellungen", AccessSession.Answer(() => session.Click("VBE_BarButton_Complete_Code")).Single());
                Assert.Equal("", AccessSession.OpenForm<frmCodeCompletion>().CodeControl.Text);
                Assert.StartsWith("Bitte hinterlegen Sie zuerst ihre Lizenz", AccessSession.Answer(() => session.Click("VBE_BarButton_Explain_Code")).Single());
                Assert.Null(session.Settings.OpenAIClient);
            }
        }

        [Fact]
        public void TrialOnItsLastDayStillRuns()
        {
            string sStart = new SDEncryption().Encrypt(DateTime.Today.AddDays(-30).ToShortDateString());
            using (AccessSession session = new AccessSession(true, access =>
            {
                File.WriteAllText(_iniFile, "TrailStartDate=" + sStart);
                Registry.CurrentUser.CreateSubKey(AccessSession.RegistryPath).SetValue("TrailStartDate", sStart);
            }))
            {
                // The key's end date is the start plus thirty days: a start today gives today plus
                // 30 in AddInTests, so a start thirty days ago gives today, and the session is
                // still licensed.
                Assert.Equal("DEMO - " + DateTime.Today.ToShortDateString(), session.Settings.LicenseKey);
            }
        }

        [Fact]
        public void DisagreeingTrialDatesAndABadLicenceFileFail()
        {
            string sStart = new SDEncryption().Encrypt(DateTime.Today.ToShortDateString());
            // The settings file holds today's start, but the registry value is empty, so the two
            // stores disagree.
            using (AccessSession session = Connect(sStart, "", out string sMessage))
            {
                Assert.StartsWith("Licensing failed !", sMessage);
                Assert.False(session.Settings.IsLicensed);
            }

            // The lines hold no valid key; even so, the company name is read from the first line
            // with its asterisks removed, giving "Firma".
            File.WriteAllLines(Path.Combine(AccessSession.AddInFolder, "System.liz"), new[] { "***Firma***", "kein", "gültiger", "Lizenz", "schlüssel" });
            AccessSession badFile = null;
            Assert.StartsWith("Licensing failed !", AccessSession.Answer(() => badFile = new AccessSession(false)).Single());
            Assert.False(badFile.Settings.IsLicensed);
            Assert.Equal("Firma", badFile.Settings.LicenseCompanyName);
            badFile.Dispose();
            // The file is removed so that it does not affect later tests; an assertion that fails
            // before this line leaves the file in place.
            File.Delete(Path.Combine(AccessSession.AddInFolder, "System.liz"));
        }
    }
}
