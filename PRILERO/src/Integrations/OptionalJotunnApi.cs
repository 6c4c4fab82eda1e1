/*
 * Finds, by reflection, a mod framework's item, piece and creature managers and uses them to
 * report which plugin GUID registered a given loaded prefab. Probe resolves each type by name and
 * checks each member's exact shape. If any check fails it returns Incompatible; otherwise it
 * builds an instance and returns a Detected capability. The owner lookups read a manager's static
 * Instance, call its getter with the name, and trust the result only when the entity's prefab is
 * the very object passed in. A recoverable failure during a lookup or a ReadDefinition read sets
 * Faulted. After that every lookup returns null and CaptureCapability reports Incompatible.
 */
using System;
using System.Reflection;
using PRILERO.Core.Classification;

namespace PRILERO.Integrations;

internal sealed class OptionalJotunnApi {
  internal const string Adapter = "jotunn";
  internal const string PluginGuid = "com.jotunn.jotunn";
  internal const string VerifiedVersion = "2.30.2";
  private readonly Manager items, pieces, creatures;
  private readonly PropertyInfo sourceMod, guid;
  internal bool Faulted { get; private set; }
  internal string Fault { get; private set; } = "";
  /// <summary>
  /// One array is reused for every Invoke, so no array is allocated per lookup; it is cleared after
  /// each call, on the failure path too, so no name stays referenced.
  /// </summary>
  private readonly object[] argument = new object[1];
  private OptionalJotunnApi(Manager items, Manager pieces, Manager creatures,
                            PropertyInfo sourceMod, PropertyInfo guid) {
    this.items = items; this.pieces = pieces; this.creatures = creatures;
    this.sourceMod = sourceMod; this.guid = guid;
  }

  internal static OptionalCapability Probe(string version, OptionalTypeResolver resolve,
                                           out OptionalJotunnApi api) {
    api = null;
    if (version is null || resolve is null) return OptionalCapability.Absent(Adapter);
    var types = resolve;
    try {
      var gameObject = Require(types, "UnityEngine.GameObject");
      var plugin = Require(types, "BepInEx.BepInPlugin");
      var custom = Require(types, "Jotunn.Entities.CustomEntity");
      // Each manager must be a singleton whose static Instance is typed as the manager itself,
      // with a public getter that takes one string and returns exactly the entity type, which must
      // derive from CustomEntity.
      Manager Bind(string managerName, string getter, string entityName, string prefab) {
        var manager = Require(types, managerName);
        var entity = Require(types, entityName);
        if (!entity.IsSubclassOf(custom))
          throw new MissingMemberException(entityName + " is not a CustomEntity");
        var instance = manager.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
        var get = manager.GetMethod(getter, BindingFlags.Instance | BindingFlags.Public,
                                    null, new[] { typeof(string) }, null);
        if (instance is null || instance.PropertyType != manager || instance.GetGetMethod() is null)
          throw new MissingMemberException(managerName + ".Instance");
        if (get is null || get.ReturnType != entity)
          throw new MissingMemberException(managerName + "." + getter);
        return new Manager { Instance = instance, Get = get,
                             Prefab = Property(entity, prefab, gameObject) };
      }
      // SourceMod and GUID are shared by all three managers because every entity type derives from
      // the checked CustomEntity.
      var source = Property(custom, "SourceMod", plugin);
      var identity = Property(plugin, "GUID", typeof(string));
      var items = Bind("Jotunn.Managers.ItemManager", "GetItem",
                       "Jotunn.Entities.CustomItem", "ItemPrefab");
      var pieces = Bind("Jotunn.Managers.PieceManager", "GetPiece",
                        "Jotunn.Entities.CustomPiece", "PiecePrefab");
      var creatures = Bind("Jotunn.Managers.CreatureManager", "GetCreature",
                           "Jotunn.Entities.CustomCreature", "Prefab");
      api = new OptionalJotunnApi(items, pieces, creatures, source, identity);
      return new OptionalCapability(Adapter, OptionalCapabilityState.Supported, version,
          "public ItemManager/PieceManager/CreatureManager lookup; " +
          "exact loaded prefab identity; prilero-optional-definitions-1");
    } catch (Exception error) when (OptionalFailure.Recoverable(error)) {
      return OptionalCapability.Incompatible(Adapter, version, "API shape: " + error.Message);
    }
  }

  internal string ItemOwner(string name, object loaded) => Owner(items, name, loaded);
  internal string PieceOwner(string name, object loaded) => Owner(pieces, name, loaded);
  internal string CreatureOwner(string name, object loaded) => Owner(creatures, name, loaded);
  /// <summary>
  /// check runs outside the try, so its exceptions propagate; if it leaves the adapter faulted,
  /// read is skipped entirely.
  /// </summary>
  internal void ReadDefinition(System.Action check, System.Action read) {
    check();
    if (Faulted) return;
    try { read(); } catch (Exception error) when (OptionalFailure.Recoverable(error)) { Disable(error); }
  }

  internal OptionalCapability CaptureCapability(OptionalCapability initial) {
    // Keeps the probed version but downgrades the capability once any read has faulted.
    if (!Faulted) return initial;
    return OptionalCapability.Incompatible(Adapter, initial.ObservedVersion,
      "faulted during capture: " + Fault);
  }

  private void Disable(Exception error) {
    Faulted = true;
    // Reflection Invoke wraps a thrown exception in TargetInvocationException, so the inner type
    // name is recorded when there is one.
    var inner = error is TargetInvocationException wrapped ? wrapped.InnerException : null;
    Fault = (inner ?? error).GetType().Name;
  }
  private string Owner(Manager manager, string name, object loaded) {
    // For example, a name whose entity holds a different prefab object than the one passed returns
    // null, so only the exact loaded instance gains an owner.
    if (Faulted || name is null || loaded is null) return null;
    try {
      var managerInstance = manager.Instance.GetValue(null);
      if (managerInstance is null) return null;
      argument[0] = name;
      var entity = manager.Get.Invoke(managerInstance, argument);
      argument[0] = null;
      if (entity is null || !ReferenceEquals(manager.Prefab.GetValue(entity), loaded)) return null;
      var source = sourceMod.GetValue(entity);
      return source is null ? null : guid.GetValue(source) as string;
    } catch (Exception error) when (OptionalFailure.Recoverable(error)) {
      argument[0] = null;
      Disable(error);
      return null;
    }
  }
  /// <summary>
  /// Shared with the Epic Loot probe; a null from the resolver becomes a MissingMemberException
  /// that the probes' recoverable filter turns into Incompatible.
  /// </summary>
  internal static Type Require(OptionalTypeResolver resolve, string name) =>
    resolve(name) ?? throw new MissingMemberException("type " + name);
  internal static PropertyInfo Property(Type owner, string name, Type type) {
    var property = owner.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
    // Requires the exact property type (a derived type is rejected), a public getter, and no index
    // parameters.
    if (property is null || property.PropertyType != type ||
        property.GetGetMethod() is null || property.GetIndexParameters().Length != 0)
      throw new MissingMemberException(owner.FullName + "." + name);
    return property;
  }
  private sealed class Manager {
    internal PropertyInfo Instance;
    internal MethodInfo Get;
    internal PropertyInfo Prefab;
  }
}
