// Stand-in for Valheim's ItemDrop, ItemDrop.ItemData and ItemData.SharedData, written from the plug-in's calls.
// Save/Load write the item record of the inventory format 110 (see Save) that the core's NativeTransferInventoryCodec reads.
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>The component on an item prefab: the item it stands for.</summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    /// <summary>Puts amount units of the item on the ground at the position: a copy of its prefab holding them.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public bool m_cheated;
        /// <summary>The item's prefab (the GameObject registered in ObjectDB).</summary>
        public GameObject m_dropPrefab;
        public SharedData m_shared = new();

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>Whether the two can be one stack.</summary>
        public bool IsSameType(ItemData other)
            => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality
               && m_variant == other.m_variant && m_worldLevel == other.m_worldLevel;

        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public Sprite GetIcon()
            => m_shared.m_icons == null || m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Min(Math.Max(m_variant, 0), m_shared.m_icons.Length - 1)];

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        /// <summary>The tooltip body: description, weight and value of the stack, as plain text ($tokens unlocalized).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            SharedData shared = item.m_shared;
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            var text = new StringBuilder(shared.m_description);
            text.Append("\nWeight: ").Append((shared.m_weight * stack).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            if (shared.m_value > 0) text.Append("\nValue: ").Append(shared.m_value * stack);
            return text.ToString();
        }

        /// <summary>
        /// One item record of format 110, all little-endian:
        /// int durability×100 (truncated), byte x, byte y, byte world level, byte flags, then by flag:
        /// 4: ushort quality (≠1), 8: ushort stack (≠1), 16: int variant (≠0), 32: long crafter id (≠0) and string crafter name,
        /// 64 (always): int prefab hash, 128: custom data count (1 or 2 bytes) and key/value strings in ordinal key order;
        /// flags 1 and 2 hold equipped and picked up; last a byte whose bit 0 is the cheated flag.
        /// </summary>
        public void Save(ZPackage pkg)
        {
            int flags = (m_equipped ? 1 : 0) | (m_pickedUp ? 2 : 0) | (m_quality != 1 ? 4 : 0) | (m_stack != 1 ? 8 : 0)
                        | (m_variant != 0 ? 16 : 0) | (m_crafterID != 0L ? 32 : 0) | 64 | (m_customData.Count != 0 ? 128 : 0);
            pkg.Write((int)(m_durability * 100f));
            pkg.Write(checked((byte)m_gridPos.x));
            pkg.Write(checked((byte)m_gridPos.y));
            pkg.Write(checked((byte)m_worldLevel));
            pkg.Write((byte)flags);
            if (m_quality != 1) pkg.WriteUShort(m_quality);
            if (m_stack != 1) pkg.WriteUShort(m_stack);
            if (m_variant != 0) pkg.Write(m_variant);
            if (m_crafterID != 0L)
            {
                pkg.Write(m_crafterID);
                pkg.Write(m_crafterName);
            }
            pkg.Write(m_dropPrefab.name.GetStableHashCode());
            if (m_customData.Count != 0)
            {
                pkg.WriteNumItems(m_customData.Count);
                foreach (KeyValuePair<string, string> pair in m_customData.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    pkg.Write(pair.Key);
                    pkg.Write(pair.Value);
                }
            }
            pkg.Write((byte)(m_cheated ? 1 : 0));
        }

        /// <summary>Reads one record written by Save. The prefab and shared data come from ObjectDB when it knows the hash.</summary>
        public static (int prefabHash, ItemData item) Load(ZPackage pkg, int version)
        {
            if (version != Version.Item.WritableWeight) throw new InvalidDataException("Unknown item format " + version + ".");
            var item = new ItemData { m_durability = pkg.ReadInt() * 0.01f };
            item.m_gridPos = new Vector2i(pkg.ReadByte(), pkg.ReadByte());
            item.m_worldLevel = pkg.ReadByte();
            int flags = pkg.ReadByte();
            item.m_equipped = (flags & 1) != 0;
            item.m_pickedUp = (flags & 2) != 0;
            if ((flags & 4) != 0) item.m_quality = pkg.ReadUShort();
            if ((flags & 8) != 0) item.m_stack = pkg.ReadUShort();
            if ((flags & 16) != 0) item.m_variant = pkg.ReadInt();
            if ((flags & 32) != 0)
            {
                item.m_crafterID = pkg.ReadLong();
                item.m_crafterName = pkg.ReadString();
            }
            int hash = (flags & 64) != 0 ? pkg.ReadInt() : 0;
            if ((flags & 128) != 0)
                for (int i = pkg.ReadNumItems(); i > 0; i--)
                    item.m_customData[pkg.ReadString()] = pkg.ReadString();
            item.m_cheated = (pkg.ReadByte() & 1) != 0;
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            if (prefab && prefab.GetComponent<ItemDrop>() is { } drop)
            {
                item.m_dropPrefab = prefab;
                item.m_shared = drop.m_itemData.m_shared;
            }
            return (hash, item);
        }

        /// <summary>What every item of one prefab shares.</summary>
        [Serializable]
        public class SharedData
        {
            public enum ItemType
            {
                None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy,
                TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket,
            }

            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_variants;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public bool m_isDrink;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
            public string m_ammoType = "";
            public Skills.SkillType m_skillType;
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
        }
    }
}

/// <summary>A weapon's attack, as the catalog reads it.</summary>
[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public bool m_consumeItem;
    public GameObject m_attackProjectile;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes,
        WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride,
    }
}

/// <summary>An effect an item gives when consumed (only its name is read).</summary>
public class StatusEffect : UnityEngine.Object { }
