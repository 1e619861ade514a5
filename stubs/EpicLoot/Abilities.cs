// Stands in for Epic Loot's ability bar (EpicLoot.Abilities.AbilityBar, AbilityIcon): the HUD row of the three abilities the player's gear grants, with their keys and cooldowns.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Abilities
{
    /// <summary>The HUD row: one icon per ability slot, each shown only while the slot holds an ability.</summary>
    public class AbilityBar : MonoBehaviour
    {
        public List<AbilityIcon> AbilityIcons = new List<AbilityIcon>();

        public static AbilityBar Create(Transform hud)
        {
            var bar = Ui.Add<AbilityBar>(hud, "EpicLootAbilityBar");
            for (int i = 0; i < 3; i++)
            {
                var icon = Ui.Add<AbilityIcon>(bar.transform, "AbilityIcon" + i);
                icon.Icon = Ui.Add<Image>(icon.transform, "Icon");
                icon.CooldownProgress = Ui.Add<Image>(icon.transform, "CooldownProgress");
                icon.CooldownProgress.type = Image.Type.Filled;
                icon.CooldownText = Ui.Add<Text>(icon.transform, "CooldownText");
                icon.Binding = Ui.Add<Text>(icon.transform, "Binding");
                icon.Slot = i;
                icon.Clear();
                bar.AbilityIcons.Add(icon);
            }
            return bar;
        }

        /// <summary>Puts an ability with its icon and cooldown in a slot, or clears the slot with a null icon.</summary>
        public void SetAbility(int slot, Sprite icon, float cooldown)
        {
            if (slot < 0 || slot >= AbilityIcons.Count) return;
            if (icon == null) AbilityIcons[slot].Clear();
            else AbilityIcons[slot].Set(icon, cooldown);
        }

        /// <summary>Uses the ability in a slot: it starts its cooldown, unless it is still cooling down.</summary>
        public bool Activate(int slot) => slot >= 0 && slot < AbilityIcons.Count && AbilityIcons[slot].Use();

        private void Update()
        {
            for (int i = 0; i < AbilityIcons.Count && i < EpicLoot.AbilityKeys.Length; i++)
                if (Input.GetKeyDown(EpicLoot.AbilityKeys[i].Value)) Activate(i);
        }
    }

    /// <summary>One slot: the ability's icon, its key, and the cooldown wipe and seconds while it recharges.</summary>
    public class AbilityIcon : MonoBehaviour
    {
        public Image Icon;
        public Image CooldownProgress;
        public Text CooldownText;
        public Text Binding;
        public int Slot;

        private float _cooldown, _left;

        public void Set(Sprite icon, float cooldown)
        {
            Icon.sprite = icon;
            _cooldown = cooldown;
            _left = 0f;
            gameObject.SetActive(true);
            Refresh();
        }

        public void Clear()
        {
            Icon.sprite = null;
            _cooldown = _left = 0f;
            Refresh();
            gameObject.SetActive(false);
        }

        public bool Use()
        {
            if (!gameObject.activeSelf || _left > 0f) return false;
            _left = _cooldown;
            Refresh();
            return true;
        }

        private void Update()
        {
            if (_left > 0f) _left = Mathf.Max(0f, _left - Time.deltaTime);
            Refresh();
        }

        private void Refresh()
        {
            bool cooling = _left > 0f && _cooldown > 0f;
            CooldownProgress.gameObject.SetActive(cooling);
            CooldownText.gameObject.SetActive(cooling);
            CooldownProgress.fillAmount = cooling ? _left / _cooldown : 0f;
            CooldownText.text = cooling ? Mathf.CeilToInt(_left).ToString() : "";
            KeyCode key = EpicLoot.AbilityKeys != null && Slot < EpicLoot.AbilityKeys.Length ? EpicLoot.AbilityKeys[Slot].Value : KeyCode.None;
            Binding.text = key == KeyCode.None ? "" : key.ToString();
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
    static class AddAbilityBar
    {
        static void Postfix(Hud __instance)
        {
            Transform root = __instance.m_rootObject != null ? __instance.m_rootObject.transform : __instance.transform;
            if (root.GetComponentInChildren<AbilityBar>(true) == null) AbilityBar.Create(root);
        }
    }
}
