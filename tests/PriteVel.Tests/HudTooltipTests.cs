/*
 * Drives a running game session frame by frame to check the HUD and tooltips. Each test enters a
 * world, changes input, config or world state, steps frames with Host.Frame, then reads UI text
 * from objects found by name, and ends with Run.Quit so the next test starts a new session. KeyRow
 * helps the item card test: it hovers the wood cell afresh each time, so a config change shows up
 * on the next read.
 */
using System.Linq;
using BepInEx.Configuration;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PriteVel.Tests
{
    /// <summary>The HUD and tooltips: the item card's compare hint, the Ross Portals window after a reload, the compass's count.</summary>
    public class HudTooltipTests
    {
        // The item card's key row for the wood in the bag, the pointer brought onto its cell afresh.
        static string[] KeyRow(Player p)
        {
            // Single throws unless the bag holds exactly one stack whose shared name is
            // $item_wood, so the starting inventory must hold one wood stack.
            var wood = p.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_wood");
            var cell = InventoryGui.instance.m_playerGrid.GetElement(wood.m_gridPos.x, wood.m_gridPos.y, p.GetInventory().GetWidth());
            // Pointing at (5,5) first moves the pointer off the cell, so the next point-at is a
            // new enter and the card is built again with the current settings.
            EventSystem.PointAt(new Vector2(5, 5)); Host.Frame(2);
            EventSystem.PointAt(AchievementsToEquipmentTests.At(cell.transform)); Host.Frame(40);
            // Only the texts under the "Keys" child of the card are returned; First throws if the
            // card has no such child.
            return CampfireScreenTests.Texts(GameObject.Find("elrivia-itemtip").GetComponentsInChildren<Transform>().First(t => t.name == "Keys"));
        }

        [Fact]
        public void The_item_card_names_the_pin_key_for_Compare_while_pinning_is_on()
        {
            Player p = AchievementsToEquipmentTests.Enter(out _);
            GameHost.OpenInventory(); Host.Frame(5);
            var keys = KeyRow(p);
            // Before any change, the default pin key F is shown and Compare is the row's last
            // entry.
            Assert.Equal("Compare", keys.Last());
            Assert.Contains("F", keys);
            // Rebinding takes effect without reopening the inventory, because KeyRow hovers the
            // cell again.
            Extras.PinKey.Value = new KeyboardShortcut(KeyCode.G);
            keys = KeyRow(p);
            Assert.Contains("G", keys);
            Assert.DoesNotContain("F", keys);
            Extras.PinTooltips.Value = false;
            // With pinning off, the whole Compare entry leaves the row, not just the key.
            Assert.DoesNotContain("Compare", KeyRow(p));
            Run.Quit();
        }

        [Fact]
        public void The_Ross_Portals_window_is_dressed_again_after_the_plugin_loads_a_second_time()
        {
            AchievementsToEquipmentTests.Enter(out _, "RossPortals");
            // The second Enter with the same plugin name tears the first load down, so the portal
            // window must be dressed by hooks set up again on the reload.
            Player p = AchievementsToEquipmentTests.Enter(out _, "RossPortals");   // the plugin torn down and loaded again
            // A minimal portal prefab with a ZNetView and a TeleportWorld is registered so
            // WorldSession.Spawn can create it by name two units to the player's right.
            var prefab = new GameObject("portal_wood");
            prefab.transform.SetParent(WorldSession.PrefabRoot, false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<TeleportWorld>();
            WorldSession.AddPrefab(prefab);
            var portal = WorldSession.Spawn("portal_wood", p.transform.position + Vector3.right * 2f);
            AchievementsToEquipmentTests.Use(p, portal, false);
            var panel = GameObject.Find("PortalConfigPanel").transform;
            // The "elrivia-panel" child and the "Show on map" text only appear once the window has
            // been dressed.
            Assert.NotNull(panel.Find("elrivia-panel"));
            Assert.Contains("Show on map", CampfireScreenTests.Texts(panel));
            Run.Quit();
        }

        [Fact]
        public void The_compass_dims_the_count_of_pins_merged_into_one()
        {
            Player p = AchievementsToEquipmentTests.Enter(out _);
            // Every map icon type gets a blank 8x8 sprite so the pins have a sprite to draw with.
            foreach (var s in Minimap.instance.m_icons) s.m_icon = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), Vector2.zero);
            // Camp lies 123 m straight ahead along +z, and Ore about 150 m ahead, only 3 m to the
            // side, so from the player both pins sit at nearly the same bearing.
            Minimap.instance.AddPin(p.transform.position + new Vector3(0, 0, 123), Minimap.PinType.Icon0, "Camp", true, false);
            Minimap.instance.AddPin(p.transform.position + new Vector3(3, 0, 150), Minimap.PinType.Icon1, "Ore", true, false);
            // An identity rotation points the camera along +z, so both pins lie ahead on the
            // compass.
            GameCamera.instance.transform.rotation = Quaternion.identity;
            Host.Frame(3);
            var compass = Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).First(t => t.name == "Compass");
            // The first compass marker carries both pins: its distance text ends in a dimmed "+1"
            // tag counting the second, merged pin.
            Assert.Equal("125 m <color=#FFFFFF99>+1</color>", compass.Find("Pin0/Dist").GetComponent<TextMeshProUGUI>().text);
            Run.Quit();
        }
    }
}
