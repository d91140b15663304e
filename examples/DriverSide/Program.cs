// A short example of another CyteVo driver's side of CyteVo.Licensing: it notes its presence,
// asks the License Manager for fast checking, waits for the acknowledgement and asks whether the
// manager runs.
// Usage: DriverSide <product> <licensed|trial> <version> [status ...]
using System;
using System.Threading;
using CyteVo.Licensing;

namespace DriverSide
{
    internal static class Program
    {
        private const string Name = "DriverSide example";

        private static int Main(string[] args)
        {
            int product;
            if (args.Length < 3 || !int.TryParse(args[0], out product))
            {
                Console.Error.WriteLine("usage: DriverSide <product> <licensed|trial> <version> [status ...]");
                return 2;
            }
            bool licensed = args[1] == "licensed";
            string status = string.Join(" ", args, 3, args.Length - 3);
            FfWake.Present(product, licensed, args[2], status);
            Console.WriteLine("Presence note written: product " + product + ", " + (licensed ? "licensed" : "trial") + ", version " + args[2]);

            string[] results = FfWake.Request(Name);
            for (int i = 0; i < results.Length; i++) Console.WriteLine("Fast-check request in " + FfWake.Dirs[i] + ": " + results[i]);
            WakeRequest asked = FfWake.ReadRequest();

            // The manager looks for requests every 20 seconds; its acknowledgement echoes the
            // request's time.
            WakeAck ack = null;
            DateTime end = DateTime.UtcNow.AddMinutes(1);
            while (ack == null && asked != null && DateTime.UtcNow < end)
            {
                WakeAck a = FfWake.ReadAck();
                if (a != null && a.RequestTicks == asked.Ticks) ack = a;
                else Thread.Sleep(1000);
            }
            if (ack != null)
                Console.WriteLine("Acknowledged: fast checking until " + new DateTime(ack.FastUntilTicks, DateTimeKind.Utc).ToLocalTime().ToString("MMM d, h:mm tt"));
            else Console.WriteLine("No acknowledgement came within a minute");

            Console.WriteLine("Manager alive: " + (FfWake.ManagerAlive(TimeSpan.FromMinutes(3)) ? "yes" : "no"));
            return 0;
        }
    }
}
