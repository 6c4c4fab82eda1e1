/*
 * Probes two optional mods (Jotunn and EpicLoot) through BepInEx's table of loaded plugins, then
 * turns what they expose into LoadedSourceFact rows through a lazily run iterator. Probe builds
 * each capability and API once. Capture then emits rows in a fixed order: EpicLoot rarity facts,
 * EpicLoot semantic facts, Jotunn ownership of items, pieces and creature drops, item-manager
 * origins, and finally base-game origins. Each origin source skips items an earlier one already
 * claimed. Null entries mark step boundaries, and a freshness check between reads throws if the
 * item registry instance changes; capabilities that degrade during capture are recorded in
 * CaptureProblems.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using PRILERO.Core.Catalog;
using PRILERO.Core.Classification;

namespace PRILERO.Integrations
{
	// Semantic facts for optional sources. Every observation is checked against the loading
	// context before the sandbox holds it: the definition it reads (same owning mod, same
	// concrete reference target), the item registry, and the capability's evidence bounds.
	sealed class OptionalIntegrations
	{
		/// <summary>
		/// Number of entries handled between null yields: the 64th, 128th and later items each
		/// trigger a yield and a fresh check.
		/// </summary>
		const int ItemsPerStep = 64;
		/// <summary>
		/// Capability as probed before capture; Capture may narrow it through CaptureCapability and
		/// uses the narrowed value from then on.
		/// </summary>
		internal OptionalCapability Jotunn { get; }
		// The EpicLoot implementation the item facts named, or the reason there isn't a usable one.
		internal OptionalCapability EpicLoot { get; }
		// pairs each sub-check missed and why, for the diagnostic.
		internal List<(OptionalCapability capability, string degradation)> CaptureProblems { get; } = new();
		/// <summary>
		/// Probed separately from EpicLoot, so either one can be supported while the other isn't.
		/// </summary>
		internal OptionalCapability EpicLootSemantics { get; }
		/// <summary>
		/// When this is null, Capture skips every Jotunn ownership read and keeps the probed
		/// capability unchanged.
		/// </summary>
		readonly OptionalJotunnApi jotunn;
		readonly OptionalEpicLootSemanticsApi semanticApi;

		OptionalIntegrations(
			OptionalCapability jotunnCapability, OptionalJotunnApi api,
			OptionalCapability epicLoot, OptionalCapability semantics,
			OptionalEpicLootSemanticsApi semanticApi)
		{
			Jotunn = jotunnCapability;
			jotunn = api;
			EpicLoot = epicLoot;
			EpicLootSemantics = semantics;
			this.semanticApi = semanticApi;
		}

		internal static OptionalIntegrations Probe()
		{
			// A missing plugin leaves both the version and the resolver null, and they are passed
			// on to the probe as null.
			FindPlugin("com.jotunn.jotunn", out var jotunnVersion, out var jotunnResolve);
			var jotunn = OptionalJotunnApi.Probe(jotunnVersion, jotunnResolve, out var jotunnApi);
			// Both EpicLoot probes receive the same version and resolver from this one lookup.
			FindPlugin("randyknapp.mods.epicloot", out var epicLootVersion, out var epicLootResolve);
			// one of the two can be unusable while the other works: a named method rename (the common
			// break between EpicLoot builds) leaves the role interface, while the item facts can
			// still carry rarity and the roll tables.
			var semantics = OptionalEpicLootSemanticsApi.Probe(epicLootVersion, epicLootResolve, out var semanticApi);
			return new OptionalIntegrations(
				jotunn, jotunnApi,
				OptionalEpicLootApi.Probe(epicLootVersion, epicLootResolve),
				semantics, semanticApi);
		}

		// BepInEx already loaded the plugin, so read these -- no assembly enumeration and no file I/O.
		static void FindPlugin(string guid, out string version, out OptionalTypeResolver resolve)
		{
			version = null;
			resolve = null;
			// The Instance test uses Unity's object truth check, so a destroyed plugin instance
			// counts as not loaded.
			if (!Chainloader.PluginInfos.TryGetValue(guid, out var plugin) || plugin == null ||
				plugin.Metadata == null || !plugin.Instance)
			{
				return;
			}

			// A plugin without a version gets "" instead of null, so a null version can only mean
			// the plugin wasn't found.
			version = plugin.Metadata.Version?.ToString() ?? "";
			var assembly = plugin.Instance.GetType().Assembly;
			// Three names map to host and game types, so a probe can name them whatever assembly
			// defines them; every other name is looked up only in the plugin's own assembly.
			resolve = name => name switch
			{
				"UnityEngine.GameObject" => typeof(UnityEngine.GameObject),
				"BepInEx.BepInPlugin" => typeof(BepInPlugin),
				"ItemDrop+ItemData" => typeof(ItemDrop.ItemData),
				_ => Resolve(assembly, name)
			};
		}

		static Type Resolve(System.Reflection.Assembly assembly, string name)
		{
			try
			{
				// GetType with throwOnError false returns null for an absent type, and the catch
				// also turns malformed names and load failures into null.
				return assembly.GetType(name, false);
			}
			catch (Exception exception) when (exception is ArgumentException or FileLoadException or BadImageFormatException)
			{
				return null;
			}
		}

		/// <summary>
		/// An iterator: nothing runs until enumerated. The caller's check callback runs inside
		/// every Fresh call, between each of the steps below.
		/// </summary>
		internal IEnumerable<LoadedSourceFact> Capture(
			CatalogSnapshot catalog, ObjectDB db, List<UnityEngine.GameObject> definitions, Action check,
			OptionalDefinitionWork work)
		{
			// Ownership observations come from probes that allocate while resolving the target, so the
			// object registry must not change while they run: re-check its identity after each read.
			void Fresh()
			{
				check();
				// The db test uses Unity's destroyed-object check, and the identity test rejects a
				// replaced ObjectDB.instance.
				if (!db || !ReferenceEquals(ObjectDB.instance, db))
				{
					throw new InvalidDataException("Item registry changed during optional capture.");
				}
			}

			Fresh();
			var epicLootResult = OptionalEpicLootRarity.MaterialFacts(catalog, EpicLoot, default);
			foreach (var row in epicLootResult)
			{
				yield return row;
			}

			yield return null;
			foreach (var row in CaptureSemantics(catalog, db, Fresh))
			{
				yield return row;
			}

			Fresh();

			var observations = new List<OptionalDefinitionObservation>();
			var api = jotunn;
			if (api != null)
			{
				// ItemOwner resolves a Register call to its declaring type (each of its overload
				// wrappers binds into Jotunn's shared dispatcher), so the registering mod is exact
				// rather than the assembly that happened to call into Jotunn.
				var itemSteps = 0;
				foreach (var name in catalog.Items.Keys)
				{
					// The counter is increased before the test, so the yield and re-check happen
					// just before the 64th item is read.
					if (++itemSteps % ItemsPerStep == 0)
					{
						yield return null;
						Fresh();
					}

					var prefab = db.GetItemPrefab(name);
					if (!prefab)
					{
						continue;
					}

					if (api.ItemOwner(name, prefab) is { } owner)
					{
						observations.Add(new OptionalDefinitionObservation(
							OptionalDefinitionKind.ItemOrigin, name, owner, name, 0, 1, true));
					}

					// Stops once the observation count passes 16384 or the API faults; the
					// definition loop below tests the same limit before each definition.
					if (api.Faulted || observations.Count > 16384)
					{
						break;
					}
				}

				yield return null;
				// The count is taken once, and any change to it during the loop throws instead of
				// reading a shifted list.
				var count = definitions.Count;
				for (var index = 0; index < count && !api.Faulted && observations.Count <= 16384; index++)
				{
					Fresh();
					if (definitions.Count != count)
					{
						throw new InvalidDataException("Loaded prefab registrations changed during optional capture.");
					}

					var definition = definitions[index];
					if (!definition)
					{
						throw new InvalidDataException("Null/destroyed loaded prefab registration.");
					}

					var piece = definition.GetComponent<Piece>();
					// Drops are read only from prefabs that also carry a Character component.
					var drops = definition.GetComponent<Character>()
						? definition.GetComponent<CharacterDrop>()
						: null;
					if (!piece && !drops)
					{
						// Definitions with nothing to read yield only every 64 indexes;
						// definitions that are read yield after each one.
						if ((index + 1) % ItemsPerStep == 0)
						{
							yield return null;
						}

						continue;
					}

					var name = definition.name;
					api.ReadDefinition(
						Fresh,
						() =>
						{
							// Piece and creature owners are resolved separately, so one prefab can
							// add both piece-resource and creature-drop observations.
							if (piece && api.PieceOwner(name, definition) is { } owner)
							{
								PieceResources(db, piece, name, owner, observations);
							}

							if (drops && api.CreatureOwner(name, definition) is { } drop)
							{
								CreatureDrops(db, drops, name, drop, observations);
							}
						});
					yield return null;
				}
			}

			Fresh();
			// If the API faulted or narrowed during capture, the returned capability reflects
			// that; with no API the probed one stands.
			var jotunnCapability = api?.CaptureCapability(Jotunn) ?? Jotunn;
			if (Jotunn.Supported && !jotunnCapability.Supported)
			{
				CaptureProblems.Add((jotunnCapability, "Item origin is \"origin not known\" for items Jotunn mods add, and which mod's pieces use or creatures drop an item is unknown"));
			}

			// An unsupported capture discards every Jotunn observation, so work.Capture gets an
			// empty list rather than a partial one.
			var optionalObservations = jotunnCapability.Supported ? observations : new List<OptionalDefinitionObservation>();
			foreach (var row in work.Capture(catalog, jotunnCapability, optionalObservations))
			{
				Fresh();
				yield return row;
			}

			Fresh();

			// Items Jotunn already gave an origin to, compared by ordinal string match.
			var claimed = new HashSet<string>(
				optionalObservations.Where(x => x.Kind == OptionalDefinitionKind.ItemOrigin).Select(x => x.Item),
				StringComparer.Ordinal);
			var managerEntries = new List<(string item, string owner)>();
			var managers = ItemOrigins.Managers(managerEntries);
			// A supported manager scan whose diagnostic mentions "other shape" is still recorded
			// as a problem, with the skipped-mods message.
			if (!managers.Supported || managers.Diagnostic.Contains("other shape"))
			{
				CaptureProblems.Add((managers, managers.Supported
					? "Item origin is \"origin not known\" for the items of the mods listed as skipped"
					: "Item origin is \"origin not known\" for items mods add through their own ItemManager copy"));
			}

			// Several managers can list one item; each gets its own copy index. For example, two
			// unclaimed entries for the same item become copies 0 and 1 with their own owners.
			var origins = managerEntries
				.Where(x => !claimed.Contains(x.item) && catalog.Items.ContainsKey(x.item))
				.GroupBy(x => x.item, StringComparer.Ordinal)
				.SelectMany(group => group.Select((x, copy) => new OptionalDefinitionObservation(
					OptionalDefinitionKind.ItemOrigin, x.item, x.owner, x.item, copy, 1, true)))
				.ToList();
			yield return null;
			foreach (var row in work.Capture(catalog, managers, origins))
			{
				Fresh();
				yield return row;
			}

			// Manager origins are claimed only when the scan is supported, so otherwise base-game
			// keys can still mark those items vanilla.
			if (managers.Supported)
			{
				claimed.UnionWith(origins.Select(x => x.Item));
			}

			Fresh();
			var basegameEntries = ItemOrigins.BaseGame(out var packKeys);
			if (!basegameEntries.Supported)
			{
				CaptureProblems.Add((basegameEntries, "Item origin \"Base game\" matches no item; base-game items are \"origin not known\""));
			}

			// Pack keys become "vanilla" origins only for catalog items not claimed by Jotunn or a
			// supported manager scan.
			var basegame = packKeys
				.Where(x => !claimed.Contains(x) && catalog.Items.ContainsKey(x))
				.Select(x => new OptionalDefinitionObservation(
					OptionalDefinitionKind.ItemOrigin, x, "vanilla", x, 0, 1, true))
				.ToList();
			yield return null;
			foreach (var row in work.Capture(catalog, basegameEntries, basegame))
			{
				Fresh();
				yield return row;
			}

			Fresh();
			if (semanticApi != null && !semanticApi.Faulted)
			{
				semanticApi.CheckDefinitions();
			}
		}

		/// <summary>
		/// Semantic rows are buffered while reading and released only after the post-capture
		/// capability is known; if it turns out unsupported, only the capability coverage row is
		/// emitted.
		/// </summary>
		IEnumerable<LoadedSourceFact> CaptureSemantics(CatalogSnapshot catalog, ObjectDB db, Action fresh)
		{
			var bytes = 0;
			var rows = new List<LoadedSourceFact>();
			var api = semanticApi;
			void Add(LoadedSourceFact row)
			{
				// Checked arithmetic makes an overflowing byte total throw OverflowException
				// instead of wrapping under the limit.
				checked
				{
					bytes += row.ScalarBytes;
				}

				// The count is tested before adding, so at most 32768 rows are kept; the byte
				// total already includes the current row, so a row that pushes it past 8 MiB is
				// rejected.
				if (rows.Count >= 32768 || bytes > 8 * 1024 * 1024)
				{
					throw new InvalidDataException("Optional semantic evidence bound exceeded.");
				}

				rows.Add(row);
			}

			if (api != null)
			{
				api.StartCapture(fresh);
				// A sorted copy gives coverage rows a fixed ordinal order whatever order Pairs
				// has.
				var pairs = new List<string>(api.Pairs);
				pairs.Sort(StringComparer.Ordinal);
				foreach (var pair in pairs)
				{
					api.ReadDefinition(
						fresh,
						() => Add(new LoadedSourceFact(
							LoadedSourceFactKind.Coverage, "optional:epicloot-semantics:pair:" + pair,
							"", "", "", "", pair, 1, true)));
					yield return null;
				}

				var itemSteps = 0;
				foreach (var item in catalog.Items.Values)
				{
					if (api.Faulted)
					{
						break;
					}

					var readPayload = false;
					api.ReadDefinition(
						fresh,
						() =>
						{
							api.CheckDefinitions();
							var prefab = db.GetItemPrefab(item.Identity);
							// The registered prefab must carry exactly the catalog identity as its
							// name, or the item is skipped.
							if (!prefab || prefab.name != item.Identity)
							{
								return;
							}

							var component = prefab.GetComponent<ItemDrop>();
							var data = component ? component.m_itemData : null;
							var shared = data?.m_shared;
							if (shared == null)
							{
								return;
							}

							// Type, ammo type and name key must still match the catalog snapshot;
							// a mismatch means the item changed after the snapshot and aborts the
							// capture.
							if (shared.m_itemType.ToString() != item.Value("type") ||
								shared.m_ammoType != item.Value("ammoType") ||
								shared.m_name != item.Value("nameKey"))
							{
								throw new InvalidDataException("Item facts changed during semantic capture.");
							}

							string payload = null;
							// The instance payload is read only for Misc items that have custom
							// data.
							if (item.Value("type") == "Misc" && data.m_customData != null)
							{
								data.m_customData.TryGetValue(
									"randyknapp.mods.epicloot#EpicLoot.MagicItemComponent", out payload);
							}

							readPayload = payload != null;
							var semantic = OptionalEpicLootSemantics.Observe(item, EpicLootSemantics, api.Pairs, payload);
							if (semantic != null)
							{
								Add(semantic);
							}
						});
					// Also yields after any item whose payload was found, besides every 64th item.
					if (++itemSteps % ItemsPerStep == 0 || readPayload)
					{
						yield return null;
					}
				}

				api.ReadDefinition(fresh, api.CheckDefinitions);
			}

			fresh.Invoke();
			var capability = api?.CaptureCapability(EpicLootSemantics) ?? EpicLootSemantics;
			if (EpicLootSemantics.Supported && !capability.Supported)
			{
				CaptureProblems.Add((capability, "EpicLoot's own items (dust, shards, runestones, socket tools and materials, unidentified items) aren't recognised by their role, so they get only their general categories"));
			}

			yield return new LoadedSourceFact(
				LoadedSourceFactKind.Coverage, "optional:epicloot-semantics:capability", "", "", "", "",
				capability.Witness, 1, true);
			// Buffered rows are dropped when the capability didn't hold through the capture.
			if (!capability.Supported)
			{
				yield break;
			}

			foreach (var row in rows)
			{
				// Each buffered row re-checks the registry and the definitions just before it is
				// handed out.
				fresh.Invoke();
				api.CheckDefinitions();
				yield return row;
			}
		}

		static void PieceResources(
			ObjectDB db, Piece piece, string name, string owner,
			List<OptionalDefinitionObservation> output)
		{
			// A missing array or more than 256 entries aborts the capture instead of being
			// truncated.
			var resources = piece.m_resources;
			if (resources == null || resources.Length > 256)
			{
				throw new InvalidDataException("Piece resource bound exceeded.");
			}

			// Each resource gives one observation with its array index and amount, marked active
			// only when the piece is enabled and the resource isn't upgrade-only.
			for (var index = 0; index < resources.Length; index++)
			{
				// A null entry throws rather than being skipped, so indexes always match array
				// positions.
				var resource = resources[index] ??
					throw new InvalidDataException("Null piece resource.");
				// Never rebuild the item's identity out of sandbox text: the requirement binds to
				// the registered prefab's actual reference, or to nothing observable at all.
				output.Add(new OptionalDefinitionObservation(
					OptionalDefinitionKind.PieceResource, name, owner, Registered(db, resource.m_resItem ? resource.m_resItem.gameObject : null), index,
					resource.m_amount,
					piece.m_enabled && !resource.m_upgraderResource));
			}
		}

		static void CreatureDrops(ObjectDB db,
			CharacterDrop drops, string name, string owner,
			List<OptionalDefinitionObservation> output)
		{
			var values = drops.m_drops;
			if (values == null || values.Count > 256)
			{
				throw new InvalidDataException("Character drop bound exceeded.");
			}

			for (var index = 0; index < values.Count; index++)
			{
				var drop = values[index] ??
					throw new InvalidDataException("Null character drop.");
				// A drop is active only when its component is enabled and its chance is finite and
				// above zero; a NaN or 0 chance is still recorded, but as inactive, with amountMax
				// as its amount.
				var chance = drop.m_chance;
				output.Add(new OptionalDefinitionObservation(
					OptionalDefinitionKind.CreatureDrop, name, owner, Registered(db, drop.m_prefab), index,
					drop.m_amountMax,
					drops.enabled && chance > 0f &&
					!float.IsNaN(chance) && !float.IsInfinity(chance)));
			}
		}

		// The item this names if -- and only if -- the loaded registry holds exactly this
		// prefab under the name its reference carries (a generated duplicate of a vanilla item
		// shares the vanilla's component, so the component alone can't tell them apart).
		static string Registered(ObjectDB db, UnityEngine.GameObject reference)
		{
			if (!reference)
			{
				return "";
			}

			var name = reference.name;
			var registered = db.GetItemPrefab(name);
			// Returns "" unless the name resolves to this exact object and that object has an
			// ItemDrop.
			return registered && ReferenceEquals(registered, reference) && registered.GetComponent<ItemDrop>()
				? name
				: "";
		}

		// EpicLoot's own facts for equipment, read from the item's instance payload.
		internal IReadOnlyList<FacetEvidence> FilterEquipmentRarity(ClassificationResult item, ItemDrop.ItemData data)
		{
			// data is dereferenced here, so callers must pass a non-null item data.
			return OptionalEpicLootRarity.ReadInstanceForFilters(EpicLoot, item, data.m_customData);
		}
	}
}
