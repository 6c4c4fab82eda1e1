// Stand-in for Valheim's ObjectDB (the item and recipe registry), Recipe, Piece and the crafting types they name,
// written from the plug-in's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The item prefabs and recipes. Fill m_items and m_recipes before Awake (on an inactive GameObject), or call
/// UpdateRegisters after changing them: GetItemPrefab reads what UpdateRegisters registered.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Registers every item prefab under the hash of its name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    /// <summary>Takes the other database's items and recipes that this one lacks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        foreach (GameObject item in other.m_items)
            if (item && !m_items.Any(i => i && i.name == item.name)) m_items.Add(item);
        foreach (Recipe recipe in other.m_recipes)
            if (recipe && !m_recipes.Contains(recipe)) m_recipes.Add(recipe);
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}

/// <summary>How to craft an item: its output and the resources it takes.</summary>
public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public bool m_requireOnlyOneIngredient;
    /// <summary>Only upgrades an item the player has; crafts no new one.</summary>
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class CraftingStation : MonoBehaviour
{
    /// <summary>An upgrade that extends another station.</summary>
    public bool m_upgrader;
}

/// <summary>The pieces a tool can build (only its name is read).</summary>
public class PieceTable : MonoBehaviour { }

/// <summary>Something the player builds, and what it costs.</summary>
public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        /// <summary>Taken only when the piece is upgraded.</summary>
        public bool m_upgraderResource;
    }

    public string m_name = "";
    public bool m_enabled = true;
    public Requirement[] m_resources = Array.Empty<Requirement>();
}
