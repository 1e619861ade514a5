// Stands in for Valheim's creature and vehicle parts the mod looks at: BaseAI, MonsterAI, Tameable, Sadle, VisEquipment, Ship, Vagon, TeleportWorld, Sign, SpawnSystem, RandEventSystem and RandomEvent.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    protected ZNetView m_nview;
    protected Character m_character;
    private bool m_alerted;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public bool IsAlerted() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetBool("alert", m_alerted) : m_alerted;

    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("alert", alert);
    }

    public Character GetCharacter() => m_character;
}

public class MonsterAI : BaseAI
{
}

public class Tameable : MonoBehaviour, Interactable, TextReceiver
{
    public float m_fedDuration = 30f;
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;

    private ZNetView m_nview;
    private Character m_character;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        if (m_saddle == null) m_saddle = GetComponentInChildren<Sadle>();
    }

    private ZDO Zdo => m_nview != null ? m_nview.GetZDO() : null;

    private double Now() => (ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.Now).Ticks / (double)TimeSpan.TicksPerSecond;

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    public bool IsHungry()
    {
        if (Zdo == null) return false;
        long fed = Zdo.GetLong("TameLastFeeding", 0L);
        return Now() - fed / (double)TimeSpan.TicksPerSecond > m_fedDuration;
    }

    public void Feed()
    {
        Zdo?.Set("TameLastFeeding", (ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.Now).Ticks);
    }

    private void Tame()
    {
        if (m_character == null) return;
        m_character.SetTamed(true);
    }

    public bool HaveSaddle() => Zdo != null && Zdo.GetBool("HaveSaddle", false);

    private void SetSaddle(bool enabled)
    {
        Zdo?.Set("HaveSaddle", enabled);
        if (m_saddle != null) m_saddle.gameObject.SetActive(enabled);
    }

    public string GetText() => Zdo != null ? Zdo.GetString(ZDOVars.s_tamedName, "") : "";

    public void SetText(string text) => Zdo?.Set(ZDOVars.s_tamedName, text ?? "");

    /// <summary>Asks for a name for the creature.</summary>
    private void SetName()
    {
        if (m_character == null || !m_character.IsTamed()) return;
        TextInput.instance?.RequestText(this, "$hud_rename", 10);
    }

    public string GetHoverName()
    {
        string name = GetText();
        return name.Length > 0 ? name : (m_character != null ? Localization.instance.Localize(m_character.m_name) : "");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (alt)
        {
            SetName();
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_saddleItem == null || item == null || item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name || HaveSaddle()) return false;
        user.GetInventory().RemoveOneItem(item);
        SetSaddle(true);
        return true;
    }

}

public class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public string m_hoverText = "";
    public float m_maxUseRange = 10f;
    public float m_maxStamina = 100f;

    private Character m_character;
    private Tameable m_tambable;
    private ZNetView m_nview;
    private float m_stamina;
    private Player m_rider;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_tambable = GetComponentInParent<Tameable>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : null;
        m_stamina = m_maxStamina;
    }

    public Character GetCharacter() => m_character;
    public Tameable GetTameable() => m_tambable;
    public float GetStamina() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetFloat("stamina", m_stamina) : m_stamina;
    public float GetMaxStamina() => m_maxStamina;

    public string GetHoverText() => Localization.instance.Localize(m_hoverText + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_ride");
    public string GetHoverName() => Localization.instance.Localize(m_hoverText);

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player p)) return false;
        if (m_rider != null && m_rider != p) return false;
        if (Vector3.Distance(p.transform.position, transform.position) > m_maxUseRange) return false;
        m_rider = p;
        p.SetDoodadController(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void OnUseStop(Player player)
    {
        if (m_rider == player)
        {
            m_rider = null;
            player.SetDoodadController(null);
        }
    }

    /// <summary>
    /// Movement input is dropped here, so a ridden creature never moves in this stub, unlike the
    /// game's Sadle, which turns these controls into movement of the mount.
    /// </summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) { }
    public Component GetControlledComponent() => m_character;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null;
}

public class VisEquipment : MonoBehaviour
{
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;

    private ZNetView m_nview;

    private string m_leftItem = "";
    private string m_rightItem = "";
    private string m_chestItem = "";
    private string m_legItem = "";
    private string m_helmetItem = "";
    private string m_shoulderItem = "";
    private string m_utilityItem = "";
    private string m_trinketItem = "";
    internal string m_beardItem = "";
    internal string m_hairItem = "";
    private int m_leftItemVariant;
    private int m_shoulderItemVariant;
    private int m_chestItemVariant;

    private int m_currentLeftItemHash;
    private int m_currentRightItemHash;
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;
    private int m_currentHelmetItemHash;
    private int m_currentShoulderItemHash;
    private int m_currentUtilityItemHash;
    private int m_currentTrinketItemHash;
    private int m_currentBeardItemHash;
    private int m_currentHairItemHash;
    private int m_currentModelIndex;

    private void Awake() => m_nview = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();

    public void SetModel(int index)
    {
        m_modelIndex = index;
        m_nview?.GetZDO()?.Set(ZDOVars.s_modelIndex, index);
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
        m_nview?.GetZDO()?.Set(ZDOVars.s_skinColor, color);
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
        m_nview?.GetZDO()?.Set(ZDOVars.s_hairColor, color);
    }

    /// <summary>Brings the shown set in line with the chosen items (their hashes).</summary>
    private void LateUpdate()
    {
        m_currentLeftItemHash = Hash(m_leftItem);
        m_currentRightItemHash = Hash(m_rightItem);
        m_currentChestItemHash = Hash(m_chestItem);
        m_currentLegItemHash = Hash(m_legItem);
        m_currentHelmetItemHash = Hash(m_helmetItem);
        m_currentShoulderItemHash = Hash(m_shoulderItem);
        m_currentUtilityItemHash = Hash(m_utilityItem);
        m_currentTrinketItemHash = Hash(m_trinketItem);
        m_currentBeardItemHash = Hash(m_beardItem);
        m_currentHairItemHash = Hash(m_hairItem);
        m_currentModelIndex = m_modelIndex;
    }

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
}

public class Ship : MonoBehaviour
{
    public string m_name = "";
}

public class Vagon : MonoBehaviour
{
    public string m_name = "";
    public Container m_container;
}

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";

    public void SetText(string text)
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_tag, text ?? "");
    }

    public string GetHoverText() => Localization.instance.Localize("$piece_portal $piece_portal_tag:\"" + GetText() + "\"\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    public string GetHoverName() => "Teleport";

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        TextInput.instance?.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public int m_characterLimit = 50;
    public string m_name = "sign";
    public string m_defaultText = "Sign";

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;

    public void SetText(string text)
    {
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_text, text ?? "");
    }

    public string GetHoverText() => "\"" + GetText() + "\"\n" + Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => "";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        TextInput.instance?.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class SpawnSystem : MonoBehaviour
{
    /// <summary>Nothing spawns here; the pass only runs (and may be skipped) at its place in the frame.</summary>
    public void UpdateSpawning() { }

    private void Update() => UpdateSpawning();
}

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public float m_duration = 60f;
    public bool m_pauseIfNoPlayerInArea = true;
    public string m_startMessage = "";
    public string m_endMessage = "";
    public List<string> m_requiredGlobalKeys = new List<string>();
    public Vector3 m_pos = Vector3.zero;
    public float m_time;
    public bool m_active;

    public RandomEvent Clone()
    {
        var e = (RandomEvent)MemberwiseClone();
        e.m_requiredGlobalKeys = new List<string>(m_requiredGlobalKeys);
        return e;
    }

    public float GetTime() => m_time;

    public string GetHudText() => m_startMessage;

    public bool Update(bool server, bool active, bool playerInArea, float dt)
    {
        if (!m_pauseIfNoPlayerInArea || playerInArea) m_time += dt;
        return m_duration > 0f && m_time > m_duration;
    }
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    public List<RandomEvent> m_events = new List<RandomEvent>();

    private RandomEvent m_randomEvent;
    private RandomEvent m_activeEvent;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public RandomEvent GetActiveEvent() => m_activeEvent;

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        RandomEvent ev = m_events.FirstOrDefault(e => e.m_name == name);
        if (ev == null) return;
        m_randomEvent = ev.Clone();
        m_randomEvent.m_pos = pos;
        m_randomEvent.m_time = 0f;
        m_activeEvent = m_randomEvent;
        if (MessageHud.instance != null && !string.IsNullOrEmpty(ev.m_startMessage))
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, ev.m_startMessage);
    }

    public void ResetRandomEvent()
    {
        if (m_randomEvent != null && MessageHud.instance != null && !string.IsNullOrEmpty(m_randomEvent.m_endMessage))
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, m_randomEvent.m_endMessage);
        m_randomEvent = null;
        m_activeEvent = null;
    }

    private void Update()
    {
        if (m_randomEvent == null) return;
        if (m_randomEvent.Update(true, true, true, Time.deltaTime)) ResetRandomEvent();
    }
}
