// Stand-in for Crestron Home's driver SDK (Crestron.DeviceDrivers), which no registry serves:
// the value, definition and setup-definition types that the License Manager driver uses. They
// hold what they are given and no more.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Configuration.Fields;

namespace Crestron.DeviceDrivers.EntityModel
{
    // One value passed between the host and a driver.
    public struct DriverEntityValue
    {
        private readonly object _value;

        public DriverEntityValue(object value) { _value = value; }

        public T GetValue<T>() { return (T)_value; }

        public bool TryGetValue<T>(out T value)
        {
            if (_value is T) { value = (T)_value; return true; }
            value = default(T);
            return false;
        }

        public override string ToString() { return Convert.ToString(_value); }
    }

    public enum DriverEntityValueType { String, Boolean }

    public enum DriverEntityCommandResult { Completed, Failed }

    // Handed to command delegates; this host has no entity types to look up.
    public sealed class EntityTypeLookup { }

    public sealed class DriverEntityTypeDefinition
    {
        public readonly DriverEntityValueType Type;

        public DriverEntityTypeDefinition(DriverEntityValueType type) { Type = type; }
    }

    public sealed class DriverEntityLocalizedString
    {
        public readonly string Text;
        public readonly IDictionary<string, string> Translations;

        public DriverEntityLocalizedString() : this("", null) { }

        public DriverEntityLocalizedString(string text, IDictionary<string, string> translations)
        {
            Text = text;
            Translations = translations;
        }
    }

    public sealed class DriverEntityParameterDefinition
    {
        public readonly DriverEntityLocalizedString Label;
        public readonly DriverEntityTypeDefinition Type;
        public readonly bool Optional;

        public DriverEntityParameterDefinition(DriverEntityLocalizedString label, DriverEntityLocalizedString description,
            DriverEntityTypeDefinition type, object defaultValue, object minimum, object maximum, object choices,
            bool optional, bool isArray, object metadata)
        {
            Label = label;
            Type = type;
            Optional = optional;
        }
    }

    public sealed class DriverEntityCommandDefinition
    {
        public readonly IDictionary<string, DriverEntityParameterDefinition> Parameters;
        public readonly DriverEntityLocalizedString Label;

        public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters,
            DriverEntityTypeDefinition result, DriverEntityLocalizedString description, DriverEntityLocalizedString label)
        {
            Parameters = parameters;
            Label = label;
        }
    }

    public sealed class DriverEntityCommandMetadata
    {
        public readonly bool Visible;
        public readonly bool TakesValue;

        public DriverEntityCommandMetadata(bool visible, bool takesValue)
        {
            Visible = visible;
            TakesValue = takesValue;
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    // A command together with the object it runs on.
    public sealed class BoundItem<T>
    {
        public readonly object Instance;
        public readonly T Item;

        public BoundItem(object instance, T item)
        {
            Instance = instance;
            Item = item;
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Configuration
{
    // One step of a driver's setup definition.
    public sealed class ConfigurationStep
    {
        public string Id { get; set; }
        public List<ConfigurationField> Items { get; set; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Configuration.Fields
{
    // One item of a setup step.
    public sealed class ConfigurationField
    {
        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
        public bool ReadOnly { get; set; }
    }
}
