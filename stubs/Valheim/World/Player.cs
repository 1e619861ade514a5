// Stands in for Valheim's Player: the local character, with its inventory, gear, foods, known things, custom data and save.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    public static bool m_debugMode;

    public float m_maxCarryWeight = 300f;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxAdrenaline;
    public int m_maxFoods = 3;
    /// <summary>Item drops in reach are picked up by walking near them.</summary>
    public bool m_enableAutoPickup = true;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private PieceTable m_buildPieces;
    private bool m_noPlacementCost;
    private bool m_godMode;
    private bool m_ghostMode;
    private bool m_debugFly;
    private bool m_pvp;
    private long m_playerID;
    private string m_playerName = "";
    private float m_stamina = 50f;
    private float m_maxStamina = 50f;
    private float m_eitr;
    private float m_maxEitr;
    private float m_adrenaline;
    private int m_comfortLevel;
    private float m_guardianPowerCooldown;
    private StatusEffect m_guardianSE;
    private string m_guardianPower = "";
    private int m_guardianPowerHash;
    private List<Food> m_foods = new List<Food>();
    private float m_foodRegenTimer;
    private Skills m_skills;
    private CraftingStation m_currentStation;
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private IDoodadController m_doodadController;
    /// <summary>The look's angle below the horizon, in degrees (negative looks up).</summary>
    private float m_lookPitch;
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private HashSet<string> m_shownTutorials = new HashSet<string>();
    private HashSet<string> m_uniques = new HashSet<string>();
    private HashSet<string> m_trophies = new HashSet<string>();
    private HashSet<Heightmap.Biome> m_knownBiome = new HashSet<Heightmap.Biome>();
    private Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    private class EquipQueueEntry
    {
        public ItemDrop.ItemData m_item;
        public bool m_equip;
        public float m_duration;
        public float m_time;
    }

    private readonly List<EquipQueueEntry> m_equipQueue = new List<EquipQueueEntry>();
    private bool m_isLoading;

    public override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_faction = Faction.Players;
        m_health = m_baseHP;
        m_maxHealth = m_baseHP;
        m_currentHealth = m_baseHP;
        if (!s_players.Contains(this)) s_players.Add(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>
    /// Makes a player object with the player prefab's parts and makes it the local player: the way in without a
    /// Game (Game.SpawnPlayer makes the player from its own prefab).
    /// </summary>
    public static Player CreateLocal(string name, long playerID = 1)
    {
        var go = new GameObject("Player");
        AddParts(go);
        var p = go.GetComponent<Player>();
        if (p.m_skills == null) p.Awake();
        p.SetPlayerID(playerID, name);
        m_localPlayer = p;
        return p;
    }

    /// <summary>
    /// The player prefab, as the game's scenes hold it (Game.m_playerPrefab, FejdStartup.m_playerPrefab): a body with
    /// its view, rigid body, equipment visuals and animated model, kept under the given parent, which is to be inactive.
    /// </summary>
    internal static GameObject CreatePrefab(Transform parent)
    {
        var go = new GameObject("Player");
        go.transform.SetParent(parent, false);
        AddParts(go);
        return go;
    }

    /// <summary>A player body's parts, the Player last so that it finds the others when it wakes.</summary>
    private static void AddParts(GameObject go)
    {
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<VisEquipment>();
        // The skills a player can learn, each with its own icon.
        Skills skills = go.AddComponent<Skills>();
        foreach (Skills.SkillType type in Enum.GetValues(typeof(Skills.SkillType)))
        {
            if (type == Skills.SkillType.None || type == Skills.SkillType.All) continue;
            var icon = Sprite.Create(new Texture2D(32, 32) { name = "skill_" + type.ToString().ToLowerInvariant() }, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            icon.name = type.ToString();
            skills.m_skills.Add(new Skills.SkillDef { m_skill = type, m_icon = icon });
        }
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>();
        go.AddComponent<Player>();
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;

    public long GetPlayerID() => m_nview != null && m_nview.GetZDO() != null && m_playerID == 0
        ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : m_playerID;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
        }
    }

    public string GetPlayerName() => m_playerName;

    public override string GetHoverName() => m_playerName;

    private void Update()
    {
        if (this != m_localPlayer) return;
        float dt = Time.deltaTime;
        if (!IsDead() && PlayerController.TakeInput())
        {
            bool alt = ZInput.GetButton("AltPlace");
            if (ZInput.GetButtonDown("Use")) Interact(m_hovering, false, alt);
            else if (ZInput.GetButton("Use")) Interact(m_hovering, true, alt);
            if (ZInput.GetButtonDown("GP")) StartGuardianPower();
        }
        UpdatePlacement(!IsDead() && PlayerController.TakeInput(), dt);
        UpdateSwimming(dt);
        UpdateBiome();
        AutoPickup();
        UpdateFood(dt, false);
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        UpdateEquipQueue(dt);
        m_seman?.Update(dt);
    }

    /// <summary>Picks up the item drops within reach, unless switched off; a drop put down by ItemDrop.DropItem stays.</summary>
    private void AutoPickup()
    {
        if (!m_enableAutoPickup || IsDead() || m_autoPickupRange <= 0f) return;
        Vector3 at = transform.position + Vector3.up;
        // In this stub every pickable drop within range is picked up at once; Valheim's Player
        // first pulls nearby drops toward itself and picks them up when they reach it.
        foreach (ItemDrop drop in ItemDrop.s_instances.ToList())
            if (drop != null && drop.m_autoPickup && drop.gameObject.activeInHierarchy && Vector3.Distance(drop.transform.position, at) <= m_autoPickupRange)
                Pickup(drop.gameObject, true, true);
    }

    /// <summary>A biome entered for the first time is announced.</summary>
    private void UpdateBiome()
    {
        Heightmap.Biome biome = GetCurrentBiome();
        if (m_knownBiome.Add(biome) && MessageHud.instance != null)
            MessageHud.instance.ShowBiomeFoundMsg("$biome_" + biome.ToString().ToLowerInvariant(), true);
    }

    private void UpdateFood(float dt, bool forceUpdate)
    {
        foreach (var f in m_foods.ToList())
        {
            f.m_time -= dt;
            if (f.m_time <= 0f) m_foods.Remove(f);
        }
        float hp = m_baseHP, st = m_baseStamina, ei = 0f;
        foreach (var f in m_foods)
        {
            hp += f.m_health;
            st += f.m_stamina;
            ei += f.m_eitr;
        }
        SetMaxHealth(hp);
        m_maxStamina = st;
        m_maxEitr = ei;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
        // Every ten seconds a hurt player heals by the regen of the foods eaten.
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f) return;
        m_foodRegenTimer = 0f;
        float regen = m_foods.Sum(f => f.m_item.m_shared.m_foodRegen);
        if (regen > 0f && GetHealth() < GetMaxHealth()) Heal(regen);
    }

    /// <summary>Gear that takes time to put on or off: the first queued action completes after its duration.</summary>
    private void UpdateEquipQueue(float dt)
    {
        if (m_equipQueue.Count == 0) return;
        EquipQueueEntry e = m_equipQueue[0];
        e.m_time += dt;
        if (e.m_time < e.m_duration) return;
        m_equipQueue.RemoveAt(0);
        if (e.m_equip) EquipItem(e.m_item);
        else UnequipItem(e.m_item);
    }

    /// <summary>
    /// Only attack and secondaryAttack have any effect in this stub; movement, jumping, blocking,
    /// crouching, running, auto-run and dodging are ignored, whereas Valheim's Player passes them
    /// on to its movement and combat.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (attack && !InPlaceMode()) StartAttack(null, false);
        if (secondaryAttack && !InPlaceMode()) StartAttack(null, true);
    }

    /// <summary>
    /// In this stub the weapon's damage lands at once on the nearest living character within 3 m,
    /// with no animation or swing timing; in Valheim an attack plays out through the weapon's
    /// attack animation and hits what the swing touches.
    /// </summary>
    public override bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InPlaceMode()) return false;
        if (secondaryAttack ? !weapon.HaveSecondaryAttack() : !weapon.HavePrimaryAttack()) return false;
        Attack atk = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (!HaveStamina(atk.m_attackStamina)) return false;
        UseStamina(atk.m_attackStamina);
        weapon.m_lastAttackTime = Time.time;
        // The swing lands on the nearest other living character within reach.
        Character hit = Character.GetAllCharacters().Where(c => c != this && !c.IsDead() && Vector3.Distance(c.transform.position, transform.position) <= 3f)
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        if (hit == null) return true;
        var data = new HitData { m_damage = weapon.GetDamage(), m_point = hit.GetCenterPoint() };
        data.SetAttacker(this);
        hit.Damage(data);
        return true;
    }

    private bool m_sleeping;
    private bool m_teleporting;
    private bool m_inCutscene;

    public bool IsSleeping() => m_sleeping;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;

    /// <summary>PvP may be switched only away from combat: not while attacking or while just hit.</summary>
    public bool CanSwitchPVP() => !InAttack() && GetTimeSinceLastHit() > 10f;

    // ---- vitals

    public override float GetStamina() => m_stamina;
    public override float GetMaxStamina() => m_maxStamina;
    public override float GetEitr() => m_eitr;
    public override float GetMaxEitr() => m_maxEitr;
    public override bool HaveStamina(float amount = 0f) => m_godMode || m_stamina >= amount;
    public override bool HaveEitr(float amount = 0f) => m_godMode || m_eitr >= amount;
    public override void UseStamina(float stamina) { if (!m_godMode) m_stamina = Mathf.Max(0f, m_stamina - stamina); }
    public override void UseEitr(float eitr) { if (!m_godMode) m_eitr = Mathf.Max(0f, m_eitr - eitr); }
    public float GetAdrenaline() => m_adrenaline;
    public float GetMaxAdrenaline() => m_maxAdrenaline;
    public int GetComfortLevel() => m_comfortLevel;

    public float GetMaxCarryWeight()
    {
        float w = m_maxCarryWeight;
        m_seman?.ModifyMaxCarryWeight(m_maxCarryWeight, ref w);
        return w;
    }

    public Skills GetSkills() => m_skills;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills?.RaiseSkill(skill, value);

    public override bool InGodMode() => m_godMode;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public override bool InGhostMode() => m_ghostMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
    public override bool IsDebugFlying() => m_debugFly;
    public void ToggleDebugFly() => m_debugFly = !m_debugFly;
    public bool NoCostCheat() => m_noPlacementCost;
    public void ToggleNoPlacementCost() => m_noPlacementCost = !m_noPlacementCost;

    /// <summary>Building is free: the no-cost cheat, or a world with the no-build-cost key.</summary>
    public bool PlacementCostDisabled
        => m_noPlacementCost || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost));
    public override bool IsPVPEnabled() => m_pvp;
    public void SetPVP(bool enabled) => m_pvp = enabled;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showDespiteHiddenHUD = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, showDespiteHiddenHUD);
    }

    // ---- foods

    public List<Food> GetFoods() => m_foods;

    /// <summary>
    /// showMessages is ignored in this stub, so a refused food gives no message; Valheim's Player
    /// shows one when this is true.
    /// </summary>
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (var f in m_foods)
            if (f.m_item.m_shared.m_name == item.m_shared.m_name && !f.CanEatAgain()) return false;
        return m_foods.Count < m_maxFoods || m_foods.Any(f => f.CanEatAgain());
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item == null || !CanEat(item, false)) return false;
        Food have = m_foods.FirstOrDefault(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (have == null)
        {
            if (m_foods.Count >= m_maxFoods)
            {
                Food oldest = m_foods.OrderBy(f => f.m_time).First();
                m_foods.Remove(oldest);
            }
            have = new Food { m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name };
            m_foods.Add(have);
        }
        have.m_item = item;
        have.m_time = item.m_shared.m_foodBurnTime;
        have.m_health = item.m_shared.m_food;
        have.m_stamina = item.m_shared.m_foodStamina;
        have.m_eitr = item.m_shared.m_foodEitr;
        UpdateFood(0f, true);
        return true;
    }

    /// <summary>Eats or drinks one of the item from the inventory.</summary>
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        StatusEffect se = item.m_shared.m_consumeStatusEffect;
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        if (food && !CanEat(item, true)) return false;
        if (se != null && m_seman != null && m_seman.HaveStatusEffect(se.NameHash())) return false;
        if (food) EatFood(item);
        if (se != null) m_seman?.AddStatusEffect(se, true);
        inventory?.RemoveOneItem(item);
        return true;
    }

    public override bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return ConsumeItem(inventory, item);
        if (item.IsEquipable())
        {
            ToggleEquipped(item);
            return true;
        }
        return false;
    }

    /// <summary>Armour with an equip duration is queued; anything else is put on or taken off at once.</summary>
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        bool slow = item.m_shared.m_equipDuration > 0f && IsArmour(item);
        if (IsItemEquiped(item))
        {
            if (slow) QueueUnequipAction(item);
            else UnequipItem(item);
        }
        else if (slow) QueueEquipAction(item);
        else EquipItem(item);
        return true;
    }

    private static bool IsArmour(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                return true;
            default:
                return false;
        }
    }

    /// <summary>Queues putting the item on; asking again while it waits cancels it.</summary>
    private void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (m_equipQueue.RemoveAll(e => e.m_item == item) > 0) return;
        m_equipQueue.Add(new EquipQueueEntry { m_item = item, m_equip = true, m_duration = item.m_shared.m_equipDuration });
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_equipQueue.Exists(e => e.m_item == item);

    private void QueueUnequipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (m_equipQueue.RemoveAll(e => e.m_item == item) > 0) return;
        m_equipQueue.Add(new EquipQueueEntry { m_item = item, m_equip = false, m_duration = item.m_shared.m_equipDuration });
    }


    /// <summary>After a load, wears every item saved as worn.</summary>
    private void EquipInventoryItems()
    {
        foreach (var it in m_inventory.GetEquippedItems())
        {
            it.m_equipped = false;
            EquipItem(it, false);
        }
    }

    // ---- guardian power

    public void SetGuardianPower(string name)
    {
        m_guardianPower = name ?? "";
        m_guardianPowerHash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        m_guardianSE = ObjectDB.instance != null && m_guardianPowerHash != 0 ? ObjectDB.instance.GetStatusEffect(m_guardianPowerHash) : null;
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    public bool StartGuardianPower()
    {
        if (m_guardianSE == null) return false;
        if (m_guardianPowerCooldown > 0f)
        {
            Message(MessageHud.MessageType.Center, "$hud_powernotready");
            return false;
        }
        m_seman?.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    // ---- interaction

    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;

    /// <summary>Points the player at an object, as the crosshair would.</summary>
    public void SetHover(GameObject go)
    {
        m_hovering = go;
        m_hoveringCreature = go != null ? go.GetComponentInParent<Character>() : null;
    }

    private bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return false;
        Interactable it = go.GetComponentInParent<Interactable>();
        return it != null && it.Interact(this, hold, alt);
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    public void SetDoodadController(IDoodadController controller) => m_doodadController = controller;

    /// <summary>Lets go of what the player steers (a ship, a saddle).</summary>
    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller != null && controller.IsValid()) controller.OnUseStop(this);
    }

    // ---- crafting and building

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station)
    {
        if (m_currentStation == station) return;
        m_currentStation = station;
        if (station != null) AddKnownStation(station);
    }

    public bool InPlaceMode() => m_buildPieces != null;

    /// <summary>The known recipes the current station (or no station) can make.</summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (available == null) available = new List<Recipe>();
        available.Clear();
        if (ObjectDB.instance == null) return;
        foreach (var r in ObjectDB.instance.m_recipes)
        {
            if (r == null || !r.m_enabled || r.m_item == null) continue;
            if (!m_noPlacementCost && !m_knownRecipes.Contains(r.m_item.m_itemData.m_shared.m_name)) continue;
            if (r.m_craftingStation == null ? false : m_currentStation == null || m_currentStation.m_name != r.m_craftingStation.m_name
                                                      || m_currentStation.GetLevel() < r.m_minStationLevel)
                continue;
            if (r.m_craftingStation == null && m_currentStation != null && !m_currentStation.m_showBasicRecipies) continue;
            available.Add(r);
        }
    }

    public PieceTable GetBuildPieces() => m_buildPieces;

    /// <summary>Holding a tool with a piece table puts the player in place mode.</summary>
    internal void SetBuildPieces(PieceTable table) => m_buildPieces = table;

    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;

    public void SetSelectedPiece(Piece p)
    {
        if (m_buildPieces != null && m_buildPieces.GetPieceIndex(p, out Vector2Int index, out int category))
        {
            m_buildPieces.SetCategory(category);
            m_buildPieces.SetSelected(index);
        }
    }

    /// <summary>With a building tool out, the attack button places the selected piece where the player looks, if it can be paid for.</summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        Piece piece = GetSelectedPiece();
        if (!takeInput || piece == null || !ZInput.GetButtonDown("Attack")) return;
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        // The ground two metres ahead, where the placement ghost stands.
        GameObject go = UnityEngine.Object.Instantiate(piece.gameObject, transform.position + transform.forward * 2f, transform.rotation);
        go.name = piece.gameObject.name;
        if (!PlacementCostDisabled) ConsumeResources(piece.m_resources, 0);
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null) return false;
        if (mode == RequirementMode.IsKnown) return m_knownRecipes.Contains(piece.m_name);
        if (piece.m_craftingStation != null && mode == RequirementMode.CanBuild
            && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position))
            return false;
        if (m_noPlacementCost) return true;
        foreach (var req in piece.m_resources)
        {
            if (req.m_resItem == null || req.m_amount <= 0) continue;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? have <= 0 : have < req.m_amount) return false;
        }
        return true;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null) return false;
        if (discover)
        {
            if (recipe.m_craftingStation != null && !KnowStationLevel(recipe.m_craftingStation.m_name, recipe.m_minStationLevel))
                return false;
        }
        else
        {
            if (recipe.m_craftingStation != null && (m_currentStation == null || m_currentStation.m_name != recipe.m_craftingStation.m_name))
                return false;
        }
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (var req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            if (discover)
            {
                if (req.m_amount > 0 && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name)) return false;
                continue;
            }
            int need = req.GetAmount(qualityLevel) * amount;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (piece.m_requireOnlyOneIngredient) { if (have >= need) return true; }
            else if (have < need) return false;
        }
        return !piece.m_requireOnlyOneIngredient || discover;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // ---- known things

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool IsMaterialKnown(string sharedName) => m_knownMaterial.Contains(sharedName);
    public bool KnowStationLevel(string name, int level) => m_knownStations.TryGetValue(name, out int l) && l >= level;

    public void AddKnownRecipe(Recipe recipe)
    {
        if (recipe == null || recipe.m_item == null) return;
        if (m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name))
            UnlockMsg(recipe.m_item.m_itemData.GetIcon(), "$msg_newrecipe", recipe.m_item.m_itemData.m_shared.m_name);
    }

    public void AddKnownPiece(Piece piece)
    {
        if (piece == null) return;
        if (m_knownRecipes.Add(piece.m_name))
            UnlockMsg(piece.m_icon, "$msg_newpiece", piece.m_name);
    }

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy && item.m_dropPrefab != null)
            m_trophies.Add(item.m_dropPrefab.name);
        if (m_knownMaterial.Add(item.m_shared.m_name))
        {
            UnlockMsg(item.GetIcon(), "$msg_newitem", item.m_shared.m_name);
            UpdateKnownRecipesList();
        }
    }

    public void AddKnownStation(CraftingStation station)
    {
        if (station == null) return;
        int level = station.GetLevel();
        if (m_knownStations.TryGetValue(station.m_name, out int l) && l >= level) return;
        m_knownStations[station.m_name] = level;
        UpdateKnownRecipesList();
    }

    /// <summary>What the local player learns goes into the unlock list.</summary>
    private void UnlockMsg(Sprite icon, string topic, string description)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.QueueUnlockMsg(icon, topic, description);
    }

    public List<KeyValuePair<string, string>> GetKnownTexts() => m_knownTexts.ToList();

    public List<string> GetTrophies() => m_trophies.ToList();

    /// <summary>Learns every recipe and piece whose materials and station are now known.</summary>
    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        foreach (var r in ObjectDB.instance.m_recipes)
            if (r != null && r.m_enabled && r.m_item != null && !m_knownRecipes.Contains(r.m_item.m_itemData.m_shared.m_name)
                && HaveRequirements(r, true, 0))
                AddKnownRecipe(r);
    }

    public bool TryGetUniqueKeyValue(string key, out string value)
    {
        string prefix = key + " ";
        foreach (var u in m_uniques)
            if (u.StartsWith(prefix, StringComparison.Ordinal))
            {
                value = u.Substring(prefix.Length);
                return true;
            }
        value = null;
        return false;
    }

    public void AddUniqueKeyValue(string key, string value)
    {
        RemoveUniqueKey(key);
        m_uniques.Add(key + " " + value);
    }

    public void RemoveUniqueKey(string name)
    {
        m_uniques.RemoveWhere(u => u == name || u.StartsWith(name + " ", StringComparison.Ordinal));
    }

    // ---- inventory size

    public void SetInventorySize(int rows)
    {
        m_inventory.SetHeight(4 + rows);
        DropInvalidItems();
    }

    /// <summary>Drops every item that lies outside the grid.</summary>
    public void DropInvalidItems()
    {
        foreach (var it in m_inventory.GetAllItems().ToList())
        {
            if (it.m_gridPos.x >= 0 && it.m_gridPos.y >= 0 && it.m_gridPos.x < m_inventory.GetWidth()
                && it.m_gridPos.y < m_inventory.GetHeight()) continue;
            if (IsItemEquiped(it)) UnequipItem(it, false);
            m_inventory.RemoveItem(it);
            ItemDrop.DropItem(it, it.m_stack, transform.position + transform.forward + Vector3.up, transform.rotation);
        }
    }

    // ---- spawn, death, save

    public virtual void OnSpawned(bool spawnValkyrie)
    {
        m_localPlayer = this;
        UpdateKnownRecipesList();
    }

    /// <summary>Puts everything not kept on death into a grave at the player's feet, as big as the player's inventory.</summary>
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        UnequipAllItems();
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
        GameObject go = prefab != null ? UnityEngine.Object.Instantiate(prefab, GetCenterPoint(), transform.rotation) : new GameObject("Player_tombstone");
        go.transform.position = GetCenterPoint();
        if (go.GetComponent<ZNetView>() == null) go.AddComponent<ZNetView>();
        if (go.GetComponent<Collider>() == null) go.AddComponent<BoxCollider>();
        Container box = go.GetComponent<Container>() ?? go.AddComponent<Container>();
        box.GetInventory().SetWidth(m_inventory.GetWidth());
        box.GetInventory().SetHeight(m_inventory.GetHeight());
        box.GetInventory().MoveAll(m_inventory);
        TombStone stone = go.GetComponent<TombStone>() ?? go.AddComponent<TombStone>();
        stone.Setup(m_playerName, GetPlayerID());
    }

    protected override void OnDeath()
    {
        base.OnDeath();
        CreateTombStone();
        m_foods.Clear();
        if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
        {
            Game.instance.GetPlayerProfile().SetDeathPoint(transform.position);
            Game.instance.GetPlayerProfile().IncrementStat(PlayerStatType.Deaths);
        }
        if (this == m_localPlayer && Game.instance != null) Game.instance.RequestRespawn(10f, true);
    }

    private const int SaveVersion = 29;

    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_maxStamina);
        pkg.Write(m_firstSpawn);
        pkg.Write(m_timeSinceDeath);
        pkg.Write(m_guardianPower);
        pkg.Write(m_guardianPowerCooldown);
        m_inventory.Save(pkg);
        WriteSet(pkg, m_knownRecipes);
        pkg.Write(m_knownStations.Count);
        foreach (var kv in m_knownStations)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        WriteSet(pkg, m_knownMaterial);
        WriteSet(pkg, m_shownTutorials);
        WriteSet(pkg, m_uniques);
        WriteSet(pkg, m_trophies);
        pkg.Write(m_knownBiome.Count);
        foreach (var b in m_knownBiome) pkg.Write((int)b);
        pkg.Write(m_knownTexts.Count);
        foreach (var kv in m_knownTexts)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        pkg.Write(m_foods.Count);
        foreach (var f in m_foods)
        {
            pkg.Write(f.m_name);
            pkg.Write(f.m_time);
        }
        m_skills?.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        pkg.Write(m_stamina);
        pkg.Write(m_maxEitr);
        pkg.Write(m_eitr);
        pkg.Write(m_visEquipment.m_modelIndex);
        pkg.Write(m_visEquipment.m_hairItem);
        pkg.Write(m_visEquipment.m_beardItem);
        pkg.Write(m_visEquipment.m_skinColor);
        pkg.Write(m_visEquipment.m_hairColor);
    }

    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        UnequipAllItems();
        // The save version is read and then dropped: this stub reads only the single field layout
        // that Save writes, whereas Valheim's Player.Load checks the version so that it can read
        // older saves.
        pkg.ReadInt();
        float maxHealth = pkg.ReadSingle();
        float health = pkg.ReadSingle();
        m_maxStamina = pkg.ReadSingle();
        m_firstSpawn = pkg.ReadBool();
        m_timeSinceDeath = pkg.ReadSingle();
        SetGuardianPower(pkg.ReadString());
        m_guardianPowerCooldown = pkg.ReadSingle();
        m_inventory.Load(pkg);
        ReadSet(pkg, m_knownRecipes);
        m_knownStations.Clear();
        int ns = pkg.ReadInt();
        for (int i = 0; i < ns; i++) m_knownStations[pkg.ReadString()] = pkg.ReadInt();
        ReadSet(pkg, m_knownMaterial);
        ReadSet(pkg, m_shownTutorials);
        ReadSet(pkg, m_uniques);
        ReadSet(pkg, m_trophies);
        m_knownBiome.Clear();
        int nb = pkg.ReadInt();
        for (int i = 0; i < nb; i++) m_knownBiome.Add((Heightmap.Biome)pkg.ReadInt());
        m_knownTexts.Clear();
        int nt = pkg.ReadInt();
        for (int i = 0; i < nt; i++) m_knownTexts[pkg.ReadString()] = pkg.ReadString();
        m_foods.Clear();
        int nf = pkg.ReadInt();
        for (int i = 0; i < nf; i++)
        {
            string name = pkg.ReadString();
            float time = pkg.ReadSingle();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            m_foods.Add(new Food
            {
                m_name = name, m_item = drop.m_itemData, m_time = time, m_health = drop.m_itemData.m_shared.m_food,
                m_stamina = drop.m_itemData.m_shared.m_foodStamina, m_eitr = drop.m_itemData.m_shared.m_foodEitr,
            });
        }
        m_skills?.Load(pkg);
        m_customData.Clear();
        int nc = pkg.ReadInt();
        for (int i = 0; i < nc; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_stamina = pkg.ReadSingle();
        m_maxEitr = pkg.ReadSingle();
        m_eitr = pkg.ReadSingle();
        m_visEquipment.SetModel(pkg.ReadInt());
        m_visEquipment.m_hairItem = pkg.ReadString();
        m_visEquipment.m_beardItem = pkg.ReadString();
        m_visEquipment.SetSkinColor(pkg.ReadVector3());
        m_visEquipment.SetHairColor(pkg.ReadVector3());
        SetMaxHealth(maxHealth);
        // A character saved dead comes back alive, at full health.
        SetHealth(health > 0f ? health : maxHealth);
        EquipInventoryItems();
        m_isLoading = false;
    }

    private bool m_firstSpawn = true;
    private float m_timeSinceDeath = 999999f;

    private static void WriteSet(ZPackage pkg, HashSet<string> set)
    {
        pkg.Write(set.Count);
        foreach (var s in set) pkg.Write(s);
    }

    private static void ReadSet(ZPackage pkg, HashSet<string> set)
    {
        set.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) set.Add(pkg.ReadString());
    }
}

/// <summary>Stands in for Valheim's IDoodadController: something a player can steer (a ship, a saddle).</summary>
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}
