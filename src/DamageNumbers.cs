using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
  /// <summary>
  /// Damage numbers wear the system's styling. After vanilla builds a number, this sets the
  /// Norse font with a shadowed material, then colours and sizes it by what it *is*: red for
  /// damage you take (muted when it is zero), the stamina tone for weak spots, blue when resisted
  /// or immune, the accent for heals, dim for blocked and too-hard hits, ember for bonus damage;
  /// normal damage stays white. All but bonus numbers linger for 0.8 seconds.
  /// </summary>
  [HarmonyPatch(typeof(DamageText), "AddInworldText")]
  internal static class DamageNumbers
  {
    internal static ConfigEntry<bool> On;
    // field handles of vanilla's private text entry, resolved from the first entry's type
    private static System.Reflection.FieldInfo _field, _duration, _gui;

    private static readonly AccessTools.FieldRef<DamageText, IList> Texts =
      AccessTools.FieldRefAccess<DamageText, IList>("m_worldTexts");

    internal static void Bind(ConfigFile c) => On = c.Bind("HUD", "DamageNumbers", true,
      "Damage numbers in Elrivia's style: Norse lettering, amber for weak spots, blue when resisted, red for damage you take.");

    private static void Postfix(DamageText __instance, DamageText.TextType type, string text, bool mySelf)
    {
      // On stays null until Bind has run, so a number raised before that keeps vanilla's look.
      if (On == null || On.Value == false) return;
      var list = Texts(__instance);
      if (list == null || list.Count == 0) return;
      var entry = list[list.Count - 1]; // the number vanilla created just now
      // The field handles are resolved once, from the first entry's runtime type, and reused for
      // every later number.
      if (_field == null)
      {
        var ty = entry.GetType();
        _field = AccessTools.Field(ty, "m_textField");
        _duration = AccessTools.Field(ty, "m_duration");
      }
      var label = _field?.GetValue(entry) as TMP_Text;
        if (label == null) return;

        var theme = Plugin.Instance.ThemeData;

      // size first: at least 12, graded by what the hit is
      float size = Mathf.Max(label.fontSize, 12f);
      // The grade multiplies the base size. With a vanilla size of 16, normal damage comes out at
      // 30, weak spots at 40 and resisted at 22. A size of 10 is first raised to 12, giving 12 ×
      // 30/16 = 22.5 for normal damage.
      float grade = 30f / 16f;
      Color colour = Color.white;
      // Incoming styling covers only the types ordered at or before Immune in the enum. A text of
      // exactly "0" takes the mute tone, and every other incoming number takes the health tone.
      if (mySelf && type <= DamageText.TextType.Immune) // incoming: red, 0 = blocked
        colour = text == "0" ? Theme.C(theme.mute) : Theme.C(theme.health);
      else
        switch (type)
        {
          case DamageText.TextType.Weak: colour = Theme.C(theme.stamina); grade = 40f / 16f; break;
          case DamageText.TextType.Resistant:
          case DamageText.TextType.Immune: colour = new Color32(159, 182, 200, 255); grade = 22f / 16f; break;
          case DamageText.TextType.Heal: colour = Theme.C(theme.accent); break;
          case DamageText.TextType.TooHard:
          case DamageText.TextType.Blocked: colour = Theme.C(theme.dim); grade = 24f / 16f; break;
          case DamageText.TextType.Bonus: colour = Theme.C(theme.ember); grade = 30f / 16f; break;
          default: break; // normal damage: white
        }

      // then the system's face, whatever the HUD is set to, and a shadowed material
      label.font = Fonts.Norse;
      var mat = Fonts.Shadowed(Fonts.Norse);
      // When no shadowed material is available, the label keeps its current material rather than
      // being given null.
      if (mat != null) label.fontSharedMaterial = mat;
      label.color = colour;
      // Auto-sizing is turned off first so that the fixed size set next is not recomputed.
      label.enableAutoSizing = false;
      label.fontSize = size * grade;

      // Without the duration handle the number keeps vanilla's lifetime; the null-conditional call
      // skips the write.
      if (type != DamageText.TextType.Bonus) // bonus numbers keep vanilla's duration
        _duration?.SetValue(entry, Linger);
    }

    const float Linger = 0.8f;

    /// <summary>Destroys every damage number still drifting and empties vanilla's list.</summary>
    internal static void Clear()
    {
      var dt = DamageText.instance;
      if (dt == null) return;
      var list = Texts(dt);
      if (list == null || list.Count == 0) return;
      // The gui handle is resolved once, from the first entry's type.
      if (_gui == null) _gui = AccessTools.Field(list[0].GetType(), "m_gui");
      foreach (var entry in list)
      {
        var go = _gui?.GetValue(entry) as GameObject;
        if (go != null) Object.Destroy(go);
      }
      // The list is emptied after the objects are destroyed, so it holds no entries for destroyed
      // numbers.
      list.Clear();
    }
  }
}
