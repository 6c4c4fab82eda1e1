using JetBrains.Annotations;

namespace ServerSync
{
    /// <summary>
    /// Read by name from outside, so the field name and the bool? type must stay.
    /// </summary>
    internal class ConfigurationManagerAttributes
    {
        /// <summary>
        ///     Set config editability
        /// </summary>
        [UsedImplicitly]
        public bool? ReadOnly = false;
    }
}
