using System;
using System.Collections.Generic;
using System.IO;

namespace CyteVo.Licensing
{
    // Each driver's own problem log: lg/<product>.dat in the licence folders, one entry a line.
    public static class FfLog
    {
        private const string LogFolder = "lg";

        /// <summary>
        /// The last maxLines lines of each driver's log, by product. A product's log is read from
        /// the first folder in FfWake.Dirs that holds it.
        /// </summary>
        public static Dictionary<int, List<string>> ReadAll(int maxLines)
        {
            SortedDictionary<int, List<string>> found = new SortedDictionary<int, List<string>>();
            foreach (string dir in FfWake.Dirs)
            {
                try
                {
                    string folder = Path.Combine(dir, LogFolder);
                    if (!Directory.Exists(folder)) continue;
                    foreach (string file in Directory.GetFiles(folder, "*.dat"))
                    {
                        try
                        {
                            int product;
                            if (!int.TryParse(Path.GetFileNameWithoutExtension(file), out product) || found.ContainsKey(product)) continue;
                            string[] lines = File.ReadAllLines(file);
                            List<string> last = new List<string>();
                            for (int i = Math.Max(0, lines.Length - maxLines); i < lines.Length; i++) last.Add(lines[i]);
                            found[product] = last;
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }
            return new Dictionary<int, List<string>>(found);
        }
    }
}
