namespace PRILERO.Core.Policy
{
    /// <summary>A bundled category, in the catalog's own order.</summary>
    public sealed class CategoryDefinition
    {
        public string Id { get; }
        public string DisplayName { get; }

        /// <summary>
        /// Stores id and display name as given, unchecked; only this assembly can construct one.
        /// </summary>
        internal CategoryDefinition(string id, string displayName) {
            this.Id = id;
            this.DisplayName = displayName;
        }
    }
}
