using System.Linq;
using PriteVel.Example;
using TMPro;
using UnityEngine;
using Xunit;
using static PriteVel.Tests.Jobs01Tests;

namespace PriteVel.Tests
{
    /// <summary>Jobs that start from the game's own flows: building, crafting, the map, the table, vehicles and the server.</summary>
    public class GameFlowTests
    {
        // ---------------------------------------------------------- building ---

        [Fact]
        public void A_placed_piece_takes_what_the_bag_lacks_from_nearby_chests()
        {
            Player p = Enter(out Container chest);
            chest.GetInventory().AddItem("Wood", 15, 1, 0, 0L, "");
            var wall = new GameObject("wood_wall");
            wall.transform.SetParent(WorldSession.PrefabRoot, false);
            wall.AddComponent<ZNetView>();
            wall.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 30 } };
            var table = new GameObject("HammerPieces").AddComponent<PieceTable>();
            table.transform.SetParent(WorldSession.PrefabRoot, false);
            table.m_pieces.Add(wall);
            var hammer = WorldSession.AddItemPrefab("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool);
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            p.EquipItem(p.GetInventory().AddItem("Hammer", 1, 1, 0, 0L, ""));
            Host.Frame(5);

            Input.Tap(KeyCode.Mouse0);
            Host.Frame(2);
            Assert.Single(Object.FindObjectsByType<Piece>(FindObjectsSortMode.None), x => x.name == "wood_wall");
            Assert.Equal(0, Count(p.GetInventory(), "Wood"));
            Assert.Equal(5, Count(chest.GetInventory(), "Wood"));
            Run.Quit();
        }

        // ---------------------------------------------------------- crafting ---

        [Fact]
        public void A_queued_craft_the_player_cannot_pay_for_is_refused()
        {
            Player p = Enter(UpdateWizard.Path.Keep, out _);
            Recipe(p, "Raft", ItemDrop.ItemData.ItemType.Misc, Skills.SkillType.None, "Wood", 30);
            CraftQueue.Clear();
            GameHost.OpenInventory(); Host.Frame(10);
            var desc = InventoryGui.instance.m_crafting.GetComponentsInChildren<RectTransform>().First(t => t.name == "elrivia-queue").parent;
            Click(desc.Find("elrivia-queue/Queue"));
            Host.Frame(3);
            Assert.Equal("Not enough for [item_raft] ×1", Toast());
            Assert.Equal(0, p.GetInventory().CountItems("$item_raft"));
            Run.Quit();
        }
    }
}
