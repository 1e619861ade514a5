/*
 * Reads and rewrites the private key list of the game's keyboard and mouse settings page through
 * reflection, and replaces three of its methods with versions that act on every key in that list.
 * Before and After work as a pair around a change to the page: Before records each key's Button
 * with its list index, and After points each key's transform field at that Button's parent. The
 * Harmony prefixes enable or disable, relabel and unhook every key's Button and return false to
 * skip the game's method, returning true to let it run when the list or something it needs is
 * missing.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using Valheim.SettingsGui;
using UnityEngine;
using UnityEngine.UI;

namespace PriteVel
{
    internal static class KeyBinds
    {
        private static readonly FieldInfo KeyList = AccessTools.Field(typeof(KeyboardMouseSettings), "m_keys");
        private static readonly FieldInfo KeyTransform = AccessTools.Field(AccessTools.TypeByName("Valheim.SettingsGui.KeySetting"), "m_keyTransform");
        private static readonly FieldInfo KeyName = AccessTools.Field(AccessTools.TypeByName("Valheim.SettingsGui.KeySetting"), "m_keyName");
        private static readonly MethodInfo BoundKeyText = AccessTools.Method(typeof(Localization), "GetBoundKeyString", new Type[] { typeof(string), typeof(bool) });
        private const string KeySettingType = "Valheim.SettingsGui.KeySetting";
        private const bool ShowAlternatives = true;

        private static IList Keys(KeyboardMouseSettings settings)
        {
            // Null when the field was not found or its value is not an IList.
            return KeyList?.GetValue(settings) as IList;
        }

        // Each key's Button is recorded with its index in the key list.
        internal static List<(int, Button)> Before(Transform page)
        {
            List<(int, Button)> buttons = new List<(int, Button)>();
            KeyboardMouseSettings settings = page.GetComponent<KeyboardMouseSettings>();
            IList keys = settings != null ? Keys(settings) : null;
            if (keys == null)
                return buttons;
            for (int i = 0; i < keys.Count; i++)
            {
                // Buttons are searched for under the key's transform, inactive ones included; keys
                // without a Button are left out, so the recorded indexes may skip.
                Transform found = KeyTransform.GetValue(keys[i]) as Transform;
                Button button = found != null ? found.GetComponentInChildren<Button>(true) : null;
                if (button != null)
                    buttons.Add((i, button));
            }
            return buttons;
        }

        // Each recorded key is pointed back at its Button's parent.
        internal static void After(Transform page, List<(int, Button)> found)
        {
            KeyboardMouseSettings settings = page.GetComponent<KeyboardMouseSettings>();
            IList keys = settings != null ? Keys(settings) : null;
            if (keys == null)
                return;
            foreach ((int id, Button button) in found)
            {
                // Entries whose Button has been destroyed, or whose index is past the end of the
                // current list, are skipped.
                if (button == null || id >= keys.Count)
                    continue;
                object key = keys[id];
                KeyTransform.SetValue(key, button.transform.parent);
                // Writing the entry back matters if the entries are value types: the IList indexer
                // then returns a boxed copy, and SetValue changes only that copy.
                keys[id] = key;
            }
        }

        private static Button ButtonOf(object key)
        {
            return (KeyTransform.GetValue(key) as Transform)?.GetComponentInChildren<Button>(true);
        }

        // Every key in the list gets its Button enabled or disabled.
        [HarmonyPatch(typeof(KeyboardMouseSettings), "EnableKeys")]
        private static class EnableEveryKey
        {
            /// <summary>
            /// __0 is the method's first argument, the enabled state copied to every Button's
            /// interactable flag.
            /// </summary>
            private static bool Prefix(KeyboardMouseSettings __instance, bool __0)
            {
                IList keys = Keys(__instance);
                if (keys == null)
                    return true;
                foreach (object key in keys)
                {
                    Button button = ButtonOf(key);
                    if (button != null)
                        button.interactable = __0;
                }
                return false;
            }
        }

        // Every key in the list shows its bound key text.
        [HarmonyPatch(typeof(KeyboardMouseSettings), "UpdateBindings")]
        private static class ShowEveryKey
        {
            private static bool Prefix(KeyboardMouseSettings __instance)
            {
                IList keys = Keys(__instance);
                if (keys == null || BoundKeyText == null || Localization.instance == null)
                    return true;
                foreach (object key in keys)
                {
                    TMP_Text label = ButtonOf(key)?.GetComponentInChildren<TMP_Text>(true);
                    if (label != null)
                        label.text = (string)BoundKeyText.Invoke(Localization.instance, new object[] { KeyName.GetValue(key), ShowAlternatives });
                }
                return false;
            }
        }

        // When the page goes, every key's Button loses its listeners and the list is emptied.
        [HarmonyPatch(typeof(KeyboardMouseSettings), "OnDestroy")]
        private static class ClearEveryKey
        {
            private static bool Prefix(KeyboardMouseSettings __instance)
            {
                IList keys = Keys(__instance);
                if (keys == null)
                    return true;
                foreach (object key in keys)
                {
                    Button button = ButtonOf(key);
                    if (button != null)
                        button.onClick.RemoveAllListeners();
                }
                // The list is emptied only after every Button is unhooked; returning false skips
                // the game's own OnDestroy.
                keys.Clear();
                return false;
            }
        }
    }
}
