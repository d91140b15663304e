/*
 * Builds a plain text diagnostic report of the host. It covers system facts, network adapters,
 * identity files, filtered environment variables, folder writability, matching types in loaded
 * Crestron or RAD assemblies, and an HTTPS reachability test. Text runs each gatherer through
 * Safe, which hands it a fresh Section to fill with key/value rows and turns any exception into an
 * error row, so one failing gatherer does not stop the rest. Text then reads the Internet
 * section's rows back to set its out values, and it formats every row through Clip. InternetWorks
 * is a separate yes/no check that shares only the MaxValue constant with the report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalviZo
{
    // Everything this program can see about the machine it runs on, as a
    // plain text report. It changes nothing.
    internal static class ProbeInfo
    {
        /// <summary>
        /// Longest key or value kept in the report, since Clip cuts anything longer; InternetWorks
        /// also compares status codes against it.
        /// </summary>
        private const int MaxValue = 400;

        /// <summary>
        /// Makes a value fit on one report line: null becomes empty, CR and LF become spaces, and
        /// the ends are trimmed. Anything over MaxValue keeps its first 400 characters plus "...",
        /// so a 450-character value prints as 403 characters.
        /// </summary>
        private static string Clip(string s)
        {
            if (s == null) return "";

            s = s.Replace("\r", " ").Replace("\n", " ").Trim();

            return s.Length <= MaxValue ? s : s.Substring(0, MaxValue) + "...";
        }

        /// <summary>
        /// One titled block of the report; each row is a two-element array of key then value, which
        /// Text prints in the order they were added.
        /// </summary>
        internal sealed class Section
        {
            public string Title;
            public List<string[]> Rows = new List<string[]>();

            public void Add(string key, string value)
            {
                // A null value is stored as an empty string, so rows never hold null.
                Rows.Add(new string[] { key, value ?? "" });
            }
        }

        // Files and folders that may say something about the box itself.
        private static readonly string[] IdentityPaths = new string[]
        {
            "/etc/machine-id", "/var/lib/dbus/machine-id", "/etc/hostname",
            "/etc/os-release", "/proc/device-tree/serial-number",
            "/proc/device-tree/model", "/sys/class/dmi/id/product_serial",
            "/sys/class/dmi/id/product_uuid", "/sys/class/dmi/id/board_serial",
            "/sys/class/dmi/id/product_name", "/sys/class/dmi/id/sys_vendor",
            "/sys/class/net/eth0/address",
            "/etc/crestron", "/opt/crestron", "/crestron", "/usr/local/crestron",
            "/home/crestron"
        };

        /// <summary>
        /// Case-insensitive and matched anywhere in a name, so "Licen" catches both License and
        /// Licence spellings; used on type and property names in CrestronApis.
        /// </summary>
        private static readonly Regex Interesting = new Regex(
            "Serial|MacAddress|SystemInfo|HostInfo|ProcessorInfo|HardwareInfo|DeviceInfo|Licen",
            RegexOptions.IgnoreCase);

        public static string Text(out bool internetOk, out string internetNote)
        {
            var sections = new List<Section>();

            // Each gatherer runs inside Safe, so an exception adds an error row to its own section
            // and the sections after it still run.
            sections.Add(Safe("System", delegate(Section s) { SystemInfo(s); }));
            sections.Add(Safe("Network adapters", delegate(Section s) { Adapters(s); }));
            sections.Add(Safe("Identity files", delegate(Section s) { IdentityFiles(s); }));
            sections.Add(Safe("Environment", delegate(Section s) { EnvironmentVars(s); }));
            sections.Add(Safe("Folders (writable?)", delegate(Section s) { Folders(s); }));
            sections.Add(Safe("Crestron libraries", delegate(Section s) { CrestronApis(s); }));

            // The Internet section is kept in a variable because its rows are read back below.
            var net = Safe("Internet", delegate(Section s) { Internet(s); });
            sections.Add(net);

            internetOk = false;
            internetNote = "";
            // Internet adds one "HTTPS request" row, starting with "worked" on success or "FAILED"
            // on error; if no such row exists, the out values stay false and empty.
            foreach (var row in net.Rows)
            {
                if (row[0] == "HTTPS request")
                {
                    internetOk = row[1].StartsWith("worked");
                    internetNote = row[1];
                }
            }

            var sb = new StringBuilder();

            foreach (var section in sections)
            {
                // Each section starts on a new line as "== Title ==", and each row prints as "key:
                // value" after both parts are clipped.
                sb.Append("\n== ").Append(section.Title).Append(" ==\n");
                foreach (var row in section.Rows)
                    sb.Append(Clip(row[0])).Append(": ").Append(Clip(row[1])).Append('\n');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Creates the section and lets fill add rows; on any exception it keeps the rows added so
        /// far and appends one "error" row with the exception type and message.
        /// </summary>
        private static Section Safe(string title, Action<Section> fill)
        {
            var s = new Section();
            s.Title = title;
            try { fill(s); }
            catch (Exception e) { s.Add("error", e.GetType().Name + ": " + e.Message); }
            return s;
        }

        private static void SystemInfo(Section s)
        {
            s.Add("Machine name", Environment.MachineName);
            s.Add("OS", Environment.OSVersion.ToString());
            // Printed as, for example, "True / False" for a 32-bit process on a 64-bit OS.
            s.Add("64-bit OS / process", Environment.Is64BitOperatingSystem + " / " + Environment.Is64BitProcess);
            s.Add("Runtime", Environment.Version + " (" + RuntimeEnvironment.GetSystemVersion() + ")");
            s.Add("User", Environment.UserName);
            s.Add("Processors", Environment.ProcessorCount.ToString());
            s.Add("UTC now", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            // TickCount64 is in milliseconds and does not wrap after 24.9 days like TickCount, so
            // 90000 becomes 1 minute through integer division.
            s.Add("Uptime (min)", (Environment.TickCount64 / 60000).ToString());
            s.Add("Current folder", Environment.CurrentDirectory);
            s.Add("Driver folder", AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// One row per interface: the key holds the name, type and status, and the value holds the
        /// MAC ("none" when the physical address is empty) plus the IPv4 addresses separated by
        /// spaces.
        /// </summary>
        private static void Adapters(Section s)
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                string mac = ni.GetPhysicalAddress().ToString();
                string ip = "";
                // A failure reading IP properties leaves the IP list empty but still records the
                // adapter.
                try
                {
                    foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                            ip += a.Address + " ";
                    }
                }
                catch (Exception) { }

                s.Add(ni.Name + " (" + ni.NetworkInterfaceType + ", " + ni.OperationalStatus + ")",
                    "MAC " + (mac.Length == 0 ? "none" : mac) + "  IP " + ip.Trim());
            }
        }

        /// <summary>
        /// Each existing path gets a row with the file's full text (clipped when printed) or, for a
        /// folder, its first 12 entry names. Missing paths add nothing, and a read failure adds
        /// "unreadable:" with the exception type.
        /// </summary>
        private static void IdentityFiles(Section s)
        {
            foreach (string p in IdentityPaths)
            {
                try
                {
                    if (File.Exists(p)) s.Add(p, File.ReadAllText(p));
                    else if (Directory.Exists(p))
                    {
                        var names = new List<string>();
                        foreach (string e in Directory.GetFileSystemEntries(p))
                        {
                            names.Add(Path.GetFileName(e));
                            if (names.Count >= 12) break;
                        }
                        s.Add(p + " (folder)", string.Join(", ", names.ToArray()));
                    }
                }
                catch (Exception e) { s.Add(p, "unreadable: " + e.GetType().Name); }
            }

            // The serial, hardware and CPU model lines from cpuinfo.
            try
            {
                // Every matching line, compared without case, becomes its own row under the same
                // key "cpuinfo"; errors here are dropped without a row.
                if (File.Exists("/proc/cpuinfo"))
                {
                    foreach (string line in File.ReadAllLines("/proc/cpuinfo"))
                        if (line.StartsWith("Serial", StringComparison.OrdinalIgnoreCase)
                            || line.StartsWith("Hardware", StringComparison.OrdinalIgnoreCase)
                            || line.StartsWith("model name", StringComparison.OrdinalIgnoreCase))
                            s.Add("cpuinfo", line);
                }
            }
            catch (Exception) { }

            // And the names of the entries in the root folder.
            try
            {
                var names = new List<string>();
                // The separator character doubles as the root path, "/" on Linux; at most 25 names
                // are listed.
                string root = Path.DirectorySeparatorChar.ToString();
                foreach (string e in Directory.GetFileSystemEntries(root))
                {
                    names.Add(Path.GetFileName(e));
                    if (names.Count >= 25) break;
                }
                s.Add("Root folders", string.Join(", ", names.ToArray()));
            }
            catch (Exception) { }
        }

        private static void EnvironmentVars(Section s)
        {
            // Only variables whose names contain one of these fragments, in any case, are
            // considered; PATH also matches names such as CLASSPATH.
            var keys = new Regex("CRES|SERIAL|MAC|HW|HARDWARE|PROCESSOR|DEVICE|HOST|SYSTEM|MODEL|VERSION|HOME|DATA|PATH",
                RegexOptions.IgnoreCase);

            int shown = 0;
            foreach (System.Collections.DictionaryEntry de in Environment.GetEnvironmentVariables())
            {
                string k = Convert.ToString(de.Key);
                if (!keys.IsMatch(k)) continue;

                string v = Convert.ToString(de.Value);

                // Names that look like they hold secrets are left out.
                if (k.IndexOf("KEY", StringComparison.OrdinalIgnoreCase) >= 0
                    || k.IndexOf("TOKEN", StringComparison.OrdinalIgnoreCase) >= 0
                    || k.IndexOf("SECRET", StringComparison.OrdinalIgnoreCase) >= 0
                    || k.IndexOf("PASS", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                // Stops after 25 rows, so which variables appear depends on the order
                // GetEnvironmentVariables returns them.
                s.Add(k, v);
                if (++shown >= 25) return;
            }
        }

        private static void Folders(Section s)
        {
            // Used as a set, so a path listed twice verbatim is tested only once.
            var checkedFolders = new Dictionary<string, string>();

            string[] folders = new string[]
            {
                Path.GetTempPath(),
                Environment.CurrentDirectory,
                AppDomain.CurrentDomain.BaseDirectory,
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };

            foreach (string f in folders)
            {
                // GetFolderPath can return an empty string when a special folder is not defined;
                // those entries are skipped.
                if (string.IsNullOrEmpty(f) || checkedFolders.ContainsKey(f)) continue;
                checkedFolders[f] = "";

                string w;
                try
                {
                    // A GUID-named file avoids clashing with existing files. It is written, read
                    // back and deleted, and any exception in those steps marks the folder as not
                    // writable.
                    string t = Path.Combine(f, "ffprobe_test_" + Guid.NewGuid().ToString("N") + ".tmp");
                    File.WriteAllText(t, "x");
                    w = File.ReadAllText(t) == "x" ? "writable" : "odd";
                    File.Delete(t);
                }
                catch (Exception e) { w = "NOT writable (" + e.GetType().Name + ")"; }

                s.Add(f, w);
            }
        }

        private static void CrestronApis(Section s)
        {
            // Types and properties in the loaded Crestron libraries whose names
            // suggest serial numbers, hardware or licensing.
            int taken = 0;

            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = a.GetName().Name;
                // Only assemblies whose names start with Crestron or RAD, ignoring case, are
                // inspected; each adds a "Loaded:" row with its version.
                if (!(name.StartsWith("Crestron", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("RAD", StringComparison.OrdinalIgnoreCase))) continue;

                s.Add("Loaded: " + name, a.GetName().Version.ToString());

                // A failure in GetExportedTypes or reflection silently ends the scan of that
                // assembly, leaving its Loaded row in place.
                try
                {
                    foreach (Type t in a.GetExportedTypes())
                    {
                        // A type counts if its own name matches or if any public static or
                        // instance property it declares matches; inherited properties are not
                        // checked.
                        bool typeHit = Interesting.IsMatch(t.Name);
                        var hits = new List<string>();

                        foreach (PropertyInfo p in t.GetProperties(
                            BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        {
                            if (Interesting.IsMatch(p.Name)) hits.Add(p.Name);
                        }

                        if (!typeHit && hits.Count == 0) continue;
                        // After 30 API rows across all assemblies, further matches are skipped,
                        // though the loops keep running.
                        if (taken >= 30) continue;

                        // The value lists the matching property names and is empty when only the
                        // type name matched.
                        s.Add("API " + t.FullName, string.Join(", ", hits.ToArray()));
                        taken++;
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Tries each URL in turn with an 8-second timeout and returns true at the first response
        /// whose status code is below MaxValue. Errors fall through to the next URL, and false
        /// means neither produced such a response.
        /// </summary>
        internal static bool InternetWorks()
        {
            foreach (string url in new string[] {
                "https://www.cloudflare.com/cdn-cgi/trace", "https://www.google.com/generate_204" })
            {
                try
                {
                    var r = (HttpWebRequest)WebRequest.Create(url);
                    r.Timeout = 8000;
                    using (var resp = (HttpWebResponse)r.GetResponse())
                        if ((int)resp.StatusCode < MaxValue) return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>
        /// Adds the "HTTPS request" row that Text reads back: "worked: 200" style on a response, or
        /// "FAILED:" with the exception type and message otherwise.
        /// </summary>
        private static void Internet(Section s)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create("https://www.cloudflare.com/cdn-cgi/trace");
                req.Timeout = 8000;

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                {
                    s.Add("HTTPS request", "worked: " + (int)resp.StatusCode);

                    // The trace reports the exit address, location and TLS version.
                    foreach (string line in reader.ReadToEnd().Split('\n'))
                        if (line.StartsWith("ip=") || line.StartsWith("loc=") || line.StartsWith("tls="))
                            s.Add("Web says", line.Trim());
                }
            }
            catch (Exception e)
            {
                s.Add("HTTPS request", "FAILED: " + e.GetType().Name + " " + e.Message);
            }
        }
    }
}
