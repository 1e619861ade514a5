// Stands in for Valheim's world-modifier window (ServerOptionsGUI) and its keys (KeyUI, KeyButton, KeySlider, KeyToggle).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public enum WorldPresets { Default, Custom, Normal, Casual, Easy, Hard, Hardcore, Immersive, Hammer }

public enum WorldModifiers { Default, Combat, DeathPenalty, Resources, Raids, Portals }

public enum WorldModifierOption { Default, None, Less, More, MuchLess, MuchMore, VeryEasy, Easy, Hard, VeryHard, Casual, VeryCasual, Hardcore, Most, Max }

public class ServerOptionsGUI : MonoBehaviour
{
    private static KeyUI[] m_modifiers = new KeyUI[0];
    private static KeyButton[] m_presets = new KeyButton[0];
    private WorldPresets m_preset = WorldPresets.Default;

    public void Awake()
    {
        Transform presets = GuiKit.Node(transform, "Presets");
        foreach (WorldPresets p in new[] { WorldPresets.Casual, WorldPresets.Easy, WorldPresets.Normal, WorldPresets.Hard, WorldPresets.Hardcore, WorldPresets.Immersive, WorldPresets.Hammer })
        {
            GameObject go = GuiKit.Go(presets, p.ToString());
            KeyButton b = go.AddComponent<KeyButton>();
            b.m_preset = p;
            GuiKit.Button(go.transform, "Button", p.ToString()).onClick.AddListener(() => OnPresetButton(b));
        }
        Transform mods = GuiKit.Node(transform, "Modifiers");
        AddSlider(mods, WorldModifiers.Combat, new[] { WorldModifierOption.VeryEasy, WorldModifierOption.Easy, WorldModifierOption.Default, WorldModifierOption.Hard, WorldModifierOption.VeryHard });
        AddSlider(mods, WorldModifiers.DeathPenalty, new[] { WorldModifierOption.Casual, WorldModifierOption.VeryEasy, WorldModifierOption.Easy, WorldModifierOption.Default, WorldModifierOption.Hard, WorldModifierOption.Hardcore });
        AddSlider(mods, WorldModifiers.Resources, new[] { WorldModifierOption.MuchLess, WorldModifierOption.Less, WorldModifierOption.Default, WorldModifierOption.More, WorldModifierOption.MuchMore, WorldModifierOption.Most });
        AddSlider(mods, WorldModifiers.Raids, new[] { WorldModifierOption.None, WorldModifierOption.MuchLess, WorldModifierOption.Less, WorldModifierOption.Default, WorldModifierOption.More, WorldModifierOption.MuchMore });
        AddSlider(mods, WorldModifiers.Portals, new[] { WorldModifierOption.Casual, WorldModifierOption.Default, WorldModifierOption.Hard, WorldModifierOption.VeryHard });
        foreach (string key in new[] { "nobuildcost", "playerevents", "passivemobs", "nomap" })
        {
            GameObject go = GuiKit.Go(mods, key);
            KeyToggle t = go.AddComponent<KeyToggle>();
            t.m_enabledKey = key;
            t.m_toolTip = "$menu_" + key + "_tooltip";
            t.Build();
        }
        m_modifiers = GetComponentsInChildren<KeyUI>(true);
        m_presets = GetComponentsInChildren<KeyButton>(true);
        GuiKit.Button(transform, "Done", "$menu_done").onClick.AddListener(() => FejdStartup.instance?.OnServerOptionsDone());
    }

    private static void AddSlider(Transform parent, WorldModifiers modifier, WorldModifierOption[] options)
    {
        GameObject go = GuiKit.Go(parent, modifier.ToString());
        KeySlider s = go.AddComponent<KeySlider>();
        s.m_modifier = modifier;
        s.m_toolTip = "$menu_" + modifier.ToString().ToLowerInvariant() + "_tooltip";
        foreach (WorldModifierOption o in options)
        {
            var setting = new KeySlider.SliderSetting { m_name = "$menu_" + modifier.ToString().ToLowerInvariant() + "_" + o.ToString().ToLowerInvariant(), m_modifierValue = o };
            if (o != WorldModifierOption.Default) setting.m_keys.Add(modifier.ToString().ToLowerInvariant() + " " + o.ToString().ToLowerInvariant());
            s.m_settings.Add(setting);
        }
        s.Build();
    }

    /// <summary>Sets every key from the world's starting global keys.</summary>
    public void ReadKeys(World world)
    {
        if (world == null) return;
        foreach (KeyUI k in m_modifiers) k.SetKeys(world);
        m_preset = m_modifiers.All(k => k.IsDefault()) ? WorldPresets.Default : WorldPresets.Custom;
    }

    /// <summary>Writes every key back into the world's starting global keys.</summary>
    public void SetKeys(World world)
    {
        if (world == null) return;
        foreach (KeyUI k in m_modifiers) k.RemoveKeys(world);
        foreach (KeyUI k in m_modifiers) k.AddKeys(world);
    }

    public void OnPresetButton(KeyButton button)
    {
        m_preset = button.m_preset;
        foreach (KeyUI k in m_modifiers) k.SetPreset(button.m_preset);
    }

    public static void Initizalize(World world) => FejdStartup.instance?.m_serverOptions?.ReadKeys(world);
}

public abstract class KeyUI : MonoBehaviour
{
    public string m_toolTip = "";

    public abstract void SetKeys(World world);

    public abstract void RemoveKeys(World world);

    public abstract void AddKeys(World world);

    public abstract bool IsDefault();

    public virtual void SetPreset(WorldPresets preset) { }
}

public class KeyButton : MonoBehaviour
{
    public WorldPresets m_preset;
}

public class KeySlider : KeyUI
{
    [Serializable]
    public class SliderSetting
    {
        public string m_name = "";
        public WorldModifierOption m_modifierValue;
        public List<string> m_keys = new List<string>();
    }

    public WorldModifiers m_modifier;
    public List<SliderSetting> m_settings = new List<SliderSetting>();
    private Slider m_slider;
    private TMP_Text m_nameLabel;

    internal void Build()
    {
        m_slider = GuiKit.Add<Slider>(transform, "Slider");
        m_slider.wholeNumbers = true;
        m_slider.minValue = 0f;
        m_slider.maxValue = Mathf.Max(0, m_settings.Count - 1);
        m_slider.value = DefaultIndex();
        m_nameLabel = GuiKit.Text(transform, "Value");
        m_slider.onValueChanged.AddListener(_ => UpdateLabel());
        UpdateLabel();
    }

    private int DefaultIndex() => Mathf.Max(0, m_settings.FindIndex(s => s.m_modifierValue == WorldModifierOption.Default));

    private void UpdateLabel()
    {
        int i = Mathf.Clamp(Mathf.RoundToInt(m_slider.value), 0, m_settings.Count - 1);
        if (m_settings.Count > 0) m_nameLabel.text = Localization.instance.Localize(m_settings[i].m_name);
    }

    public override void SetKeys(World world)
    {
        int found = DefaultIndex();
        for (int i = 0; i < m_settings.Count; i++)
            if (m_settings[i].m_keys.Count > 0 && m_settings[i].m_keys.All(k => world.m_startingGlobalKeys.Contains(k))) found = i;
        m_slider.value = found;
    }

    public override void RemoveKeys(World world)
    {
        foreach (SliderSetting s in m_settings)
            foreach (string k in s.m_keys) world.m_startingGlobalKeys.Remove(k);
    }

    public override void AddKeys(World world)
    {
        int i = Mathf.Clamp(Mathf.RoundToInt(m_slider.value), 0, m_settings.Count - 1);
        if (m_settings.Count == 0) return;
        foreach (string k in m_settings[i].m_keys)
            if (!world.m_startingGlobalKeys.Contains(k)) world.m_startingGlobalKeys.Add(k);
    }

    public override bool IsDefault() => Mathf.RoundToInt(m_slider.value) == DefaultIndex();

    public override void SetPreset(WorldPresets preset)
    {
        int step = preset switch
        {
            WorldPresets.Casual => -2,
            WorldPresets.Easy => -1,
            WorldPresets.Hard => 1,
            WorldPresets.Hardcore => 2,
            _ => 0,
        };
        m_slider.value = Mathf.Clamp(DefaultIndex() + step, 0, m_settings.Count - 1);
    }
}

public class KeyToggle : KeyUI
{
    public string m_enabledKey = "";
    public string m_disabledKey = "";
    public bool m_defaultOn;
    private Toggle m_toggle;

    internal void Build()
    {
        m_toggle = GuiKit.Toggle(transform, "Toggle");
        m_toggle.isOn = m_defaultOn;
        GuiKit.Text(transform, "Label", "$menu_" + m_enabledKey);
    }

    public override void SetKeys(World world) => m_toggle.isOn = world.m_startingGlobalKeys.Contains(m_enabledKey);

    public override void RemoveKeys(World world)
    {
        world.m_startingGlobalKeys.Remove(m_enabledKey);
        if (m_disabledKey.Length > 0) world.m_startingGlobalKeys.Remove(m_disabledKey);
    }

    public override void AddKeys(World world)
    {
        string key = m_toggle.isOn ? m_enabledKey : m_disabledKey;
        if (key.Length > 0 && !world.m_startingGlobalKeys.Contains(key)) world.m_startingGlobalKeys.Add(key);
    }

    public override bool IsDefault() => m_toggle.isOn == m_defaultOn;

    public override void SetPreset(WorldPresets preset) => m_toggle.isOn = preset == WorldPresets.Hammer && m_enabledKey == "nobuildcost";
}
