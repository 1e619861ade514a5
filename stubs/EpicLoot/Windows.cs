// Stands in for the parts Epic Loot adds to the game's windows: its own text area in the texts window for its magic effects page, and its panel beside the trader's store.
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    /// <summary>The texts window gets a text area of its own, shown instead of the game's while an Epic Loot page is shown.</summary>
    [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.Awake))]
    static class AddMagicTextArea
    {
        static void Postfix(TextsDialog __instance)
        {
            Transform frame = __instance.transform.Find("Texts_frame");
            if (frame == null || frame.Find("EpicLootMagicTextArea") != null) return;
            RectTransform area = Ui.Node(frame, "EpicLootMagicTextArea");
            Ui.Add<TextMeshProUGUI>(area, "Topic");
            Ui.Add<TextMeshProUGUI>(area, "Text");
            area.gameObject.SetActive(false);
        }
    }

    [HarmonyPatch(typeof(TextsDialog), "ShowText")]
    static class ShowMagicText
    {
        static void Postfix(TextsDialog __instance, TextsDialog.TextInfo text)
        {
            Transform frame = __instance.transform.Find("Texts_frame");
            Transform area = frame != null ? frame.Find("EpicLootMagicTextArea") : null;
            Transform plain = frame != null ? frame.Find("TextArea") : null;
            if (area == null) return;
            bool ours = text is MagicEffectsTextInfo;
            area.gameObject.SetActive(ours);
            if (plain != null) plain.gameObject.SetActive(!ours);
            if (!ours) return;
            area.Find("Topic").GetComponent<TMP_Text>().text = Localization.instance.Localize(text.m_topic);
            area.Find("Text").GetComponent<TMP_Text>().text = Localization.instance.Localize(text.m_text);
        }
    }

    /// <summary>Its panel beside the trader's store (its bounties and stash), open while the store is.</summary>
    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
    static class ShowMerchantPanel
    {
        static void Postfix(StoreGui __instance)
        {
            Transform panel = __instance.transform.Find("MerchantPanel");
            if (panel == null)
            {
                RectTransform p = Ui.Node(__instance.transform, "MerchantPanel");
                Ui.Add<Image>(p, "Bkg");
                Ui.Add<TextMeshProUGUI>(p, "Title").text = "$mod_epicloot_merchant";
                RectTransform tabs = Ui.Node(p, "Tabs");
                foreach (string tab in new[] { "Bounties", "SecretStash" })
                {
                    Button b = Ui.Add<Button>(tabs, tab);
                    b.targetGraphic = b.gameObject.AddComponent<Image>();
                    Ui.Add<TextMeshProUGUI>(b.transform, "Text").text = "$mod_epicloot_" + tab.ToLowerInvariant();
                }
                Ui.Node(p, "List/Viewport/Content");
                panel = p;
            }
            panel.gameObject.SetActive(true);
        }
    }

    [HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Hide))]
    static class HideMerchantPanel
    {
        static void Postfix(StoreGui __instance)
        {
            Transform panel = __instance.transform.Find("MerchantPanel");
            if (panel != null) panel.gameObject.SetActive(false);
        }
    }
}
