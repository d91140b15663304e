// Stand-in for Crestron Home's driver SDK (Crestron.DeviceDrivers.SDK), which no registry serves:
// the host's plain part of loading a driver, reading its properties, running its commands and
// applying its setup, no more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Configuration;
using Crestron.DeviceDrivers.EntityModel.Configuration.Fields;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.DeviceDrivers.SDK.EntityModel.Configuration;
using Crestron.DeviceDrivers.SDK.Logging;

namespace Crestron.DeviceDrivers.SDK
{
    public interface IComponentLogger
    {
        void Log(string message);
    }

    // The host creates a driver through its assembly's subclass of this.
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    public abstract class DriverController { }

    public sealed class DriverControllerCreationArgs
    {
        public readonly IComponentLogger Logger = new ConsoleLogger();
    }

    public sealed class DriverImplementationResources
    {
        public List<ConfigurationStep> Steps = new List<ConfigurationStep>();

        // Reads the setup definition, setup.json, embedded in the driver's assembly.
        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type driverType)
        {
            DriverImplementationResources r = new DriverImplementationResources();
            using (Stream s = driverType.Assembly.GetManifestResourceStream("setup.json"))
            {
                if (s == null) return r;
                JsonSerializerOptions o = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                o.Converters.Add(new JsonStringEnumConverter());
                r.Steps = JsonSerializer.Deserialize<Dictionary<string, List<ConfigurationStep>>>(s, o)["steps"];
            }
            return r;
        }
    }

    public sealed class DispatchingDeviceController : DriverController
    {
        public readonly ConfigurableDriverEntity Root;

        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args, object children)
        {
            Root = root;
        }

        // What the page reads: each [EntityProperty] id and its value.
        public Dictionary<string, object> Properties()
        {
            Dictionary<string, object> props = new Dictionary<string, object>();
            foreach (PropertyInfo p in Root.Entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                EntityPropertyAttribute a = p.GetCustomAttribute<EntityPropertyAttribute>();
                if (a != null) props[a.Id] = p.GetValue(Root.Entity);
            }
            return props;
        }

        // Runs a driver command; null when the driver has no command of that id.
        public DriverEntityCommandResult? Command(string id, string value)
        {
            BoundItem<CommandInstance> c = Root.Entity.GetCommand(id);
            if (c == null) return null;
            Dictionary<string, DriverEntityValue> args = new Dictionary<string, DriverEntityValue>();
            if (value != null) args["value"] = new DriverEntityValue(value);
            DriverEntityCommandResult result = DriverEntityCommandResult.Failed;
            c.Item.Execute(c.Instance, args, delegate(DriverEntityCommandResult r) { result = r; });
            return result;
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.Logging
{
    // The host's log, on standard error.
    internal sealed class ConsoleLogger : IComponentLogger
    {
        public void Log(string message) { Console.Error.WriteLine("host log: " + message); }
    }
}

namespace Crestron.DeviceDrivers.SDK.Security
{
    // The driver imports this namespace; the host has nothing of it to offer.
    internal static class Placeholder { }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Configuration
{
    // A driver's root entity together with its setup, as the host holds them.
    public sealed class ConfigurableDriverEntity
    {
        public readonly string ControllerId;
        public readonly ReflectedAttributeDriverEntity Entity;
        public readonly DataDrivenConfigurationController Configuration;

        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController configuration)
        {
            ControllerId = controllerId;
            Entity = entity;
            Configuration = configuration;
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public abstract class ReflectedAttributeDriverEntity
    {
        private readonly Dictionary<string, BoundItem<CommandInstance>> _commands = new Dictionary<string, BoundItem<CommandInstance>>();

        protected ReflectedAttributeDriverEntity(string controllerId) { ControllerId = controllerId; }

        public string ControllerId { get; private set; }

        // The host listens here for the driver's property changes.
        public event Action<string, DriverEntityValue> PropertyChanged;

        protected void AddCommand(object instance, string id, CommandInstance command)
        {
            lock (_commands) { _commands[id] = new BoundItem<CommandInstance>(instance, command); }
        }

        public BoundItem<CommandInstance> GetCommand(string id)
        {
            BoundItem<CommandInstance> c;
            lock (_commands) { return _commands.TryGetValue(id, out c) ? c : null; }
        }

        protected void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            Action<string, DriverEntityValue> h = PropertyChanged;
            if (h != null) h(id, value);
        }
    }

    public abstract class CommandInstance
    {
        public abstract void Execute(object instance, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> resultCallback);
    }

    public sealed class DelegateCommandInstance : CommandInstance
    {
        public delegate void Handler(string commandId, object instance, IDictionary<string, DriverEntityValue> args,
            EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback);

        public readonly string Id;
        public readonly DriverEntityCommandDefinition Definition;
        public readonly DriverEntityCommandMetadata Metadata;
        private readonly Handler _handler;

        public DelegateCommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata,
            Handler handler, string[] tags)
        {
            Id = id;
            Definition = definition;
            Metadata = metadata;
            _handler = handler;
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> resultCallback)
        {
            _handler(Id, instance, args, null, resultCallback);
        }
    }

    // Runs a page button's action "command:<id>" as the driver's command <id>.
    public sealed class ExtensionDoCommandExecutor : CommandInstance
    {
        private readonly Func<string, BoundItem<CommandInstance>> _lookup;
        private readonly IComponentLogger _logger;

        public ExtensionDoCommandExecutor(Func<string, BoundItem<CommandInstance>> lookup, IComponentLogger logger)
        {
            _lookup = lookup;
            _logger = logger;
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> resultCallback)
        {
            DriverEntityValue v;
            string action = "";
            if (args != null && args.TryGetValue("value", out v)) v.TryGetValue<string>(out action);
            BoundItem<CommandInstance> target = (action != null && action.StartsWith("command:")) ? _lookup(action.Substring(8)) : null;
            if (target != null)
            {
                target.Item.Execute(target.Instance, new Dictionary<string, DriverEntityValue>(), resultCallback);
                return;
            }
            if (_logger != null) _logger.Log("no command for the page action '" + action + "'");
            if (resultCallback != null) resultCallback(DriverEntityCommandResult.Failed);
        }
    }

    public sealed class ConfigurationItemErrors
    {
        public readonly IDictionary<string, string> ItemErrors;
        public readonly string Message;

        public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string message)
        {
            ItemErrors = itemErrors;
            Message = message;
        }
    }

    public sealed class DataDrivenConfigurationControllerArgs
    {
        public List<ConfigurationStep> Steps;
        public IComponentLogger Logger;

        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args,
            DriverImplementationResources resources, string controllerId)
        {
            DataDrivenConfigurationControllerArgs a = new DataDrivenConfigurationControllerArgs();
            a.Steps = resources.Steps;
            a.Logger = args.Logger;
            return a;
        }
    }

    // Setup as the host runs it: the steps of the definition, the values it shows, Apply and Clear.
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Apply, Reset }

        public readonly List<ConfigurationStep> Steps;
        private readonly Dictionary<string, DriverEntityValue?> _values = new Dictionary<string, DriverEntityValue?>();

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args) { Steps = args.Steps; }

        protected abstract ConfigurationItemErrors ApplyValues(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values);

        // The driver updates the values that setup shows.
        public void NotifyValuesChanged(IDictionary<string, DriverEntityValue?> values)
        {
            lock (_values) { foreach (KeyValuePair<string, DriverEntityValue?> kv in values) _values[kv.Key] = kv.Value; }
        }

        public DriverEntityValue? Value(string item)
        {
            DriverEntityValue? v;
            lock (_values) { return _values.TryGetValue(item, out v) ? v : null; }
        }

        // Setup's Apply: the entered texts typed as the definition says, one call a step. An
        // unknown or read-only item, or an on/off item given another word, refuses the whole lot.
        public List<string> Apply(IDictionary<string, string> entered)
        {
            List<string> errors = new List<string>();
            Dictionary<string, ConfigurationField> fields = new Dictionary<string, ConfigurationField>();
            foreach (ConfigurationStep step in Steps)
                foreach (ConfigurationField f in step.Items) fields[f.Id] = f;
            foreach (KeyValuePair<string, string> kv in entered)
            {
                ConfigurationField f;
                if (!fields.TryGetValue(kv.Key, out f)) errors.Add(kv.Key + ": no such item in setup");
                else if (f.ReadOnly) errors.Add(kv.Key + ": read-only");
                else if (f.Type == DriverEntityValueType.Boolean && OnOff(kv.Value) == null) errors.Add(kv.Key + ": give on or off");
            }
            if (errors.Count > 0) return errors;
            foreach (ConfigurationStep step in Steps)
            {
                Dictionary<string, DriverEntityValue?> typed = new Dictionary<string, DriverEntityValue?>();
                foreach (ConfigurationField f in step.Items)
                {
                    string text;
                    if (!entered.TryGetValue(f.Id, out text)) continue;
                    typed[f.Id] = f.Type == DriverEntityValueType.Boolean ? new DriverEntityValue(OnOff(text).Value) : new DriverEntityValue(text);
                }
                if (typed.Count == 0) continue;
                NotifyValuesChanged(typed);
                ConfigurationItemErrors e = ApplyValues(ApplyConfigurationAction.Apply, step.Id, typed);
                if (e != null) errors.Add(e.Message);
            }
            return errors;
        }

        // Setup's Clear: empties the items that can be typed into, one call a step.
        public List<string> Reset()
        {
            List<string> errors = new List<string>();
            foreach (ConfigurationStep step in Steps)
            {
                lock (_values) { foreach (ConfigurationField f in step.Items) if (!f.ReadOnly) _values.Remove(f.Id); }
                ConfigurationItemErrors e = ApplyValues(ApplyConfigurationAction.Reset, step.Id, null);
                if (e != null) errors.Add(e.Message);
            }
            return errors;
        }

        private static bool? OnOff(string text)
        {
            string t = (text ?? "").Trim().ToLowerInvariant();
            if (t == "on" || t == "true" || t == "1") return true;
            if (t == "off" || t == "false" || t == "0") return false;
            return null;
        }
    }

    public sealed class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
            Delegate validate, Delegate prepare) : base(args)
        {
            _apply = apply;
        }

        protected override ConfigurationItemErrors ApplyValues(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            return _apply(action, stepId, values);
        }
    }
}
