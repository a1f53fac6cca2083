// Stand-in for BepInEx.Configuration's ConfigEntry<T>: a bound setting whose changes are announced and saved.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            // Unlike BepInEx, which throws ArgumentException when the description's acceptable
            // values are for another type than the setting, this stub makes no such check and lets
            // a mismatch through to Clamp.
            Description = description ?? new ConfigDescription("");
        }

        protected object Clamp(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = (T)Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        // Loading from the file: takes the value without announcing it (nobody is bound to it yet).
        internal void Load(T value) => _value = (T)Clamp(value);
    }
}
