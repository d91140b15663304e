// Stand-in for Crestron Home, the host program that loads a driver: loads the driver DLL named on
// the command line, creates its controller and answers commands read from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Configuration;
using Crestron.DeviceDrivers.EntityModel.Configuration.Fields;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace CrestronHome
{
    internal static class Program
    {
        private const string Help = "commands: ui | settings | setup Item=value ... | clear | press <action> | command <id> [value] | help | quit";

        private static int Main(string[] args)
        {
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: CrestronHome <driver.dll>");
                return 2;
            }
            DispatchingDeviceController host = Load(Path.GetFullPath(args[0]));
            if (host == null) return 1;
            host.Root.Entity.PropertyChanged += delegate(string id, DriverEntityValue v)
            {
                string text = v.ToString();
                Console.WriteLine("changed: " + id + (text.Length <= 120 ? " = " + text : ""));
            };
            Console.WriteLine("driver loaded: " + args[0]);
            Console.WriteLine(Help);
            while (true)
            {
                if (!Console.IsInputRedirected) Console.Write("> ");
                string line = Console.ReadLine();
                if (line == null) return 0;
                line = line.Trim();
                if (line == "quit") return 0;
                if (line.Length == 0) continue;
                try { Answer(host, line); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
        }

        private static DispatchingDeviceController Load(string dll)
        {
            foreach (Type t in Assembly.LoadFrom(dll).GetTypes())
            {
                if (t.IsAbstract || !typeof(DriverAssemblyEntryPoint).IsAssignableFrom(t)) continue;
                DriverAssemblyEntryPoint entry = (DriverAssemblyEntryPoint)Activator.CreateInstance(t);
                return (DispatchingDeviceController)entry.CreateDriverControllerInstance(new DriverControllerCreationArgs());
            }
            Console.Error.WriteLine("no driver entry point in " + dll);
            return null;
        }

        private static void Answer(DispatchingDeviceController host, string line)
        {
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            DataDrivenConfigurationController setup = host.Root.Configuration;
            if (verb == "help") Console.WriteLine(Help);
            else if (verb == "ui")
            {
                foreach (KeyValuePair<string, object> p in host.Properties()) Console.WriteLine(p.Key + " = " + p.Value);
            }
            else if (verb == "settings")
            {
                foreach (ConfigurationStep step in setup.Steps)
                {
                    Console.WriteLine("[" + step.Id + "]");
                    foreach (ConfigurationField f in step.Items)
                        Console.WriteLine("  " + f.Id + " (" + (f.Type == DriverEntityValueType.Boolean ? "on/off" : "text")
                            + (f.ReadOnly ? ", read-only" : "") + ") = " + setup.Value(f.Id));
                }
            }
            else if (verb == "setup" || verb == "clear")
            {
                List<string> errors = verb == "clear" ? setup.Reset() : setup.Apply(Entered(rest));
                if (errors.Count == 0) Console.WriteLine(verb == "clear" ? "cleared" : "saved");
                foreach (string e in errors) Console.WriteLine("error: " + e);
            }
            else if (verb == "press" || verb == "command")
            {
                int sp2 = rest.IndexOf(' ');
                string id = verb == "press" ? "extension:doCommand" : (sp2 < 0 ? rest : rest.Substring(0, sp2));
                string value = verb == "press" ? rest : (sp2 < 0 ? null : rest.Substring(sp2 + 1).Trim());
                DriverEntityCommandResult? r = host.Command(id, value);
                Console.WriteLine(r == null ? "no such command: " + id : r.ToString());
            }
            else Console.WriteLine("unknown command '" + verb + "'; " + Help);
        }

        // "A=1 B=two words" gives A and B; a word without '=' belongs to the value before it.
        private static Dictionary<string, string> Entered(string text)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            string last = null;
            foreach (string word in text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = word.IndexOf('=');
                if (eq > 0) { last = word.Substring(0, eq); values[last] = word.Substring(eq + 1); }
                else if (last != null) values[last] += " " + word;
                else throw new Exception("give Item=value");
            }
            return values;
        }
    }
}
