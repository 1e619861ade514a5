// Stands in for Valheim's Character and Humanoid: a living thing with health, stamina and eitr, and one that carries and wears items.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour, Hoverable, IDestructible
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy,
    }

    internal static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public Utils.AchievementInclusion m_killedForAchievements;

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected float m_maxHealth;
    protected float m_currentHealth;
    protected int m_level = 1;
    protected bool m_dead;
    protected bool m_tamed;
    protected float m_staggerDamage;
    private float m_lastHit;
    /// <summary>The way the character looks, turned about the up axis only.</summary>
    protected Quaternion m_lookYaw = Quaternion.identity;
    /// <summary>Seconds since the character was last in swimming depth; it counts as swimming just after.</summary>
    protected float m_swimTimer = 999f;

    public virtual void Awake()
    {
        if (!s_characters.Contains(this)) s_characters.Add(this);
        m_lookYaw = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        m_maxHealth = m_health;
        m_currentHealth = m_health;
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public virtual void SetTamed(bool tamed) => m_tamed = tamed;
    public bool IsDead() => m_dead;
    public bool IsOwner() => m_nview == null || m_nview.IsOwner();
    public ZNetView GetNView() => m_nview;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = Mathf.Max(1, level);
    public virtual string GetHoverText() => "";
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public virtual Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public float GetHeight() => 2f;

    public float GetHealth() => m_nview != null && m_nview.GetZDO() != null
        ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_currentHealth) : m_currentHealth;

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_health, m_currentHealth);
        if (m_currentHealth <= 0f && !m_dead) OnDeath();
    }

    public float GetMaxHealth() => m_nview != null && m_nview.GetZDO() != null
        ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_maxHealth) : m_maxHealth;

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetHealthPercentage() => GetMaxHealth() <= 0f ? 0f : GetHealth() / GetMaxHealth();

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_dead) return;
        SetHealth(GetHealth() + hp);
        if (showText && DamageText.instance != null) DamageText.instance.ShowText(DamageText.TextType.Heal, GetCenterPoint(), hp, IsPlayer());
    }

    public virtual float GetStamina() => 0f;
    public virtual float GetMaxStamina() => 0f;
    public virtual float GetEitr() => 0f;
    public virtual float GetMaxEitr() => 0f;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual void UseEitr(float eitr) { }

    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsBlocking() => false;
    public virtual bool IsDebugFlying() => false;
    public virtual bool InGodMode() => false;
    public virtual bool InGhostMode() => false;
    public virtual bool IsPVPEnabled() => false;
    public virtual bool IsHungry() => false;

    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        ApplyArmorDamageMods(ref mods);
        m_seman?.ApplyDamageMods(ref mods);
        return mods;
    }

    public virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }

    public virtual float GetBodyArmor() => 0f;

    public float GetTimeSinceLastHit() => Time.time - m_lastHit;

    /// <summary>Takes the hit's damage off the health after the character's modifiers and armour, and shows it where the hit landed,
    /// as weak, resistant or immune by the modifier on the hit's largest part.</summary>
    public virtual void Damage(HitData hit)
    {
        // Damage is applied here on whichever client calls it. In the game, Damage sends the hit
        // to the object's owner as an RPC, and the owner applies it.
        if (hit == null || m_dead) return;
        m_lastHit = Time.time;
        m_staggerDamage += hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier;
        HitData.DamageModifier mod = hit.ApplyResistance(GetDamageModifiers());
        float dmg = hit.GetTotalDamage();
        float armor = GetBodyArmor();
        // Armour here scales the damage by dmg/(dmg+armor), so 40 damage against 10 armour leaves
        // 32. The game's rule differs: armour below half the damage is subtracted (40 − 10 = 30),
        // and otherwise the damage becomes dmg·clamp01(dmg/(4·armor)).
        if (armor > 0f && dmg > 0f) dmg *= dmg / (dmg + armor);
        DamageText.TextType type = mod switch
        {
            HitData.DamageModifier.Weak or HitData.DamageModifier.VeryWeak or HitData.DamageModifier.SlightlyWeak => DamageText.TextType.Weak,
            HitData.DamageModifier.Resistant or HitData.DamageModifier.VeryResistant or HitData.DamageModifier.SlightlyResistant => DamageText.TextType.Resistant,
            HitData.DamageModifier.Immune or HitData.DamageModifier.Ignore => DamageText.TextType.Immune,
            _ => DamageText.TextType.Normal,
        };
        if (DamageText.instance != null) DamageText.instance.ShowText(type, hit.m_point, dmg, IsPlayer());
        SetHealth(GetHealth() - dmg);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    protected virtual void OnDeath()
    {
        m_dead = true;
    }

    public virtual void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showDespiteHiddenHUD = false) { }

    public virtual void TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        m_lookYaw = Quaternion.Euler(0f, rot.eulerAngles.y, 0f);
    }

    /// <summary>Swimming: in swimming depth now, or out of it for less than half a second.</summary>
    public bool IsSwimming() => m_swimTimer < 0.5f;

    /// <summary>Counts the time since the character was last in swimming depth (the sea level above the ground by more than 1.5 m, and the body below it).</summary>
    protected void UpdateSwimming(float dt)
    {
        ZoneSystem zs = ZoneSystem.instance;
        Vector3 pos = transform.position;
        bool deep = zs != null && zs.m_waterLevel - zs.GetGroundHeight(pos) > 1.5f && pos.y < zs.m_waterLevel - 1f;
        m_swimTimer = deep ? 0f : m_swimTimer + dt;
    }

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport, bool ignoreUnsafe)
    {
        TeleportTo(pos, rot, distantTeleport);
        return true;
    }

    public virtual bool StartAttack(Character target, bool secondaryAttack) => false;

    public Heightmap.Biome GetCurrentBiome()
        => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(transform.position) : Heightmap.Biome.Meadows;

    public virtual float GetEquipmentMovementModifier() => 0f;
}

/// <summary>Stands in for Valheim's WeakSpot, a named hit zone on a creature.</summary>
public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}

public class Humanoid : Character
{

    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop m_unarmedWeapon;
    public float m_autoPickupRange = 2f;

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected string m_setName = "";
    protected HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    protected int m_setCount;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnInventoryChanged));
    }

    /// <summary>Gear that left the inventory is no longer worn.</summary>
    private void OnInventoryChanged()
    {
        foreach (var it in GetEquippedItems())
            if (!m_inventory.ContainsItem(it)) UnequipItem(it, false);
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
            return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
        => item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item
                            || m_ammoItem == item || m_helmetItem == item || m_shoulderItem == item
                            || m_utilityItem == item || m_trinketItem == item);

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (var it in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (it != null) list.Add(it);
        return list;
    }

    /// <summary>Wears the item in the slot its type names, taking off what was there; not while swimming.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsItemEquiped(item)) return true;
        if (!m_inventory.ContainsItem(item)) return false;
        // Nothing is put on while swimming.
        if (IsSwimming()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, triggerEquipEffects); m_trinketItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, triggerEquipEffects); m_ammoItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && m_leftItem == null && !m_rightItem.IsTwoHanded())
                    m_leftItem = item;
                else
                {
                    UnequipItem(m_rightItem, triggerEquipEffects);
                    m_rightItem = item;
                }
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, triggerEquipEffects);
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, triggerEquipEffects);
                UnequipItem(m_rightItem, triggerEquipEffects);
                m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item; break;
            default:
                return false;
        }
        item.m_equipped = true;
        if (item.m_shared.m_buildPieces != null && this is Player p) p.SetBuildPieces(item.m_shared.m_buildPieces);
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item.m_shared.m_buildPieces != null && this is Player p && p.GetBuildPieces() == item.m_shared.m_buildPieces) p.SetBuildPieces(null);
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_rightItem == item) m_rightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (var it in GetEquippedItems()) UnequipItem(it, false);
    }

    private void SetupEquipment()
    {
        UpdateEquipmentStatusEffects();
        m_inventory.m_onChanged?.Invoke();
    }

    /// <summary>The status effects worn gear gives: each item's own, and a set's once enough pieces are on.</summary>
    protected void UpdateEquipmentStatusEffects()
    {
        var now = new HashSet<StatusEffect>();
        foreach (var it in GetEquippedItems())
            if (it.m_shared.m_equipStatusEffect != null) now.Add(it.m_shared.m_equipStatusEffect);
        m_setName = "";
        m_setCount = 0;
        foreach (var grp in GetEquippedItems().Where(i => !string.IsNullOrEmpty(i.m_shared.m_setName)).GroupBy(i => i.m_shared.m_setName))
        {
            var first = grp.First();
            if (grp.Count() >= first.m_shared.m_setSize && first.m_shared.m_setStatusEffect != null)
            {
                now.Add(first.m_shared.m_setStatusEffect);
                m_setName = grp.Key;
                m_setCount = grp.Count();
            }
        }
        foreach (var se in m_equipmentStatusEffects)
            if (!now.Contains(se)) m_seman?.RemoveStatusEffect(se.NameHash(), true);
        foreach (var se in now)
            if (!m_equipmentStatusEffects.Contains(se)) m_seman?.AddStatusEffect(se, false);
        m_equipmentStatusEffects = now;
    }

    /// <summary>Picks an item drop up into the inventory and removes it from the world.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (go == null) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || drop.m_itemData == null) return false;
        ItemDrop.ItemData item = drop.m_itemData;
        int stack = item.m_stack;
        if (!m_inventory.CanAddItem(item)) return false;
        if (item.m_dropPrefab == null) item.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(go));
        item.m_pickedUp = true;
        if (!m_inventory.AddItem(item)) return false;
        if (this is Player player) player.AddKnownItem(item);
        ShowPickupMessage(item, stack);
        UnityEngine.Object.Destroy(go);
        return true;
    }

    /// <summary>Drops amount of the item from the inventory in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        amount = Mathf.Min(amount, item.m_stack);
        if (amount == item.m_stack && IsItemEquiped(item)) UnequipItem(item, false);
        ItemDrop drop = ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        if (drop == null) return false;
        if (amount == item.m_stack) inventory.RemoveItem(item);
        else inventory.RemoveItem(item, amount);
        return true;
    }

    public virtual bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return false;
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
            return true;
        }
        return false;
    }

    public override bool IsBlocking() => false;

    public override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (var it in GetEquippedItems())
            mods.Apply(it.m_shared.m_damageModifiers);
    }

    public override float GetBodyArmor()
    {
        float a = 0f;
        foreach (var it in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (it != null) a += it.GetArmor();
        return a;
    }

    public override float GetEquipmentMovementModifier()
    {
        float m = 0f;
        foreach (var it in GetEquippedItems()) m += it.m_shared.m_movementModifier;
        return m;
    }

}
