using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PriteVel;

//  Trader shop slots as full item tooltips: fed the offered
//  articles' data in the offered order.
[HarmonyPatch(typeof(StoreGui), "FillList")]
internal static class TraderTooltips
{
    private const int AnyQuality = -1;
    private const int SmallestStack = 1;  //  A stack is at least one item.

    private static void Postfix(List<GameObject> ___m_itemList, Trader ___m_trader)
    {
        if (!Extras.TraderTooltips.Value || ___m_itemList == null || ___m_trader == null) return;

        try
        {
            //  The same article order the store filled its list in.
            var articles = ___m_trader.GetAvailableItems();
            // The two lists may differ in length, so only pairs present in both are fed.
            var count = Mathf.Min(articles.Count, ___m_itemList.Count);
            for (var index = 0; index < count; ++index)
            {
                var prefab = articles[index].m_prefab;
                var slot = ___m_itemList[index];
                var tip = slot != null ? slot.GetComponentInChildren<UITooltip>(true) : null;
                if (prefab == null || tip == null) continue;

                var data = prefab.m_itemData.Clone();  //  Never the prefab's own.
                data.m_dropPrefab = prefab.gameObject;
                // An article stack of 0 shows as 1. Other stacks show as given.
                data.m_stack = Mathf.Max(SmallestStack, articles[index].m_stack);
                // data is declared inside the loop, so each slot's closure keeps its own item.
                ItemTip.For(tip, () => data, AnyQuality, false, false, null);
            }
        }
        catch (Exception error)
        {
            // Slots already fed keep their tooltips. The rest stay as the store left them.
            Log.Warn("trader tooltips failed: " + error.Message);
        }
    }
}
