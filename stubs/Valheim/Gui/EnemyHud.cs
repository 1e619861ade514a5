// Stands in for Valheim's EnemyHud and DamageText: the name plates over creatures, players and bosses, and the floating damage numbers.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public GameObject m_alerted;
        public GameObject m_aware;
        public GuiBar m_healthFast;
        public GuiBar m_healthSlow;
        public TMP_Text m_name;
        /// <summary>
        /// Nothing here reads m_hoverTimer or m_hoverShowDuration, so hovering a creature never
        /// keeps its plate up in this stub, unlike Valheim, which keeps a hovered creature's plate
        /// shown for a while.
        /// </summary>
        public float m_hoverTimer = 99999f;
    }

    public static EnemyHud instance;

    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public GameObject m_baseHudBoss;
    public GameObject m_baseHudPlayer;
    public GameObject m_baseHudMount;
    public float m_maxShowDistance = 10f;
    public float m_hoverShowDuration = 60f;

    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void Awake()
    {
        instance = this;
        m_hudRoot = GuiKit.Go(transform, "EnemyHudRoot");
        m_baseHud = Template("HudBase", false);
        m_baseHudBoss = Template("HudBaseBoss", true);
        m_baseHudPlayer = Template("HudBasePlayer", false);
        m_baseHudMount = Template("HudBaseMount", false);
    }

    private GameObject Template(string name, bool boss)
    {
        GameObject go = GuiKit.Go(m_hudRoot.transform, name);
        GuiKit.Text(go.transform, "Name");
        RectTransform health = GuiKit.Node(go.transform, "Health");
        GuiKit.Image(health, "bkg");
        GuiKit.Image(health, "darken");
        GuiBar.Make(health, "health_slow");
        GuiBar.Make(health, "health_fast");
        if (!boss)
        {
            GuiKit.Image(go.transform, "Aware");
            GuiKit.Text(go.transform, "Alerted", "!");
            GuiKit.Image(go.transform, "level_2");
            GuiKit.Image(go.transform, "level_3");
        }
        go.SetActive(false);
        return go;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool ShowingBossHud()
    {
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
            if (kv.Key != null && kv.Key.IsBoss()) return true;
        return false;
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            Clear();
            return;
        }
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == player || c.IsDead()) continue;
            bool near = Vector3.Distance(c.transform.position, player.transform.position) <= m_maxShowDistance;
            if (!near && !c.IsBoss()) continue;
            if (!m_huds.ContainsKey(c)) ShowHud(c);
        }
        var gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> kv in m_huds)
        {
            Character c = kv.Key;
            HudData hud = kv.Value;
            if (c == null || c.IsDead() || (!c.IsBoss() && Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance * 1.1f))
            {
                gone.Add(c);
                continue;
            }
            hud.m_healthFast.SetValue(c.GetHealthPercentage());
            hud.m_healthSlow.SetValue(c.GetHealthPercentage());
            hud.m_name.text = Localization.instance.Localize(c.GetHoverName());
        }
        foreach (Character c in gone)
        {
            Object.Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
    }

    private void ShowHud(Character c)
    {
        GameObject template = c.IsBoss() ? m_baseHudBoss : c.IsPlayer() ? m_baseHudPlayer : m_baseHud;
        GameObject gui = Object.Instantiate(template, m_hudRoot.transform);
        gui.SetActive(true);
        var hud = new HudData
        {
            m_character = c,
            m_gui = gui,
            m_name = gui.transform.Find("Name").GetComponent<TMP_Text>(),
            m_healthFast = gui.transform.Find("Health/health_fast").GetComponent<GuiBar>(),
            m_healthSlow = gui.transform.Find("Health/health_slow").GetComponent<GuiBar>()
        };
        Transform aware = gui.transform.Find("Aware");
        Transform alerted = gui.transform.Find("Alerted");
        // Aware and Alerted are only looked up here and are never switched on or off later in this
        // stub, unlike Valheim, which shows them from the creature's AI state.
        hud.m_aware = aware != null ? aware.gameObject : null;
        hud.m_alerted = alerted != null ? alerted.gameObject : null;
        Transform l2 = gui.transform.Find("level_2");
        Transform l3 = gui.transform.Find("level_3");
        if (l2 != null) l2.gameObject.SetActive(c.GetLevel() == 2);
        if (l3 != null) l3.gameObject.SetActive(c.GetLevel() >= 3);
        hud.m_name.text = Localization.instance.Localize(c.GetHoverName());
        m_huds.Add(c, hud);
    }

    private void Clear()
    {
        foreach (HudData hud in m_huds.Values)
            if (hud.m_gui != null) Object.Destroy(hud.m_gui);
        m_huds.Clear();
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    private class WorldTextInstance
    {
        public Vector3 m_worldPos;
        public GameObject m_gui;
        public float m_timer;
        public float m_duration;
        public TMP_Text m_textField;
    }

    public static DamageText instance;

    public float m_textDuration = 1.5f;
    public float m_maxTextDistance = 30f;
    public GameObject m_worldTextBase;

    private readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    public void Awake()
    {
        instance = this;
        m_worldTextBase = GuiKit.Go(transform, "WorldText");
        GuiKit.Text(m_worldTextBase.transform, "Text");
        m_worldTextBase.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        Player local = Player.m_localPlayer;
        float distance = local != null ? Vector3.Distance(local.transform.position, pos) : 0f;
        if (distance > m_maxTextDistance) return;
        AddInworldText(type, pos, distance, text, player);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) => ShowText(type, pos, Mathf.RoundToInt(dmg).ToString(), player);

    private void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        GameObject gui = Object.Instantiate(m_worldTextBase, transform);
        gui.SetActive(true);
        var t = new WorldTextInstance
        {
            m_worldPos = pos + Random.insideUnitSphere * 0.5f,
            m_gui = gui,
            m_duration = m_textDuration,
            m_textField = gui.GetComponentInChildren<TMP_Text>(true)
        };
        t.m_textField.text = type switch
        {
            TextType.Heal => "+" + text,
            TextType.TooHard => Localization.instance.Localize("$msg_toohard"),
            TextType.Blocked => Localization.instance.Localize("$msg_blocked: ") + text,
            _ => text,
        };
        t.m_textField.color = type switch
        {
            TextType.Heal => new Color(0.5f, 1f, 0.5f, 0.7f),
            TextType.Resistant => new Color(0.6f, 0.6f, 0.6f, 1f),
            TextType.Weak => new Color(1f, 1f, 0.3f, 1f),
            TextType.Immune => new Color(0.6f, 0.6f, 0.6f, 1f),
            _ => mySelf ? new Color(1f, 0f, 0f, 1f) : Color.white,
        };
        m_worldTexts.Add(t);
    }

    public void LateUpdate()
    {
        float dt = Time.deltaTime;
        for (int i = m_worldTexts.Count - 1; i >= 0; i--)
        {
            WorldTextInstance t = m_worldTexts[i];
            t.m_timer += dt;
            if (t.m_timer > t.m_duration)
            {
                Object.Destroy(t.m_gui);
                m_worldTexts.RemoveAt(i);
                continue;
            }
            t.m_worldPos.y += dt;
            Color c = t.m_textField.color;
            c.a = 1f - Mathf.Pow(t.m_timer / t.m_duration, 3f);
            t.m_textField.color = c;
        }
    }
}
