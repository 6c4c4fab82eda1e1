namespace PRILERO.Core.Catalog;

/// <summary>The kind of one captured catalog row.</summary>
public enum CatalogFactKind { Item, Recipe, Requirement, CraftInput, Drop, Definition, RegistrationOmitted }

/// <summary>Where a catalog capture stands: Dormant outside a session, FactsReady once a snapshot is built.</summary>
public enum CatalogState { Dormant, Pending, Capturing, Building, FactsReady, Failed }
