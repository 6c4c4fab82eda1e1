using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
    /// <summary>
    ///     Contains all settings and values for a specific config entry
    /// </summary>
    [PublicAPI]
    internal class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        /// <summary>
        ///     Contains the actual config entry in the source of the custom file
        /// </summary>
        public readonly ConfigEntry<T> SourceConfig;

        /// <inheritdoc cref="OwnConfigEntryBase.BaseConfig" />
        public override ConfigEntryBase BaseConfig => SourceConfig;

        /// <summary>
        ///     Cached value of the underlying config
        /// </summary>
        public T Value
        {
            // Reads and writes go straight to the BepInEx entry, so setting Value runs the entry's
            // normal change handling.
            get => SourceConfig.Value;
            set => SourceConfig.Value = value;
        }

        /// <summary>
        ///     Assign a specific value to the local base value (to use when receiving changes from server)
        /// </summary>
        public void AssignLocalValue(T value)
        {
            // While LocalBaseValue is null the value is written through to the config. Once it is
            // set, only the stashed copy changes and the live value stays as it is.
            if (LocalBaseValue == null)
                Value = value;
            else
                LocalBaseValue = value;
        }

        /// <summary>
        ///     Constructor for an config entry
        /// </summary>
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            SourceConfig = sourceConfig;
        }
    }
}
