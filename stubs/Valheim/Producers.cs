// Stand-in for the Valheim components that use up or produce items, written from the plug-in's calls: the item catalog and
// the loaded-source readers read their fields (plain data here; nothing in the stand-in world runs them).
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public GameObject m_spawnOnHit;
    public bool m_respawnItemOnHit;
    public float m_aoe;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public bool m_spawnOnTerrain;
    public bool m_spawnOnCharacters;
    public bool m_spawnOnWearNTear;
}

/// <summary>An area hit.</summary>
public class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
}

public class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
}

/// <summary>What a sapling grows into.</summary>
public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = Array.Empty<GameObject>();
}

public class Feast : MonoBehaviour
{
    public ItemDrop m_foodItem;
    public int m_eatStacks = 1;
}

/// <summary>An input item becoming an output item (smelters, cooking stations, fermenters).</summary>
[Serializable]
public class ItemConversion
{
    public ItemDrop m_from;
    public ItemDrop m_to;
    public int m_producedItems = 1;
}

public class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 1;
    public List<ItemConversion> m_conversion = new();
}

public class CookingStation : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public bool m_useFuel;
    public int m_maxFuel = 10;
    public List<ItemConversion> m_conversion = new();
}

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new();
}

public class Fireplace : MonoBehaviour
{
    [Serializable]
    public class FireworkItem
    {
        public ItemDrop m_fireworkItem;
        public int m_fireworkItemCount = 1;
    }

    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public FireworkItem[] m_fireworkItemList = Array.Empty<FireworkItem>();
}

public class Door : MonoBehaviour
{
    public ItemDrop m_keyItem;
}

public class Tameable : MonoBehaviour
{
    public bool m_startsTamed;
    public ItemDrop m_saddleItem;
}

public class MonsterAI : MonoBehaviour
{
    /// <summary>What the creature eats (and is tamed with).</summary>
    public List<ItemDrop> m_consumeItems = new();
}

public class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
    public GameObject m_seperatePartner;
    public GameObject m_noPartnerOffspring;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_maxCreatures = 4;
    public float m_totalCheckRange = 10f;
    public float m_partnerCheckRange = 3f;
    public int m_requiredLovePoints = 4;
}

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 1;
        public string m_requiredGlobalKey = "";
        /// <summary>Player keys: the one a purchase needs, the one it counts up.</summary>
        public string m_buyKey = "";
        public string m_incrementKey = "";
    }

    /// <summary>An item the trader takes from the player.</summary>
    [Serializable]
    public class TraderUseItem
    {
        public ItemDrop m_prefab;
    }

    public List<TradeItem> m_items = new();
    public List<TraderUseItem> m_useItems = new();
}

/// <summary>An altar that takes items to summon.</summary>
public class OfferingBowl : MonoBehaviour
{
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public bool m_useItemStands;
}

public class Catapult : MonoBehaviour
{
    public List<ItemDrop> m_includeItemsOverride = new();
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_defaultPicked;
    public float m_respawnTimeMinutes;
    /// <summary>A condition the spawn must pass, if any.</summary>
    public Func<bool> m_spawnCheck;
}

public class Incinerator : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    [Serializable]
    public class IncineratorConversion
    {
        public List<Requirement> m_requirements = new();
        public ItemDrop m_result;
        public int m_resultAmount = 1;
        public int m_priority;
        public bool m_requireOnlyOneIngredient;
    }

    public List<IncineratorConversion> m_conversions = new();
    public ItemDrop m_defaultResult;
    public int m_defaultCost = 1;
    public GameObject m_incinerateSwitch;
    public Container m_container;
    public GameObject m_lightingAOEs;
    public GameObject m_leverAnim;
}

/// <summary>A lure that calls wisps at night.</summary>
public class WispSpawner : MonoBehaviour
{
    public GameObject m_wispPrefab;
    public bool m_onlySpawnAtNight = true;
    public float m_maxCover = 0.6f;
    public float m_spawnChance = 0.5f;
    public int m_maxSpawned = 3;
    public float m_spawnInterval = 10f;
    public Transform m_spawnPoint;
    public Transform m_coverPoint;
}

public class SapCollector : MonoBehaviour
{
    public GameObject m_mustConnectTo;
    public float m_secPerUnit = 10f;
    public int m_maxLevel = 4;
    public ItemDrop m_spawnItem;
    public Transform m_spawnPoint;
}

/// <summary>What a creature drops.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new();
}
