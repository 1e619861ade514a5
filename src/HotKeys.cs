/*
 * Reads eleven keyboard shortcuts from the "Keys" config section and acts on them for the local
 * player. Bind has to run first; until it does, every entry is null and Down ignores it. Tick does
 * nothing while Free reports that a chat, console, text box, menu, map, config page or store has
 * the keyboard. The four inventory keys are skipped when Qss.OwnsKey claims the same shortcut. The
 * chest keys only work while ChestPanel.Open is set.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace PriteVel
{
    /// Binds and runs the hotkeys.
    internal static class HotKeys
    {
        internal static ConfigEntry<KeyboardShortcut> Tracker, Ping, QuickStack, Restock,
            Merge, Sort, PutAll, PutSimilar, TakeAll, TakeSimilar, ChestSort;

        /// <summary>
        /// Merge and the keys after it default to an empty KeyboardShortcut, so their MainKey is
        /// None and they never fire until the user assigns one.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            Tracker     = c.Bind("Keys", "Tracker", new KeyboardShortcut(KeyCode.U),
                "Folds the achievement tracker to its header and back (was Y, which EpicLoot's Spirit Animal uses).");
            Ping        = c.Bind("Keys", "PingAtCrosshair", new KeyboardShortcut(KeyCode.Mouse2, KeyCode.LeftAlt),
                "Pings the spot under the crosshair for everyone, without opening the map.");
            QuickStack  = c.Bind("Keys", "QuickStack", new KeyboardShortcut(KeyCode.P), "Puts what nearby chests already hold into them (Chest Range), inventory open or closed.");
            Restock     = c.Bind("Keys", "Restock", new KeyboardShortcut(KeyCode.L), "Tops up your stacks from nearby chests, inventory open or closed.");
            Merge       = c.Bind("Keys", "Merge", new KeyboardShortcut(), "Merges split stacks in your inventory.");
            Sort        = c.Bind("Keys", "Sort", new KeyboardShortcut(), "Sorts your inventory (same order as the Sort button).");
            PutAll      = c.Bind("Keys", "PutAll", new KeyboardShortcut(), "Open chest: put everything in.");
            PutSimilar  = c.Bind("Keys", "PutSimilar", new KeyboardShortcut(), "Open chest: put in what it already holds.");
            TakeAll     = c.Bind("Keys", "TakeAll", new KeyboardShortcut(), "Open chest: take everything.");
            TakeSimilar = c.Bind("Keys", "TakeSimilar", new KeyboardShortcut(), "Open chest: top up the stacks you carry.");
            ChestSort   = c.Bind("Keys", "ChestSort", new KeyboardShortcut(), "Open chest: sort it.");
        }

        /// A plain, unclaimed keypress - nothing open, nobody typing.
        internal static bool Free() => !Typing.Active
            && !ChatFocused()
            && !Console.IsVisible()
            && !TextInput.IsVisible()
            && !Menu.IsVisible()
            && !Minimap.IsOpen()
            && ConfigPage.Open == null
            && !StoreGui.IsVisible();

        static bool ChatFocused() => Chat.instance != null && Chat.instance.HasFocus();

        /// <summary>
        /// The null check covers Tick running before Bind, and the None check keeps unassigned
        /// shortcuts from firing.
        /// </summary>
        static bool Down(ConfigEntry<KeyboardShortcut> k) => k != null && k.Value.MainKey != KeyCode.None && k.Value.IsDown();

        static void PingAhead()
        {
            var cam = GameCamera.instance;
            if (cam == null || Chat.instance == null) return;
            RaycastHit hit;
            var ray = new Ray(cam.transform.position, cam.transform.forward);
            // The ray reaches 1000 units and only hits these layers. On a miss nothing is pinged
            // and no toast appears.
            var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            if (Physics.Raycast(ray, out hit, 1000f, mask))
            {
                Chat.instance.SendPing(hit.point);
                ActionToast.Show("Pinged the spot you aim at", true);
            }
        }

        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            if (p == null || !Free()) return;

            // Ping is skipped while the inventory is open, so a click there does not also ping.
            if (Down(Ping) && !InventoryGui.IsVisible()) PingAhead();

            // When nothing moves, the count n is 0 and the toast is flagged unsuccessful. The
            // Restock key works the same way.
            if (Down(QuickStack) && !Qss.OwnsKey(QuickStack.Value))
            { var n = InvActions.ToChests(p); ActionToast.Show(n > 0 ? "Stacked " + n + " into nearby chests" : "Nothing to stack nearby", n > 0); }
            if (Down(Restock) && !Qss.OwnsKey(Restock.Value))
            { var n = InvActions.Restock(p); ActionToast.Show(n > 0 ? "Restocked " + n + " from nearby chests" : "Nothing to restock nearby", n > 0); }
            if (Down(Merge) && !Qss.OwnsKey(Merge.Value))
            { bool did = InvActions.Merge(p); ActionToast.Show(did ? "Merged your stacks" : "Nothing to merge", true); }
            if (Down(Sort) && !Qss.OwnsKey(Sort.Value))
            { InvActions.Sort(p); ActionToast.Show("Sorted your inventory", true); }

            // The inventory keys above run whether or not a chest is open. Only the five keys
            // below need ChestPanel.Open.
            if (ChestPanel.Open == null) return;
            string msg = null;
            // If several chest keys go down in the same frame, each action runs in this order and
            // msg keeps only the last result, which may be null.
            if (Down(PutAll)) msg = ChestPanel.Put(false);
            if (Down(PutSimilar)) msg = ChestPanel.Put(true);
            if (Down(TakeAll)) msg = ChestPanel.Take(false);
            if (Down(TakeSimilar)) msg = ChestPanel.Take(true);
            if (Down(ChestSort)) msg = ChestPanel.DoSort();
            if (msg != null) ActionToast.Show(msg, true);
        }
    }
}
