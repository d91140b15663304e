/*
 * Passes small pipe-separated text notes between drivers and a manager through files in two fixed
 * folders. Each note is written to every folder, and a read takes the newest valid copy found
 * across them. Drivers write one presence note per product and a wake request. The manager reads
 * these, answers with an acknowledgement that carries how long fast checking lasts, and writes a
 * masked heartbeat that ManagerAlive checks against the processor's MAC. Every file operation
 * swallows its exceptions, so a missing or unwritable folder simply drops out of the result. The
 * one mutable field, _lastBeat, throttles Beat.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CyteVo.Licensing
{
    // Shared-file signalling between the drivers and the manager: presence notes,
    // wake requests, acknowledgements and the manager's heartbeat.
    public static class FfWake
    {
        /// <summary>
        /// Each note type has one fixed file name per folder, so a new note replaces the previous
        /// one instead of adding to it. Presence notes are the exception: they get one file per
        /// product under the px subfolder.
        /// </summary>
        private const string WakeFile = "ix_a413.dat";
        private const string AckFile = "ix_b7d2.dat";
        private const string PresentFolder = "px";
        private const string BeatFile = "ix_7f3a.dat";

        /// <summary>
        /// Public because the diagnostics report lists and probes these same folders. Both entries
        /// are tried in order, and a failure in one does not stop the other.
        /// </summary>
        public static readonly string[] Dirs = new string[] { "/ftp/.config/sysdata/cache", "/temp/sysdata/cache" };
        /// <summary>
        /// Heartbeat folders are a separate array that holds the same two paths as Dirs.
        /// </summary>
        private static readonly string[] BeatDirs = new string[] { "/ftp/.config/sysdata/cache", "/temp/sysdata/cache" };
        /// <summary>
        /// MinValue makes the first Beat call write at once, because any current time is far more
        /// than 50 seconds past it.
        /// </summary>
        private static DateTime _lastBeat = DateTime.MinValue;

        public static void Present(int product, bool licensed)
        {
            // Writes a note with empty version and status fields, so readers get empty strings for
            // both.
            Present(product, licensed, "", "");
        }

        public static void Present(int product, bool licensed, string version, string status)
        {
            // The note format is FF-PRES|product|licensed-or-trial|UTC ticks|version|status. Clean
            // turns pipes and line breaks in the free text into spaces, so the text cannot add or
            // shift fields. Example: product 7, licensed, version 1.2 and no status gives
            // FF-PRES|7|licensed|ticks|1.2| followed by an empty last field.
            string line = "FF-PRES|" + product + "|" + (licensed ? "licensed" : "trial") + "|" + DateTime.UtcNow.Ticks
                + "|" + Clean(version) + "|" + Clean(status);
            foreach (string dir in Dirs)
            {
                try
                {
                    string folder = Path.Combine(dir, PresentFolder);
                    Directory.CreateDirectory(folder);
                    // There is one file per product number, so a later call for the same product
                    // overwrites its earlier note.
                    File.WriteAllText(Path.Combine(folder, product + ".dat"), line, Encoding.ASCII);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Returns at most one note per product: the one with the largest ticks across both
        /// folders, provided it is no older than maxAge. The order of the list is not defined.
        /// </summary>
        public static List<PresentDriver> ReadPresent(TimeSpan maxAge)
        {
            Dictionary<int, PresentDriver> latest = new Dictionary<int, PresentDriver>();
            foreach (string dir in Dirs)
            {
                try
                {
                    string folder = Path.Combine(dir, PresentFolder);
                    if (!Directory.Exists(folder)) continue;
                    foreach (string file in Directory.GetFiles(folder, "*.dat"))
                    {
                        try
                        {
                            // A note with fewer than four fields, the wrong tag, or a non-numeric
                            // product or ticks is skipped, without failing the whole read.
                            string[] parts = File.ReadAllText(file).Trim().Split('|');
                            int product;
                            long ticks;
                            if (parts.Length < 4 || parts[0] != "FF-PRES" || !int.TryParse(parts[1], out product) || !long.TryParse(parts[3], out ticks))
                                continue;
                            // A note stamped in the future gives a negative age, so it passes this
                            // test.
                            if (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc) > maxAge) continue;
                            PresentDriver known;
                            // On equal ticks the copy found first is kept, so the first folder in
                            // Dirs wins a tie.
                            if (latest.TryGetValue(product, out known) && known.Ticks >= ticks) continue;
                            PresentDriver dr = new PresentDriver();
                            dr.Product = product;
                            // Any third field other than the exact word licensed, including trial,
                            // is read as unlicensed.
                            dr.Licensed = parts[2] == "licensed";
                            dr.Ticks = ticks;
                            // Version and Status are set only when their fields exist, so notes
                            // with just four fields keep the type's defaults.
                            if (parts.Length > 4) dr.Version = parts[4];
                            if (parts.Length > 5) dr.Status = parts[5];
                            latest[product] = dr;
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }
            return new List<PresentDriver>(latest.Values);
        }

        /// <summary>
        /// Writes the same wake line to each folder and reads the file straight back. It returns
        /// one status string per folder, in Dirs order, and never throws for a single folder.
        /// </summary>
        public static string[] Request(string driver)
        {
            string name = Clean(driver);
            // The tick stamp is what the manager compares to tell a new request from one it has
            // already handled. Because the file is overwritten, only the latest request per folder
            // exists.
            string line = "FF-WAKE|" + name + "|" + DateTime.UtcNow.Ticks;
            string[] results = new string[Dirs.Length];
            for (int i = 0; i < Dirs.Length; i++)
            {
                try
                {
                    Directory.CreateDirectory(Dirs[i]);
                    string path = Path.Combine(Dirs[i], WakeFile);
                    File.WriteAllText(path, line, Encoding.ASCII);
                    results[i] = File.ReadAllText(path).Trim() == line ? "written and read back OK" : "written but read back differs";
                }
                catch (Exception ex)
                {
                    // Only the exception type name is kept, which keeps each per-folder status
                    // short.
                    results[i] = "FAILED " + ex.GetType().Name;
                }
            }
            return results;
        }

        /// <summary>
        /// Returns the request with the highest ticks across folders, or null when no folder holds
        /// a readable FF-WAKE line.
        /// </summary>
        public static WakeRequest ReadRequest()
        {
            WakeRequest newest = null;
            foreach (string dir in Dirs)
            {
                try
                {
                    string path = Path.Combine(dir, WakeFile);
                    if (!File.Exists(path)) continue;
                    string[] parts = File.ReadAllText(path).Trim().Split('|');
                    long ticks;
                    if (parts.Length < 3 || parts[0] != "FF-WAKE" || !long.TryParse(parts[2], out ticks)) continue;
                    if (newest == null || ticks > newest.Ticks)
                    {
                        newest = new WakeRequest();
                        newest.Driver = parts[1];
                        newest.Ticks = ticks;
                    }
                }
                catch (Exception) { }
            }
            return newest;
        }

        public static void WriteAck(long requestTicks, DateTime fastUntilUtc)
        {
            // The fields are the acknowledged request's ticks, the time of writing and the end of
            // fast checking, all as UTC ticks. MgrDriver.RestoreWake reads the first and the last
            // of these back after a restart.
            string line = "FF-ACK|" + requestTicks + "|" + DateTime.UtcNow.Ticks + "|" + fastUntilUtc.Ticks;
            foreach (string dir in Dirs)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, AckFile), line, Encoding.ASCII);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Picks the acknowledgement with the latest seen time across folders. All three numeric
        /// fields must parse, or that copy is skipped.
        /// </summary>
        public static WakeAck ReadAck()
        {
            WakeAck newest = null;
            foreach (string dir in Dirs)
            {
                try
                {
                    string path = Path.Combine(dir, AckFile);
                    if (!File.Exists(path)) continue;
                    string[] parts = File.ReadAllText(path).Trim().Split('|');
                    long requestTicks, seenTicks, fastUntilTicks;
                    if (parts.Length < 4 || parts[0] != "FF-ACK" || !long.TryParse(parts[1], out requestTicks)
                        || !long.TryParse(parts[2], out seenTicks) || !long.TryParse(parts[3], out fastUntilTicks))
                        continue;
                    if (newest == null || seenTicks > newest.SeenTicks)
                    {
                        newest = new WakeAck();
                        newest.RequestTicks = requestTicks;
                        newest.SeenTicks = seenTicks;
                        newest.FastUntilTicks = fastUntilTicks;
                    }
                }
                catch (Exception) { }
            }
            return newest;
        }

        /// <summary>
        /// SHA-256 over the ASCII bytes of the text. The heartbeat code uses it both to derive a
        /// mask and to make a check value.
        /// </summary>
        private static byte[] BeatHash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.ASCII.GetBytes(text));
            }
        }

        /// <summary>
        /// Heartbeat text is 20 hex characters. The first 16 are the ticks XORed with the first
        /// eight hash bytes of k1|mac. The last four are the first two hash bytes of c1|hex|mac.
        /// Mask and check both depend on the MAC, so a heartbeat written with one MAC fails the
        /// check under another MAC, barring a chance match of the two check bytes.
        /// </summary>
        private static string BeatEncode(long ticks, string mac)
        {
            long mask = BitConverter.ToInt64(BeatHash("k1|" + mac), 0);
            string hex = (ticks ^ mask).ToString("x16");
            byte[] check = BeatHash("c1|" + hex + "|" + mac);
            return hex + check[0].ToString("x2") + check[1].ToString("x2");
        }

        /// <summary>
        /// Reverses BeatEncode. It rejects text that is not exactly 20 characters after trimming,
        /// or whose last four characters differ from the recomputed check, and then unmasks the
        /// first 16 hex digits.
        /// </summary>
        private static bool BeatDecode(string text, string mac, out long ticks)
        {
            ticks = 0;
            text = (text ?? "").Trim();
            if (text.Length != 20) return false;
            string hex = text.Substring(0, 16);
            byte[] check = BeatHash("c1|" + hex + "|" + mac);
            if (text.Substring(16) != check[0].ToString("x2") + check[1].ToString("x2")) return false;
            long masked;
            // With HexNumber, 16 digits whose top bit is set parse as a negative long. This
            // matches how ToString("x16") wrote a negative XOR result, so the value round-trips.
            if (!long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out masked)) return false;
            ticks = masked ^ BitConverter.ToInt64(BeatHash("k1|" + mac), 0);
            return true;
        }

        /// <summary>
        /// Writes at most one heartbeat per 50 seconds in this process. CheckWake calls it every 20
        /// seconds, so writes happen on the first tick and then on every third tick, 60 seconds
        /// apart.
        /// </summary>
        public static void Beat()
        {
            DateTime now = DateTime.UtcNow;
            if (now - _lastBeat < TimeSpan.FromSeconds(50)) return;
            string mac = FfLicense.ProcessorMac();
            // Without a MAC nothing is written and _lastBeat is left unchanged, so the next call
            // tries again.
            if (string.IsNullOrEmpty(mac)) return;
            _lastBeat = now;
            string line = BeatEncode(now.Ticks, mac);
            foreach (string dir in BeatDirs)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, BeatFile), line, Encoding.ASCII);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Returns true as soon as any heartbeat folder holds a heartbeat that decodes with this
        /// processor's MAC, is no older than maxAge, and lies no more than five minutes ahead of
        /// now.
        /// </summary>
        public static bool ManagerAlive(TimeSpan maxAge)
        {
            DateTime now = DateTime.UtcNow;
            string mac = FfLicense.ProcessorMac();
            if (string.IsNullOrEmpty(mac)) return false;
            foreach (string dir in BeatDirs)
            {
                try
                {
                    string path = Path.Combine(dir, BeatFile);
                    if (!File.Exists(path)) continue;
                    long ticks;
                    if (!BeatDecode(File.ReadAllText(path), mac, out ticks)) continue;
                    // Keeps the DateTime constructor below from throwing on a decoded value
                    // outside the range DateTime can hold; negative values are rejected too.
                    if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) continue;
                    DateTime seen = new DateTime(ticks, DateTimeKind.Utc);
                    // A stamp up to five minutes in the future still counts as alive; one further
                    // ahead does not.
                    if (seen <= now.AddMinutes(5) && now - seen <= maxAge) return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>
        /// A null input becomes the word driver. Otherwise pipes, CR and LF become spaces and the
        /// result is trimmed, so free text cannot add fields or lines to a note.
        /// </summary>
        private static string Clean(string s)
        {
            if (s == null) return "driver";
            return s.Replace("|", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
