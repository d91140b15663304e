/*
 * Tests against the local licence server, found through LICENCE_SERVER and LICENCE_SERVER_REPORTS.
 * The server answers every check with registered=no. It saves each report's text as a numbered
 * file and replies with that number.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Crestron.DeviceDrivers.SDK;
using Xunit;

namespace ZalviZo.Tests
{
    // The licence check and the support report against the licence server stand-in that test.sh
    // starts.
    public class ServerTests
    {
        [Fact]
        public void CheckSaysNotRegistered()
        {
            DispatchingDeviceController c = Host.Start();
            c.Command("setserver", Host.Server);
            // Waits up to 20 s for the registered=no answer to reach the page.
            Assert.True(Host.WaitFor(() => Host.Page(c).Contains(
                "Connected, but this Processor ID is not registered on the store (checked "), 20), Host.Page(c));
        }

        [Fact]
        public void ReportIsSentAndKeptByTheServer()
        {
            DispatchingDeviceController c = Host.Start();
            Host.Setup(c, "DebugOn", "on");
            c.Command("extension:doCommand", "command:runreport");
            Assert.True(Host.WaitFor(() => Host.Page(c).Contains("Sent to CyteVo. Report number "), 60), Host.Page(c));
            // Takes the report number that the driver shows on its page.
            string n = Regex.Match(Host.Page(c), "Report number ([0-9]+)\\. ").Groups[1].Value;
            // The server names the saved file after that same number.
            string kept = Path.Combine(Environment.GetEnvironmentVariable("LICENCE_SERVER_REPORTS"), n + ".txt");
            Assert.StartsWith("CYTEVO SUPPORT REPORT", File.ReadAllText(kept));
        }
    }
}
