// Small working replacement of BepInEx for this project: bound settings and the limits
// (ranges, lists) a setting's value is kept within.
using System;
using System.Collections.Generic;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            var acceptable = Description.AcceptableValues;
            if (acceptable != null && acceptable.ValueType != settingType)
                throw new ArgumentException("Acceptable values of " + definition + " are " + acceptable.ValueType.Name +
                                            ", but the setting is " + settingType.Name + ".", nameof(configDescription));
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Text that does not parse is logged and ignored; the current value stays.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try { parsed = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of " + Definition + " could not be parsed and is ignored: " + e.Message);
                return;
            }
            BoxedValue = parsed;
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        /// <summary>Sets the value without change notification (used while the file binds it).</summary>
        internal abstract void Load(object value);

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            value = ClampValue(defaultValue);
        }

        /// <summary>Raised after Value changed (before the file's SettingChanged).</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                var clamped = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
                this.value = clamped;
                // This stub raises the entry's event first with EventArgs.Empty, then the file's.
                // BepInEx forwards the file's SettingChanged to the entry, so there the file's
                // handlers run first and the entry receives SettingChangedEventArgs.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void Load(object loaded) => value = ClampValue((T)loaded);
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The text after "# " on the line Save writes under the setting's description.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is greater than maxValue.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (MinValue.CompareTo(v) > 0) return MinValue; // NaN compares below everything: it clamps to MinValue
            if (MaxValue.CompareTo(v) < 0) return MaxValue;
            return v;
        }

        public override bool IsValid(object value) =>
            value is T v && MinValue.CompareTo(v) <= 0 && MaxValue.CompareTo(v) >= 0;

        public override string ToDescriptionString() =>
            "Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) +
            " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed.", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => EqualityComparer<T>.Default.Equals(x, v));

        public override string ToDescriptionString() =>
            "Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
    }
}
