using JetBrains.Annotations;

namespace ServerSync
{
    /// <summary>
    ///     A synced config.
    /// </summary>
    [PublicAPI]
    internal abstract class OwnConfigEntryBase
    {
        /// <summary>
        ///     Synchronized config value.
        /// </summary>
        public bool SynchronizedConfig = true;

        /// <summary>
        ///     Local config value, when it is not synchronized.
        /// </summary>
        public object LocalBaseValue;

        /// <summary>
        ///     Gets the configuration entry for the host.
        /// </summary>
        public abstract BepInEx.Configuration.ConfigEntryBase BaseConfig { get; }
    }

    /// <summary>
    /// An entry to the synchronized config.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [PublicAPI]
    internal class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        /// <summary>
        ///     Gets the configuration entry.
        /// </summary>
        public readonly BepInEx.Configuration.ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(BepInEx.Configuration.ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

        public override BepInEx.Configuration.ConfigEntryBase BaseConfig => SourceConfig;

        /// <summary>
        /// Gets or sets the value of this config.
        /// </summary>
        public T Value
        {
            get => SourceConfig.Value;
            set => SourceConfig.Value = value;
        }

        /// <summary>
        /// A non-null LocalBaseValue is replaced and Value is left untouched. The config entry
        /// itself is written only when no local value is stored.
        /// </summary>
        public void AssignLocalValue(T value)
        {
            bool assignLocal = LocalBaseValue == null;

            if (assignLocal)
            {
                Value = value;
            }
            else
            {
                LocalBaseValue = value;
            }
        }
    }

    /// <summary>
    /// Represents a SyncedValue which can be used to transmit arbitrary values.
    /// </summary>
    /// <typeparam name="T">The type of the value.</typeparam>
    [PublicAPI]
    internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        /// <summary>
        /// Get or set the value, returns the locally synced config of the player.
        /// </summary>
        public T Value
        {
            // Throws InvalidCastException if BoxedValue is not a T. For a non-nullable value type
            // T, a null BoxedValue throws NullReferenceException.
            get => (T)BoxedValue;
            set => BoxedValue = value;
        }

        /// <summary>
        /// Creates an CustomSyncedValue object.
        /// </summary>
        /// <param name="configSync">The ConfigSync instance this entry belongs to.</param>
        /// <param name="identifier">The name/identifier of the CustomSyncedValue.</param>
        /// <param name="value">The initial value.</param>
        /// <param name="priority">The sync priority. Lower priority values will get synced first.</param>
        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(configSync, identifier, typeof(T), priority) => Value = value;

        public void AssignLocalValue(T value)
        {
            // When localIsOwner is set the value goes straight to Value. Otherwise it is kept in
            // LocalBaseValue and Value is left as it is.
            if(localIsOwner)
            {
                Value = value;
            } else
            {
                LocalBaseValue = value;
            }
        }
    }

    internal class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Read by name rather than referenced in code. False leaves the setting editable.
        /// </summary>
        [UsedImplicitly] public bool? ReadOnly = false;
    }
}
