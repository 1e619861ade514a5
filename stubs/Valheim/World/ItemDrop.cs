// Stands in for Valheim's ItemDrop: an item lying in the world, and its ItemData / SharedData.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    /// <summary>Whether a player walking near picks it up (one put down by DropItem is not).</summary>
    public bool m_autoPickup = true;

    /// <summary>The drops lying in the world, the ones a player near may pick up.</summary>
    internal static readonly List<ItemDrop> s_instances = new List<ItemDrop>();


    public virtual void Awake()
    {
        s_instances.Add(this);
        // A copy made from a prefab shares the prefab's custom data table until it gets its own.
        if (m_itemData != null) m_itemData.m_customData = new Dictionary<string, string>(m_itemData.m_customData ?? new Dictionary<string, string>());
        // The prefab it drops as: a copy's own object (the prefab's self reference, remapped by the copy) is no prefab.
        if (m_itemData != null && (m_itemData.m_dropPrefab == null || m_itemData.m_dropPrefab == gameObject))
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
            m_itemData.m_dropPrefab = prefab != null ? prefab : gameObject;
        }
    }



    public virtual void OnDestroy() => s_instances.Remove(this);

    /// <summary>Puts a copy of the item into the world as its drop prefab (or a bare object); a walk past does not pick it up again.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null) return null;
        GameObject go = item.m_dropPrefab != null
            ? UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation)
            : new GameObject(item.m_shared.m_name);
        go.transform.position = position;
        go.transform.rotation = rotation;
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        drop.m_autoPickup = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    /// <summary>A drop freshly made from a prefab: a fresh item keeps full durability.</summary>
    public static void OnCreateNew(ItemDrop item)
    {
        if (item == null) return;
        item.m_itemData = item.m_itemData.Clone();
        item.m_itemData.m_durability = item.m_itemData.GetMaxDurability();
    }

    public static void OnCreateNew(GameObject go)
    {
        if (go != null) OnCreateNew(go.GetComponent<ItemDrop>());
    }

    public string GetHoverText()
    {
        string name = m_itemData.m_shared.m_name;
        if (m_itemData.m_stack > 1) name += " x" + m_itemData.m_stack;
        return Localization.instance.Localize(name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null) return false;
        return character.Pickup(gameObject);
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23,
            Trinket = 24,
        }


        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos = Vector2i.zero;
        public float m_lastAttackTime;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public float GetWeight(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            return m_shared.m_weight * stack;
        }

        public float GetNonStackedWeight() => m_shared.m_weight;

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality)
            => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetDurabilityPercentage()
        {
            float max = GetMaxDurability();
            return max <= 0f ? 1f : Mathf.Clamp01(m_durability / max);
        }

        public float GetArmor() => GetArmor(m_quality, m_worldLevel);

        /// <summary>
        /// worldLevel is ignored in this stub; Valheim's version also adds armor that grows with
        /// the world level.
        /// </summary>
        public float GetArmor(int quality, float worldLevel)
            => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);

        public float GetBaseBlockPower(int quality)
            => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, skillFactor);

        public float GetBlockPower(int quality, float skillFactor)
        {
            float b = GetBaseBlockPower(quality);
            return b + b * skillFactor * 0.5f;
        }

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        /// <summary>
        /// worldLevel is ignored in this stub; Valheim's version also raises the damage with the
        /// world level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes d = m_shared.m_damages;
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            return d;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool:
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Ammo:
                case ItemType.Torch:
                case ItemType.Utility:
                case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.Bow:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Torch:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsTwoHanded()
            => m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft
               || m_shared.m_itemType == ItemType.Bow;

        public bool HavePrimaryAttack() => !string.IsNullOrEmpty(m_shared.m_attack?.m_attackAnimation);
        public bool HaveSecondaryAttack() => !string.IsNullOrEmpty(m_shared.m_secondaryAttack?.m_attackAnimation);

        public string GetTooltip(int stackOverride = -1)
            => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        /// <summary>The item's description and its stat lines, one "$label: value" a line.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool hidePlayerStats = false)
        {
            // This stub builds only these lines; Valheim's tooltip lists more, such as the
            // movement modifier and the damage modifiers.
            if (item == null) return "";
            var sb = new StringBuilder(256);
            SharedData s = item.m_shared;
            sb.Append(s.m_description);
            sb.Append('\n');
            if (s.m_dlc.Length > 0) sb.Append("\n<color=#00FFFF>$item_dlc</color>");
            if (!s.m_teleportable) sb.Append("\n<color=orange>$item_noteleport</color>");
            if (s.m_value > 0) sb.AppendFormat("\n$item_value: <color=orange>{0}  ({1})</color>", item.GetValue(), s.m_value);
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (s.m_maxStackSize > 1)
                sb.AppendFormat("\n$item_weight: <color=orange>{0} ({1} $item_total)</color>",
                    item.GetNonStackedWeight().ToString("0.0", CultureInfo.InvariantCulture),
                    item.GetWeight(stack).ToString("0.0", CultureInfo.InvariantCulture));
            else
                sb.AppendFormat("\n$item_weight: <color=orange>{0}</color>",
                    item.GetWeight(stack).ToString("0.0", CultureInfo.InvariantCulture));
            if (s.m_maxQuality > 1 && !crafting)
                sb.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            if (s.m_useDurability)
            {
                float max = item.GetMaxDurability(qualityLevel);
                float cur = crafting ? max : item.m_durability;
                sb.AppendFormat("\n$item_durability: <color=orange>{0}%</color> <color=yellow>({1}/{2})</color>",
                    (max <= 0 ? 100 : Mathf.CeilToInt(cur / max * 100f)), Mathf.CeilToInt(cur), Mathf.CeilToInt(max));
            }
            if (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f)
            {
                if (s.m_food > 0f) sb.AppendFormat("\n$item_food_health: <color=#ff8080ff>{0}</color>", s.m_food);
                if (s.m_foodStamina > 0f) sb.AppendFormat("\n$item_food_stamina: <color=#ffff80ff>{0}</color>", s.m_foodStamina);
                if (s.m_foodEitr > 0f) sb.AppendFormat("\n$item_food_eitr: <color=#9090ffff>{0}</color>", s.m_foodEitr);
                sb.AppendFormat("\n$item_food_duration: <color=orange>{0}s</color>", s.m_foodBurnTime);
                sb.AppendFormat("\n$item_food_regen: <color=orange>{0} hp/tick</color>", s.m_foodRegen);
            }
            float armor = item.GetArmor(qualityLevel, worldLevel);
            if (armor > 0f) sb.AppendFormat("\n$item_armor: <color=orange>{0}</color>", armor);
            float block = item.GetBaseBlockPower(qualityLevel);
            if (block > 0f) sb.AppendFormat("\n$item_blockarmor: <color=orange>{0}</color>", block);
            string dmg = item.GetDamage(qualityLevel, worldLevel).GetTooltipString();
            if (dmg.Length > 0) sb.Append(dmg);
            if (s.m_setSize > 0 && !string.IsNullOrEmpty(s.m_setName))
                sb.AppendFormat("\n\n$item_seteffect (<color=orange>{0}</color> $item_parts)", s.m_setSize);
            return sb.ToString();
        }

        public int GetValue() => m_shared.m_value * m_stack;

        public override string ToString() => m_shared.m_name + " x" + m_stack;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public int m_variants;
            public Vector2i m_trophyPos;
            public PieceTable m_buildPieces;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public float m_movementModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_backstabBonus = 4f;
            public bool m_dodgeable;
            public bool m_blockable;
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public string m_ammoType = "";
            public StatusEffect m_consumeStatusEffect;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_attackStamina;
        }
    }
}

/// <summary>The part of Valheim's Attack an item's data names.</summary>
[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
}
