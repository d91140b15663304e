/*
 * Tests that run the driver the way the host would. Each test begins with Host.Start, which
 * empties every FfWake.Dirs folder, writes the check address and builds a controller through
 * EntryPoint. The test then applies setup items with Host.Setup, sends commands, and checks either
 * the page from Host.Page or the files in every folder. Checks, reports and request
 * acknowledgements finish in the background, so the tests poll for them with Host.WaitFor up to a
 * set number of seconds. Because the folders are shared, these tests depend on the assembly-wide
 * setting that turns off parallel runs.
 */
using System.Collections.Generic;
using System.IO;
using Crestron.DeviceDrivers.SDK;
using CyteVo.Licensing;
using Xunit;

namespace ZalviZo.Tests
{
    // The driver's jobs, through EntryPoint and the host stand-in.
    public class DriverTests
    {
        [Fact]
        public void StartShowsProcessorIdAndCreatesTheValidKeysFile()
        {
            DispatchingDeviceController c = Host.Start();
            string id = FfLicense.ProcessorId(FfLicense.ProcessorMac());
            // The ID is three groups of four upper-case hex digits joined by hyphens.
            Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", id);
            Assert.Contains("title=\"Processor ID\" line1label=\"" + id + "\"", Host.Page(c));
            // Folders were just cleaned, so no licences are counted.
            Assert.Contains("title=\"Licences on this processor\" line1label=\"0\"", Host.Page(c));
            Assert.Equal(id, c.Root.Configuration.Value("ProcessorId").ToString());
            // The keys file is created in every folder even when no key has been entered.
            foreach (string dir in FfWake.Dirs) Assert.True(File.Exists(Path.Combine(dir, "ix_2c91.dat")));
        }

        [Fact]
        public void RejectedKeysGiveTheSetupErrorAndClearForgetsThem()
        {
            DispatchingDeviceController c = Host.Start();
            Host.Setup(c, "DebugOn", "on");
            // Two comma-separated entries, neither of them valid.
            List<string> errors = Host.Setup(c, "OfflineKeys", "NOT-A-KEY, 00007-ABCDE-FGHJK-MNPQR-STVWX");
            Assert.Single(errors);
            // Both rejected entries are counted in one error message, not one error per key.
            Assert.StartsWith("2 of the keys entered are not valid for this processor (Processor ID "
                + FfLicense.ProcessorId(FfLicense.ProcessorMac()) + ")", errors[0]);
            // Rejected keys leave the keys file empty in every folder.
            foreach (string dir in FfWake.Dirs) Assert.Equal("", File.ReadAllText(Path.Combine(dir, "ix_2c91.dat")));
            // The page still counts both entries, marking them not valid here.
            Assert.Contains("line1label=\"2 (2 not valid here)\"", Host.Page(c));
            // Reset returns no errors and forgets the entered keys, so the count below drops to 0.
            Assert.Empty(c.Root.Configuration.Reset());
            Assert.Contains("title=\"Offline keys entered\" line1label=\"0\"", Host.Page(c));
        }

        [Fact]
        public void ServerEntryInSetupSetsTheCheckAddress()
        {
            DispatchingDeviceController c = Host.Start();
            // Only the first folder's address file is checked.
            string file = Path.Combine(FfWake.Dirs[0], "ix_c3d5.dat");
            Assert.Empty(Host.Setup(c, "OfflineKeys", "server=https://localhost:2/"));
            Assert.Equal("https://localhost:2", File.ReadAllText(file));
            Host.Setup(c, "OfflineKeys", "server=http://localhost:3");
            // A plain http address leaves the stored address unchanged.
            Assert.Equal("https://localhost:2", File.ReadAllText(file));
            Host.Setup(c, "OfflineKeys", "server=default");
            // "default" deletes the address file instead of writing a value.
            Assert.False(File.Exists(file));
            // Back to this machine's address before the check runs.
            c.Command("setserver", Host.Server);
            // The setserver command stores its argument unchanged in the same file.
            Assert.Equal(Host.Server, File.ReadAllText(file));
        }

        [Fact]
        public void UnreachableCheckWithNoInternetKeepsLicences()
        {
            DispatchingDeviceController c = Host.Start();
            // Points the check at port 1 on localhost.
            c.Command("setserver", "https://localhost:1");
            // The page is passed as the failure message, so a timeout shows what the page last
            // held.
            Assert.True(Host.WaitFor(() => Host.Page(c).Contains("No internet right now ("), 60), Host.Page(c));
            Assert.Contains("), retrying. Licences kept.", Host.Page(c));
        }

        [Fact]
        public void ReportNeedsDebugModeThenIsSavedInBothFolders()
        {
            DispatchingDeviceController c = Host.Start();
            c.Command("setserver", "https://localhost:1");
            c.Command("extension:doCommand", "command:runreport");
            // Without Debug mode the command only gives a hint, and the page offers no report
            // button.
            Assert.Contains("Turn on Debug mode in setup first", Host.Page(c));
            Assert.DoesNotContain("action=\"command:runreport\"", Host.Page(c));
            Host.Setup(c, "DebugOn", "on");
            Assert.Contains("action=\"command:runreport\"", Host.Page(c));
            c.Command("extension:doCommand", "command:runreport");
            // The check address still points at port 1, so sending fails but the report is kept.
            Assert.True(Host.WaitFor(() => Host.Page(c).Contains("Report saved on the processor but not sent: "), 60), Host.Page(c));
            foreach (string dir in FfWake.Dirs)
            {
                string[] saved = Directory.GetFiles(Path.Combine(dir, "rp"), "rp_*.dat");
                // Exactly one saved report per folder, because Start emptied the folders.
                Assert.Single(saved);
                Assert.StartsWith("CYTEVO SUPPORT REPORT", File.ReadAllText(saved[0]));
            }
        }

        [Fact]
        public void DriverRequestIsAcknowledgedAndTheManagerBeats()
        {
            DispatchingDeviceController c = Host.Start();
            Host.Setup(c, "DebugOn", "on");
            FfWake.Request("Test driver");
            // The request's ticks identify it, so the wait below only accepts an acknowledgement
            // of this request.
            long asked = FfWake.ReadRequest().Ticks;
            Assert.True(Host.WaitFor(() => FfWake.ReadAck() != null && FfWake.ReadAck().RequestTicks == asked, 40));
            Assert.True(Host.WaitFor(() => Host.Page(c).Contains("Fast (every 2 min) until"), 5), Host.Page(c));
            Assert.Contains("Test driver at ", Host.Page(c));
            // Waits up to 70 s for a beat no older than three minutes.
            Assert.True(Host.WaitFor(() => FfWake.ManagerAlive(System.TimeSpan.FromMinutes(3)), 70));

            // A beat whose time was altered no longer passes its check.
            foreach (string dir in FfWake.Dirs)
            {
                string beat = Path.Combine(dir, "ix_7f3a.dat");
                string text = File.ReadAllText(beat);
                // Flips a leading '0' to '1'; any other first character becomes '0'. The rest of
                // the text is kept.
                File.WriteAllText(beat, (text[0] == '0' ? "1" : "0") + text.Substring(1));
            }
            // The beat is still recent, yet the altered text makes the check fail.
            Assert.False(FfWake.ManagerAlive(System.TimeSpan.FromMinutes(3)));
        }
    }
}
