// Stands in for BepInEx's ConfigEntryBase and ConfigEntry<T>: one setting of a config file and its live value.
using System;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        /// <summary>The file this setting belongs to.</summary>
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        /// <summary>Help text, limits and tags (never null: an entry bound without one gets an empty one).</summary>
        public ConfigDescription Description { get; internal set; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        /// <summary>The value as an object; setting it works like setting Value.</summary>
        public abstract object BoxedValue { get; set; }

        private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are for " + Description.AcceptableValues.ValueType.Name + ", not " + SettingType.Name);
            DefaultValue = defaultValue;
        }

        /// <summary>The value as the file writes it.</summary>
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Reads the value from its file text; text that does not read as the setting's type throws.</summary>
        public void SetSerializedValue(string value)
        {
            BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
        }

        /// <summary>The nearest value the acceptable values allow (the value itself when there are none).</summary>
        private protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        /// <summary>Tells the file (which may save) and then the entry's own listeners.</summary>
        private protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        /// <summary>Writes the comment lines that precede the setting in the file.</summary>
        internal void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
                    writer.WriteLine("## " + line);
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }

        internal abstract void RaiseOwnChanged(object sender, SettingChangedEventArgs args);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        /// <summary>Raised after the value changes (sender is the entry).</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        /// <summary>The live value. A new value is kept within the acceptable values; an equal one changes nothing.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void RaiseOwnChanged(object sender, SettingChangedEventArgs args) => SettingChanged?.Invoke(sender, args);

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }
}
