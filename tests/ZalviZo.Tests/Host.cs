using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using CyteVo.Licensing;
using ZalviZo;

// The tests share the processor's licence folders, so none runs beside another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZalviZo.Tests
{
    // Joins the driver as Crestron Home does, on clean licence folders.
    internal static class Host
    {
        // The licence check address this machine offers (the stand-in's, where one runs).
        public static string Server
        {
            get { return Environment.GetEnvironmentVariable("LICENCE_SERVER") ?? "https://localhost:1"; }
        }

        public static void CleanFolders()
        {
            foreach (string dir in FfWake.Dirs)
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // A driver started on clean folders, its check address set to this machine's.
        public static DispatchingDeviceController Start()
        {
            CleanFolders();
            foreach (string dir in FfWake.Dirs)
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "ix_c3d5.dat"), Server);
            }
            return (DispatchingDeviceController)new EntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs());
        }

        // Setup's Apply of one item, as the host takes it; the errors it gives.
        public static List<string> Setup(DispatchingDeviceController c, string item, string value)
        {
            Dictionary<string, string> v = new Dictionary<string, string>();
            v[item] = value;
            return c.Root.Configuration.Apply(v);
        }

        public static string Page(DispatchingDeviceController c)
        {
            return (string)c.Properties()["extension:uiDefinition"];
        }

        public static bool WaitFor(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(250);
            }
            return true;
        }
    }
}
