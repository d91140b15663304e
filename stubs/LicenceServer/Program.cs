// Stand-in for CyteVo's licence server, which can't be had here. It speaks the protocol in
// README.md over HTTPS on localhost. As a licence server stand-in it always refuses: every
// Processor ID is answered "registered=no", with no keys. Reports are kept, one file each.
// Usage: LicenceServer [port] [folder]; the folder holds localhost.crt and localhost.key (made by
// the scripts with openssl) and reports/.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace LicenceServer
{
    internal static class Program
    {
        private static readonly object ReportLock = new object();

        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8443;
            string folder = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
            string reports = Path.Combine(folder, "reports");
            Directory.CreateDirectory(reports);
            X509Certificate2 cert = X509Certificate2.CreateFromPemFile(Path.Combine(folder, "localhost.crt"), Path.Combine(folder, "localhost.key"));

            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, l => l.UseHttps(cert)));
            WebApplication app = builder.Build();

            app.MapPost("/check", (HttpRequest req) =>
            {
                IFormCollection f = req.Form;
                Console.WriteLine("check: id " + f["id"] + ", blocked " + f["blocked"]);
                foreach (string line in f["drivers"].ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    Console.WriteLine("  driver " + line);
                return Results.Text("registered=no\n");
            });

            app.MapPost("/report", (HttpRequest req) =>
            {
                IFormCollection f = req.Form;
                int number;
                lock (ReportLock)
                {
                    number = Directory.GetFiles(reports).Length + 1;
                    File.WriteAllText(Path.Combine(reports, number + ".txt"), f["text"]);
                }
                Console.WriteLine("report " + number + " from " + f["id"] + ": " + f["summary"]);
                return Results.Text("report=" + number + "\n");
            });

            Console.WriteLine("licence server stand-in on https://localhost:" + port + ", reports in " + reports);
            app.Run();
        }
    }
}
