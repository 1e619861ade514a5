/*
 * Reads configurable keyboard shortcuts and, on each Tick call, runs in-game actions for the local
 * player: pinging the spot under the crosshair, toggling the Character window, moving items
 * between the inventory and nearby chests, merging and sorting, and chest-panel actions while a
 * chest is open. Bind must run first; before it runs the entries are null, so Down returns false
 * and the Harmony prefix exits early. The prefix on Player.SetControls stops the mouse button
 * bound to the ping shortcut from also attacking or blocking while its modifiers are held. Free
 * blocks every key while text entry, chat, console, menu, map, config page or store is up.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace PriteVel;

[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
internal static class PingNoAttack
{
    /// <summary>
    /// Clears the ref control flags before SetControls reads them, and only for the local player.
    /// With the default Mouse2 plus LeftAlt, holding Left Alt alone clears secondaryAttack and
    /// secondaryAttackHold, whether or not the middle button is pressed.
    /// </summary>
    private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
    {
        if (__instance != Player.m_localPlayer || HotKeys.Ping == null) return;
        var k = HotKeys.Ping.Value;
        // Only a main key in the Mouse0 to Mouse2 range is handled here; keyboard ping keys never
        // touch combat input.
        if (k.MainKey < KeyCode.Mouse0 || k.MainKey > KeyCode.Mouse2) return;
        // A mouse shortcut with no modifiers is left alone, so the button keeps its normal use;
        // otherwise every click of it would be suppressed.
        if (!k.Modifiers.Any() || !k.Modifiers.All(Input.GetKey)) return;
        if (k.MainKey == KeyCode.Mouse0) { attack = attackHold = false; }
        else if (k.MainKey == KeyCode.Mouse1) { block = blockHold = false; }
        else { secondaryAttack = secondaryAttackHold = false; }
    }
}

internal static class HotKeys
{
    /// <summary>
    /// Null until Bind runs, which is why Down and the prefix both check for null.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> Tracker, Ping, CharacterWindow, QuickStack, Restock, Merge, Sort,
        PutAll, PutSimilar, TakeAll, TakeSimilar, ChestSort;

    /// <summary>
    /// Entries that default to KeyCode.None start unbound, because Down rejects a None main key.
    /// </summary>
    internal static void Bind(ConfigFile c)
    {
        Tracker = c.Bind("Keys", "Tracker", new KeyboardShortcut(KeyCode.U), "Folds the achievement tracker to its header and back (was Y, which EpicLoot's Spirit Animal uses).");
        Ping = c.Bind("Keys", "PingAtCrosshair", new KeyboardShortcut(KeyCode.Mouse2, KeyCode.LeftAlt),
            "Pings the spot under the crosshair for everyone, without opening the map.");
        CharacterWindow = c.Bind("Keys", "CharacterWindow", new KeyboardShortcut(KeyCode.K), "Minimal look: opens and closes the Character window (Tab opens the Bag and Crafting).");
        QuickStack = c.Bind("Keys", "QuickStack", new KeyboardShortcut(KeyCode.P), "Puts what nearby chests already hold into them (Chest Range), inventory open or closed.");
        Restock = c.Bind("Keys", "Restock", new KeyboardShortcut(KeyCode.L), "Tops up your stacks from nearby chests, inventory open or closed.");
        Merge = c.Bind("Keys", "Merge", new KeyboardShortcut(KeyCode.None), "Merges split stacks in your inventory.");
        Sort = c.Bind("Keys", "Sort", new KeyboardShortcut(KeyCode.None), "Sorts your inventory (same order as the Sort button).");
        PutAll = c.Bind("Keys", "PutAll", new KeyboardShortcut(KeyCode.None), "Open chest: put everything in.");
        PutSimilar = c.Bind("Keys", "PutSimilar", new KeyboardShortcut(KeyCode.None), "Open chest: put in what it already holds.");
        TakeAll = c.Bind("Keys", "TakeAll", new KeyboardShortcut(KeyCode.None), "Open chest: take everything.");
        TakeSimilar = c.Bind("Keys", "TakeSimilar", new KeyboardShortcut(KeyCode.None), "Open chest: top up the stacks you carry.");
        ChestSort = c.Bind("Keys", "ChestSort", new KeyboardShortcut(KeyCode.None), "Open chest: sort it.");
    }

    // Only in-game and not typing.
    internal static bool Free()
    {
        if (Typing.Active) return false;
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;
        if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return false;
        if (ConfigPage.Open != null) return false;
        return !StoreGui.IsVisible();
    }

    /// <summary>
    /// True only on the frame the shortcut is pressed, so holding a key fires its action once.
    /// </summary>
    private static bool Down(ConfigEntry<KeyboardShortcut> k)
        => k != null && k.Value.MainKey != KeyCode.None && k.Value.IsDown();

    // Ping where the crosshair points.
    private static void PingAhead()
    {
        var cam = GameCamera.instance;
        if (cam == null || Chat.instance == null) return;
        var r = new Ray(cam.transform.position, cam.transform.forward);
        // Rays up to 1000 units against these layers only; with no hit, no ping is sent and no
        // toast is shown.
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        if (Physics.Raycast(r, out var hit, 1000f, mask))
        {
            Chat.instance.SendPing(hit.point);
            ActionToast.Show("Pinged the spot you aim at", true);
        }
    }

    internal static void Tick()
    {
        var p = Player.m_localPlayer;
        if (p == null || !Free()) return;
        // Ping is skipped while the inventory is open, even though Free allows it.
        if (Down(Ping) && !InventoryGui.IsVisible()) PingAhead();
        if (Down(CharacterWindow)) InventoryStyle.ToggleCharacter();
        // [Chests] ToChestsButton off, or Dverger Automation's storage taking over, turns the keys off.
        if (Down(QuickStack) && Extras.ToChestsButton.Value && !DvergrAutomation.HidesStorageButtons && !Qss.OwnsKey(QuickStack.Value) && !Pov.QuickStack(p))
        {
            // ToChests runs only when Pov.QuickStack returns false. The returned count picks the
            // message and the toast's success flag, so zero shows the nothing-nearby text.
            int n = InvActions.ToChests(p);
            ActionToast.Show(n > 0 ? $"Stacked {n} into nearby chests" : "Nothing to stack nearby", n > 0);
        }
        if (Down(Restock) && !DvergrAutomation.HidesStorageButtons && !Qss.OwnsKey(Restock.Value))
        {
            int n = InvActions.Restock(p);
            ActionToast.Show(n > 0 ? $"Restocked {n} from nearby chests" : "Nothing to restock nearby", n > 0);
        }
        if (Down(Merge) && !DvergrAutomation.HidesStorageButtons && !Qss.OwnsKey(Merge.Value))
            ActionToast.Show(InvActions.Merge(p) ? "Merged your stacks" : "Nothing to merge", true);
        // Unlike the three keys above, Sort is not blocked by HidesStorageButtons; InvActions.Sort
        // runs only when Pov.Sort returns false.
        if (Down(Sort) && !Qss.OwnsKey(Sort.Value) && !Pov.Sort(p))
        {
            InvActions.Sort(p);
            ActionToast.Show("Sorted your inventory", true);
        }

        // The chest keys only work while a chest panel is open.
        if (ChestPanel.Open == null) return;
        string say = null;
        // Each pressed key overwrites say, so if several fire in one frame, every action runs but
        // only the last message is shown; a null result shows no toast.
        if (Down(PutAll)) say = ChestPanel.Put(false);
        if (Down(PutSimilar)) say = ChestPanel.Put(true);
        if (Down(TakeAll)) say = ChestPanel.Take(false);
        if (Down(TakeSimilar)) say = ChestPanel.Take(true);
        if (Down(ChestSort)) say = ChestPanel.DoSort();
        if (say != null) ActionToast.Show(say, true);
    }
}
