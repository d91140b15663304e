/*
 * Builds a plain-text support report from a snapshot of the manager's state, plus checks made on
 * the spot: a live licence request, key validation, the drivers' presence notes, the shared
 * folders, the drivers' logs and the loaded assemblies. While the body is assembled, problems are
 * collected as levelled findings that count issues and warnings. The findings are then placed near
 * the top of the final text, ahead of the body. SaveFiles writes a finished report into each
 * shared folder and prunes old copies. The assembly's entry point also sits here; it wraps
 * MgrDriver for the SDK.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Configuration;
using Crestron.DeviceDrivers.EntityModel.Configuration.Fields;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Configuration;
using Crestron.DeviceDrivers.SDK.Logging;
using Crestron.DeviceDrivers.SDK.Security;
using CyteVo.Licensing;

namespace ZalviZo
{
    /// <summary>
    /// A snapshot of the manager's state, filled under the manager's lock in RunReport, so Build
    /// never reads the live fields. Strings default to empty and lists to empty lists, so Build
    /// tests Length and Count without null checks.
    /// </summary>
    internal sealed class DiagInput
    {
        public string ManagerVersion = "";
        public string ProcessorId = "";
        public string Mac = "";
        public bool ServerCustom;
        public string ServerUrl = "";
        public string BlockedNote = "";
        public string LinkStatus = "";
        public bool FastActive;
        public DateTime FastUntil;
        public List<string> OfflineKeys = new List<string>();
        public List<string> ServerKeys = new List<string>();
        public string WakeInfo = "";
        public List<string> Events = new List<string>();
    }

    /// <summary>
    /// The counts and text produced by Build. Summary is the one-line form sent along with the
    /// report and shown in the manager's status.
    /// </summary>
    internal sealed class DiagResult
    {
        public int Issues;
        public int Warnings;
        public string Text = "";
        public string Summary = "";
    }

    internal static class DiagReport
    {
        // Findings go first in the report, so the conclusion is read before the evidence.
        public static DiagResult Build(DiagInput d)
        {
            List<string> findings = new List<string>();
            DiagResult res = new DiagResult();
            // Every finding passes through this helper. Only the ISSUE and WARN levels change the
            // counters; INFO and OK do not.
            Action<string, string> find = (level, text) =>
            {
                findings.Add("[" + level + "] " + text);
                if (level == "ISSUE") res.Issues++;
                else if (level == "WARN") res.Warnings++;
            };

            StringBuilder body = new StringBuilder();

            bool netOk;
            string netInfo;
            // netText is the full internet test write-up, appended near the end of the report.
            // netOk and netInfo feed the one-line internet result and the choice between the two
            // connection-failure findings.
            string netText = ProbeInfo.Text(out netOk, out netInfo);

            // The ten-year age limit takes in every presence note, stale ones included, so the
            // report can list drivers that have stopped. The live check gets only the fresh ones,
            // through FreshOnly.
            List<PresentDriver> driversAll = FfWake.ReadPresent(TimeSpan.FromDays(3650));
            // With no Processor ID the live check is skipped and live stays null, which later
            // suppresses all server-related findings.
            LinkResult live = (d.ProcessorId.Length == 0) ? null
                : ServerLink.Check(d.ServerUrl, d.ProcessorId, FreshOnly(driversAll), false);

            // The truth, proven on the spot, not read back from earlier.
            body.Append("\n== Licence check (live test just now) ==\n");
            body.Append("Address: ").Append(d.ServerCustom ? "custom (set by support)" : "default").Append('\n');
            if (live == null) body.Append("Not tested: no Processor ID\n");
            else if (!live.Ok) body.Append("FAILED: ").Append(live.Error).Append('\n');
            else
            {
                body.Append("Answered. Registered on the store: ").Append(live.Registered ? "yes" : "NO")
                    .Append(". Keys returned: ").Append(live.Keys.Count).Append('\n');
            }
            body.Append("Internet test: ").Append(netInfo).Append('\n');

            // Keys this manager holds.
            Dictionary<int, bool> okProduct = new Dictionary<int, bool>();
            body.Append("\n== Licence keys ==\n");
            int keysBad = 0;
            List<string> allKeys = new List<string>();
            // Server keys are listed before offline keys, and a key held in both lists appears
            // once.
            foreach (string k in d.ServerKeys) if (!allKeys.Contains(k)) allKeys.Add(k);
            foreach (string k in d.OfflineKeys) if (!allKeys.Contains(k)) allKeys.Add(k);
            foreach (string k in allKeys)
            {
                int p = -1;
                // Without a 12-character MAC the key is not inspected and p stays -1. A null
                // reason means the key is valid, and the number Inspect returns through p is then
                // recorded in okProduct as the product.
                string why = (d.Mac.Length == 12) ? FfLicense.Inspect(k, d.Mac, out p) : "no processor address";
                // Keys longer than 14 characters are shortened to their first 8 characters, three
                // dots and their last 4. A 30-character key therefore shows as 15 characters;
                // shorter keys are shown whole.
                string shown = k.Length > 14 ? k.Substring(0, 8) + "..." + k.Substring(k.Length - 4) : k;
                body.Append(shown).Append(" product ").Append(p).Append(why == null ? " valid" : " REJECTED: " + why).Append('\n');
                if (why == null) okProduct[p] = true; else keysBad++;
            }
            if (allKeys.Count == 0) body.Append("No keys held.\n");

            // Drivers and their version notes.
            body.Append("\n== CyteVo drivers on this processor (from their own notes) ==\n");
            if (driversAll.Count == 0)
                body.Append("None reported. No licensed CyteVo driver has run here since the manager was installed.\n");
            foreach (PresentDriver dr in driversAll)
            {
                TimeSpan age = DateTime.UtcNow - new DateTime(dr.Ticks, DateTimeKind.Utc);
                // Fresh is three hours. An older note is still listed but marked stale, and it is
                // left out of the findings.
                bool stale = age > Fresh;
                body.Append("Product ").Append(dr.Product).Append(" | version ").Append(dr.Version.Length == 0 ? "?" : dr.Version)
                    .Append(" | ").Append(dr.Licensed ? "licensed" : "trial/unlicensed")
                    .Append(" | note ").Append((int)age.TotalMinutes).Append(" min old")
                    .Append(stale ? " (STALE: driver deleted or not running)" : "")
                    .Append(" | ").Append(dr.Status).Append('\n');
                if (stale) continue;
                // A valid key for product 0 counts as covering every product in this check.
                bool have = okProduct.ContainsKey(dr.Product) || okProduct.ContainsKey(0);
                if (have && !dr.Licensed)
                    find("WARN", "Product " + dr.Product + " has a valid key here but the driver still shows it unlicensed. Remove and re-add the driver, or check the driver can read the licence file.");
                // The trial-ended finding needs all of: no key, unlicensed, and a status
                // containing Trial ended, matched case-insensitively.
                if (!have && !dr.Licensed && dr.Status.IndexOf("Trial ended", StringComparison.OrdinalIgnoreCase) >= 0)
                    find("INFO", "Product " + dr.Product + " trial has ended and no key is held for it. Buying it on the store would unlock it.");
                if (!have && dr.Licensed)
                    find("WARN", "Product " + dr.Product + " says licensed but this manager holds no valid key for it.");
            }

            // Licence folders.
            body.Append("\n== Licence folders ==\n");
            int badDirs = 0;
            int licFiles = 0;
            foreach (string dir in FfWake.Dirs)
            {
                body.Append(dir).Append(": ");
                try
                {
                    // A missing folder counts toward badDirs and skips both the write probe and
                    // the file listing for that folder.
                    if (!System.IO.Directory.Exists(dir)) { body.Append("does not exist\n"); badDirs++; continue; }
                    // Probe writability without touching any licence file the drivers share.
                    string probe = System.IO.Path.Combine(dir, "diag_" + Guid.NewGuid().ToString("N") + ".tmp");
                    try { System.IO.File.WriteAllText(probe, "x"); System.IO.File.Delete(probe); body.Append("writable\n"); }
                    catch (Exception ex) { body.Append("NOT writable (").Append(ex.GetType().Name).Append(")\n"); badDirs++; }
                    // Both the folder and its px subfolder are listed. AppendFile counts only the
                    // shared key file toward licFiles.
                    foreach (string f in System.IO.Directory.GetFiles(dir)) AppendFile(body, f, ref licFiles);
                    string px = System.IO.Path.Combine(dir, "px");
                    if (System.IO.Directory.Exists(px))
                        foreach (string f in System.IO.Directory.GetFiles(px)) AppendFile(body, f, ref licFiles);
                }
                catch (Exception ex) { body.Append("error ").Append(ex.GetType().Name).Append('\n'); }
            }

            // Each driver's own log.
            body.Append("\n== Driver logs (each driver's own problem log, last 60 lines) ==\n");
            Dictionary<int, List<string>> logs = FfLog.ReadAll(60);
            if (logs.Count == 0) body.Append("No driver has written a log yet.\n");
            foreach (KeyValuePair<int, List<string>> kv in logs)
            {
                body.Append("-- product ").Append(kv.Key).Append(" --\n");
                string lastProblem = "";
                foreach (string ln in kv.Value)
                {
                    body.Append(ln).Append('\n');
                    // The last matching line in the log tail becomes the finding, cut to 220
                    // characters. ERROR is matched case-sensitively.
                    if (ln.IndexOf("CONNECTION PROBLEM", StringComparison.Ordinal) >= 0 || ln.IndexOf("ERROR", StringComparison.Ordinal) >= 0)
                        lastProblem = ln;
                }
                if (lastProblem.Length > 0)
                    find("WARN", "Driver product " + kv.Key + " logged a problem: " + (lastProblem.Length > 220 ? lastProblem.Substring(0, 220) + "..." : lastProblem));
            }

            // Loaded assemblies (other than the system ones), so a support report shows which drivers exist.
            body.Append("\n== Loaded drivers and libraries (other than the system) ==\n");
            int systemAssemblies = 0;
            foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string nm = asm.GetName().Name;
                // Names are matched by prefix, case-sensitively. A matching assembly is only
                // counted, not listed.
                if (nm.StartsWith("System") || nm.StartsWith("mscorlib") || nm.StartsWith("Microsoft")
                    || nm.StartsWith("Mono") || nm.StartsWith("netstandard")) { systemAssemblies++; continue; }
                // Reading Location can throw; the catch leaves it empty instead of dropping the
                // assembly's line.
                string loc = ""; try { loc = asm.IsDynamic ? "(dynamic)" : asm.Location; } catch (Exception) { }
                body.Append(nm).Append(' ').Append(asm.GetName().Version).Append(' ').Append(loc).Append('\n');
            }
            body.Append("(plus ").Append(systemAssemblies).Append(" system assemblies)\n");

            // Findings.
            if (d.ProcessorId.Length == 0) find("ISSUE", "The processor's network address cannot be read, so no Processor ID and no licence checks.");
            if (badDirs > 0) find("ISSUE", badDirs + " licence folder(s) missing or not writable. Drivers and the manager cannot share licence files.");
            if (licFiles == 0) find("WARN", "No licence files were found in the licence folders.");
            if (keysBad > 0) find("ISSUE", keysBad + " licence key(s) held here are not valid for this processor or this driver.");
            if (live != null)
            {
                if (!live.Ok)
                {
                    // netOk separates a blocked route to the server from having no internet at
                    // all, and each case gets its own advice.
                    if (netOk) find("ISSUE", "The internet works but the licence check could not connect: " + live.Error + ". Check that the site is not blocked by a firewall or filter on this network.");
                    else find("ISSUE", "No internet from this processor (" + netInfo + "). Licences cannot be fetched. Check its network, gateway and DNS.");
                }
                else if (!live.Registered) find("WARN", "This Processor ID is not registered on the store. Add it to a job on the website.");
                else if (live.Keys.Count == 0) find("INFO", "Registered on the store, but no licences have been bought for this job yet.");
            }
            if (d.OfflineKeys.Count > 0) find("INFO", d.OfflineKeys.Count + " offline key(s) were typed into setup.");
            if (driversAll.Count == 0) find("INFO", "No CyteVo driver has reported in yet.");
            // The OK line is added only when nothing else was found, and it leaves both counters
            // at zero.
            if (findings.Count == 0) find("OK", "No problems found.");

            StringBuilder text = new StringBuilder();
            text.Append("CYTEVO SUPPORT REPORT\n");
            text.Append("Made (UTC): ").Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")).Append('\n');
            text.Append("License Manager version: ").Append(d.ManagerVersion).Append('\n');
            text.Append("Processor ID: ").Append(d.ProcessorId.Length == 0 ? "cannot be read" : d.ProcessorId).Append('\n');
            text.Append("\n== FINDINGS ==\n");
            foreach (string f in findings) text.Append(f).Append('\n');
            text.Append("\n== License Manager ==\n");
            text.Append("Check address: ").Append(d.ServerCustom ? "custom" : "default").Append('\n');
            if (d.BlockedNote.Length > 0) text.Append("Blocked: ").Append(d.BlockedNote).Append('\n');
            text.Append("Licence check: ").Append(d.LinkStatus).Append('\n');
            // The fast-checking time is printed in UTC, as stored, while the manager's own UI
            // shows it in local time.
            text.Append("Checking speed: ").Append(d.FastActive ? "fast until " + d.FastUntil.ToString("yyyy-MM-dd HH:mm") + " UTC" : "normal (hourly)").Append('\n');
            text.Append("Last driver request: ").Append(d.WakeInfo).Append('\n');
            text.Append("Keys from licence check: ").Append(d.ServerKeys.Count).Append(" | offline keys: ").Append(d.OfflineKeys.Count).Append('\n');
            // The body built above comes after the manager summary, followed by the recent events
            // and the internet test text.
            text.Append(body);
            text.Append("\n== Recent manager events ==\n");
            if (d.Events.Count == 0) text.Append("None\n");
            foreach (string ev in d.Events) text.Append(ev).Append('\n');
            text.Append(netText);
            text.Append("\n== END OF REPORT ==\n");
            res.Text = text.ToString();
            res.Summary = res.Issues + " issue(s), " + res.Warnings + " warning(s)";
            // The summary gains the first ISSUE finding's text. The eight-character prefix, the
            // bracketed tag plus its space, is cut off, and the rest is limited to 160 characters.
            foreach (string f in findings)
                if (f.StartsWith("[ISSUE]")) { res.Summary += ": " + f.Substring(8, Math.Min(f.Length - 8, 160)); break; }
            return res;
        }

        /// <summary>
        /// Keeps notes no more than three hours old; ReadPresent has already picked one note per
        /// product.
        /// </summary>
        private static List<PresentDriver> FreshOnly(List<PresentDriver> all)
        {
            List<PresentDriver> outp = new List<PresentDriver>();
            foreach (PresentDriver d in all)
                if (DateTime.UtcNow - new DateTime(d.Ticks, DateTimeKind.Utc) <= Fresh) outp.Add(d);
            return outp;
        }

        /// <summary>
        /// Adds one indented line per file with its size and UTC change time. Only ix_2c91.dat, the
        /// file MgrDriver publishes valid keys into, counts toward licFiles and has its lines
        /// counted. A file that cannot be read gets an error line instead of stopping the listing.
        /// </summary>
        private static void AppendFile(StringBuilder body, string f, ref int licFiles)
        {
            try
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(f);
                string nm = fi.Name;
                body.Append("  ").Append(nm).Append(" (").Append(fi.Length).Append(" bytes, changed ").Append(fi.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss")).Append(" UTC)");
                if (nm == "ix_2c91.dat") { licFiles++; body.Append(" ").Append(System.IO.File.ReadAllLines(f).Length).Append(" line(s)"); }
                body.Append('\n');
            }
            catch (Exception ex) { body.Append("  ").Append(f).Append(" unreadable ").Append(ex.GetType().Name).Append('\n'); }
        }

        // Saves the report into an rp folder under each licence folder.
        public static List<string> SaveFiles(string text)
        {
            List<string> saved = new List<string>();
            // One name is made per call, so every folder gets the same file name. The
            // yyyyMMdd_HHmmss stamp makes names sort in time order, and two reports in the same
            // second share one name.
            string name = "rp_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + ".dat";
            foreach (string dir in FfWake.Dirs)
            {
                try
                {
                    string rpdir = System.IO.Path.Combine(dir, "rp");
                    System.IO.Directory.CreateDirectory(rpdir);
                    string p = System.IO.Path.Combine(rpdir, name);
                    System.IO.File.WriteAllText(p, text, System.Text.Encoding.UTF8);
                    saved.Add(p);
                    // Keep the five most recent.
                    string[] files = System.IO.Directory.GetFiles(rpdir, "rp_*.dat");
                    // Ordinal sorting puts the oldest stamp first, and everything before the last
                    // five is deleted. With seven files, indexes 0 and 1 go.
                    Array.Sort(files, StringComparer.Ordinal);
                    for (int i = 0; i < files.Length - 5; i++) { try { System.IO.File.Delete(files[i]); } catch (Exception) { } }
                }
                catch (Exception) { }
            }
            return saved;
        }
        /// <summary>
        /// Three hours: the age up to which a presence note counts as a running driver, both for
        /// findings and for the live check.
        /// </summary>
        private static readonly TimeSpan Fresh = TimeSpan.FromHours(3);
    }

    /// <summary>
    /// The SDK calls this to create the controller. MgrDriver is wrapped, together with its
    /// configuration controller, in a configurable entity, and that entity is handed to the SDK's
    /// dispatching controller.
    /// </summary>
    public sealed class EntryPoint : DriverAssemblyEntryPoint
    {
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            DriverImplementationResources resources = DriverImplementationResources.FromCreationArgs(args, typeof(EntryPoint));
            MgrDriver d = new MgrDriver(args, resources);
            return new DispatchingDeviceController(new ConfigurableDriverEntity(d.ControllerId, d,
                d.ConfigurationController), args, null);
        }
    }
}
