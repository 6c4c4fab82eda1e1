using JetBrains.Annotations;

namespace ServerSync
{
    /// <summary>
    ///     Contains a specific value and priority
    ///     - This object can be used to sync arbitrary values from server to client
    /// </summary>
    [PublicAPI]
    internal sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        /// <summary>
        ///     The value of this synced value
        /// </summary>
        public T Value
        {
            // Throws if BoxedValue holds another type, or holds null when T is a value type.
            get => (T)BoxedValue;
            set => BoxedValue = value;
        }
        
        /// <summary>
        ///     Constructor for a custom synced value
        /// </summary>
        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) : base(configSync, identifier, typeof(T), priority)
        {
            Value = value;
        }

        /// <summary>
        ///     Assign a specific value to the local base value (to use when receiving changes from server)
        /// </summary>
        public void AssignLocalValue(T value)
        {
            // When localIsOwner the live value changes. Otherwise only LocalBaseValue is updated
            // and Value keeps what it holds.
            if (localIsOwner)
                Value = value;
            else
                LocalBaseValue = value;
        }
    }
}
