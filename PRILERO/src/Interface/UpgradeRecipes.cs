using System.Collections.Generic;

namespace PRILERO.Interface;

/// <summary>Which item prefabs have an enabled recipe whose item can exist at more than one level.</summary>
internal static class UpgradeRecipes
{
	private static readonly HashSet<string> Items = new(System.StringComparer.Ordinal);
	// -1 so the first call always builds the set.
	private static int recipes = -1;
	private static ObjectDB? built;

	internal static bool Can(string prefab)
	{
		ObjectDB? db = ObjectDB.instance;
		// With no database, every prefab reads as not upgradable, and the cache is left alone.
		if (!db) return false;
		// Rebuilt when the database or its recipe count changes.
		if (!ReferenceEquals(db, built) || db.m_recipes.Count != recipes)
		{
			Items.Clear();
			built = db;
			recipes = db.m_recipes.Count;
			foreach (Recipe? recipe in db.m_recipes)
				if (recipe && recipe.m_enabled && recipe.m_item)
				{
					ItemDrop.ItemData.SharedData? shared = recipe.m_item.m_itemData?.m_shared;
					// Only items with a maximum quality above 1 count, because only those can
					// exist at more than one level.
					if (shared != null && shared.m_maxQuality > 1)
						Items.Add(recipe.m_item.gameObject.name);
				}
		}
		return Items.Contains(prefab);
	}
}
