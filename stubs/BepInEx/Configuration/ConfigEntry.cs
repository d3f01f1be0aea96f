// Stand-in for the BepInEx mod loader: a plain stand-in so the mod's code runs; not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract partial class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        // A value that does not read is warned of and ignored, as at the file read.
        public void SetSerializedValue(string value)
        {
            if (ConfigFile.TryParse(Definition, value, SettingType, out var read))
                BoxedValue = read;
        }

        protected T ClampValue<T>(T value)
        {
            var range = Description.AcceptableValues;
            return range != null ? (T)range.Clamp(value) : value;
        }

        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (var line in Description.Description.Split('\n'))
                    text.AppendLine("## " + line.TrimEnd('\r'));
            }
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine(("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).TrimEnd());
            if (Description.AcceptableValues != null)
                text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        // Kept to its acceptable range; a change raises this entry's and the file's SettingChanged.
        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;
                _value = value;
                // Here the entry's own handlers run first, with empty arguments, and the file is
                // saved afterwards; in BepInEx the file saves first, and the entry's event is
                // raised from the file's event with SettingChangedEventArgs.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        // The value read from the file at Bind: not a change.
        internal void SetWithoutEvent(T value)
        {
            _value = ClampValue(value);
        }
    }
}
