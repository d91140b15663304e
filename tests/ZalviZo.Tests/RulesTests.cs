/*
 * Tests of the rules under the driver's jobs: FfWake.ReadPresent, FfLicense.Inspect, FfLog.ReadAll
 * and DiagReport.Build. They call these directly and do not start a driver. Files are written
 * straight into the FfWake.Dirs folders after Host.CleanFolders, so each test controls exactly
 * what is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CyteVo.Licensing;
using Xunit;

namespace ZalviZo.Tests
{
    // The rules that the jobs rest on.
    public class RulesTests
    {
        [Fact]
        public void ReadPresentKeepsTheNewerNoteAndDropsOldOnes()
        {
            Host.CleanFolders();
            long now = DateTime.UtcNow.Ticks;
            // Presence notes hold, in order: product, state, ticks, version and status. They are
            // separated by '|'.
            string[] notes = { "FF-PRES|5|trial|" + (now - TimeSpan.TicksPerMinute) + "|1.0|older",
                "FF-PRES|5|licensed|" + now + "|1.1|newer" };
            // Folder 0 gets the older note for product 5 and folder 1 the newer one.
            for (int i = 0; i < 2; i++)
            {
                Directory.CreateDirectory(Path.Combine(FfWake.Dirs[i], "px"));
                File.WriteAllText(Path.Combine(FfWake.Dirs[i], "px", "5.dat"), notes[i]);
            }
            // Product 6's note is two hours old, older than the one-hour limit used below.
            File.WriteAllText(Path.Combine(FfWake.Dirs[0], "px", "6.dat"), "FF-PRES|6|trial|" + (now - TimeSpan.TicksPerHour * 2));

            // Only product 5 remains. Its fields come from the newer note in folder 1, not from
            // the first folder searched.
            List<PresentDriver> found = FfWake.ReadPresent(TimeSpan.FromHours(1));
            Assert.Single(found);
            Assert.Equal(5, found[0].Product);
            Assert.True(found[0].Licensed);
            Assert.Equal("1.1", found[0].Version);
            Assert.Equal("newer", found[0].Status);
        }

        [Fact]
        public void InspectGivesItsReasons()
        {
            // A twelve-digit hex processor address.
            string mac = "02FC00000001";
            int product;
            // A key with two groups is refused and gives product -1.
            Assert.Equal("not a licence key", FfLicense.Inspect("ABCDE-FGHJK", mac, out product));
            Assert.Equal(-1, product);
            // Five groups can still be refused as not a key, as in this case and the next, where
            // the first group runs to eleven characters.
            Assert.Equal("not a licence key", FfLicense.Inspect("ABCDE-FGHJK-MNPQR-STVWX-YZ01I", mac, out product));
            Assert.Equal("not a licence key", FfLicense.Inspect("ABCDEFFGHJK-MNPQR-STVWX-YZ012", mac, out product));
            // The product is still reported when the key fails the processor check.
            Assert.Equal("not for this processor", FfLicense.Inspect("0000A-FGHJK-MNPQR-STVWX-YZ012", mac, out product));
            Assert.Equal(10, product);
            // An empty address gives its own reason; the product read here is 0.
            Assert.Equal("no processor address", FfLicense.Inspect("00000-FGHJK-MNPQR-STVWX-YZ012", "", out product));
            Assert.Equal(0, product);
        }

        [Fact]
        public void ReadAllGivesEachLogsLastLinesFromTheFirstFolderHoldingIt()
        {
            Host.CleanFolders();
            for (int i = 0; i < 2; i++) Directory.CreateDirectory(Path.Combine(FfWake.Dirs[i], "lg"));
            File.WriteAllLines(Path.Combine(FfWake.Dirs[0], "lg", "3.dat"), new[] { "a", "b", "c" });
            File.WriteAllLines(Path.Combine(FfWake.Dirs[1], "lg", "3.dat"), new[] { "other" });
            File.WriteAllLines(Path.Combine(FfWake.Dirs[1], "lg", "4.dat"), new[] { "d" });

            // Keeps each log's last two lines. Log 3 comes from folder 0 even though folder 1 also
            // holds one.
            Dictionary<int, List<string>> logs = FfLog.ReadAll(2);
            Assert.Equal(new[] { 3, 4 }, logs.Keys);
            Assert.Equal(new[] { "b", "c" }, logs[3]);
            Assert.Equal(new[] { "d" }, logs[4]);
        }

        [Fact]
        public void ReportFindsALicensedDriverWithNoKeyHeld()
        {
            Host.CleanFolders();
            // The folders are empty, so no key is held for this licensed product.
            FfWake.Present(7, true, "2.0", "running");
            DiagResult r = DiagReport.Build(new DiagInput());
            Assert.Contains("[WARN] Product 7 says licensed but this manager holds no valid key for it.", r.Text);
            Assert.Contains("Product 7 | version 2.0 | licensed", r.Text);
        }
    }
}
