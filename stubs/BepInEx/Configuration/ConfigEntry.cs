// Stand-in for the host (BepInEx 5): one bound setting of a config file.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// This stub checks nothing; BepInEx 5 throws ArgumentNullException for a null file,
        /// definition or type, and ArgumentException when the acceptable values' ValueType is not
        /// assignable to SettingType.
        /// </summary>
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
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

        // Text that the type cannot hold leaves the value as it is.
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Logging.Logger.CreateLogSource("BepInEx").LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value); }
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        // Saves first (when the file saves on every set), then raises SettingChanged.
        protected void OnSettingChanged(object sender)
        {
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            RaiseChanged(sender);
        }

        private protected abstract void RaiseChanged(object sender);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        // Clamped; a write that changes nothing raises nothing.
        public T Value
        {
            get => value;
            set
            {
                value = ClampValue(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private protected override void RaiseChanged(object sender)
        {
            // One failing handler does not stop the others.
            foreach (EventHandler h in SettingChanged?.GetInvocationList() ?? new Delegate[0])
            {
                try { h(sender, EventArgs.Empty); }
                catch (Exception e) { Logging.Logger.CreateLogSource("BepInEx").LogError(e); }
            }
        }
    }
}
