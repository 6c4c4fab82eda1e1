using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
    /// <summary>
    ///     Base class for all SyncedConfigEntry objects
    /// </summary>
    [PublicAPI]
    internal abstract class OwnConfigEntryBase
    {
        /// <summary>
        ///     Contains the actual config entry in the source of the custom file
        /// </summary>
        public abstract ConfigEntryBase BaseConfig { get; }

        /// <summary>
        ///     Local copy of the value from BaseConfig for restoring to 'normal' when sync is disabled again
        /// </summary>
        public object LocalBaseValue;

        /// <summary>
        ///     Is the config entry synchronized with all other mods?
        /// </summary>
        public bool SynchronizedConfig = true;
    }
}
