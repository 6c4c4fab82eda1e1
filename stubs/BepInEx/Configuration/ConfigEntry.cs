// Stand-in for BepInEx's config entries (ConfigDefinition, ConfigDescription, AcceptableValueBase,
// AcceptableValueRange<T>, ConfigEntryBase, ConfigEntry<T>), written from the plug-in's calls.
using System.Runtime.CompilerServices;

namespace BepInEx.Configuration
{
    /// <summary>Where a setting lives in the file: its section and key.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition? other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object? obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>What a setting means (written above it in the file), the values it may take, and tags for other tools.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
        public object[] Tags { get; }

        internal static readonly ConfigDescription Empty = new("");
    }

    /// <summary>A rule on the values a setting may take.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }

        /// <summary>The nearest value the rule allows.</summary>
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line written above the setting in the file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Values from MinValue to MaxValue, both included.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("The maximum is below the minimum.", nameof(maxValue));
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    /// <summary>One setting of a config file, whatever its type.</summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription? description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        /// <summary>The current value, boxed.</summary>
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as written to the file. Kept out of line so a Harmony prefix on it takes effect.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from its file form; a value that does not read as the setting's type is reported and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        /// <summary>The value the description's rule allows nearest to the given one.</summary>
        internal T ClampValue<T>(T value)
            => Description.AcceptableValues is { } rule ? (T)rule.Clamp(value!) : value;

        /// <summary>Writes the entry with its comments, as in the file.</summary>
        internal void WriteDescription(TextWriter writer)
        {
            foreach (string line in Description.Description.Split('\n'))
                if (line.Trim().Length != 0) writer.WriteLine("## " + line.TrimEnd('\r'));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    /// <summary>A setting of type T.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription? description)
            : base(configFile, definition, typeof(T), defaultValue!, description)
        {
            typedValue = ClampValue(defaultValue);
        }

        /// <summary>Raised after Value changed (set in code or read from the file).</summary>
        public event EventHandler? SettingChanged;

        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed();
            }
        }

        public override object BoxedValue
        {
            get => typedValue!;
            set => Value = (T)value;
        }
    }
}
