// Stands in for the Jewelcrafting mod's plugin: its GUID, its slot settings, its items (put into the game's tables as the item table wakes) and the parts it adds to the game each frame.
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Jewelcrafting
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class Jewelcrafting : BaseUnityPlugin
    {
        public const string ModGUID = "org.bepinex.plugins.jewelcrafting";
        public const string ModName = "Jewelcrafting";
        public const string ModVersion = "1.0.0";

        public enum Toggle { Off = 0, On = 1 }

        /// <summary>On: necklaces are worn in a slot of their own instead of the utility slot.</summary>
        public static ConfigEntry<Toggle> necklaceSlot;
        /// <summary>On: rings are worn in a slot of their own instead of the utility slot.</summary>
        public static ConfigEntry<Toggle> ringSlot;

        private static Harmony _harmony;
        private static GameObject _prefabs;

        private void Awake()
        {
            necklaceSlot = Config.Bind("Slots", "NecklaceSlot", Toggle.On, "Necklaces are worn in a slot of their own.");
            ringSlot = Config.Bind("Slots", "RingSlot", Toggle.On, "Rings are worn in a slot of their own.");
            if (_prefabs == null)
            {
                // Prefabs live under an inactive holder kept across scenes, as item prefabs do.
                _prefabs = new GameObject("Jewelcrafting_Prefabs");
                _prefabs.SetActive(false);
                DontDestroyOnLoad(_prefabs);
            }
            GemStoneSetup.Setup(_prefabs.transform);
            _harmony ??= new Harmony(ModGUID);
            _harmony.PatchAll(typeof(Jewelcrafting).Assembly);
        }

        // A fresh engine (Host.Reset) has destroyed every object this keeps.
        static Jewelcrafting() { Host.Resetting += Forget; }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(ModGUID);
            _harmony = null;
            Forget();
        }

        /// <summary>Lets go of the windows' parts and the tables' owner; an open bag keeps what it holds.</summary>
        private static void Forget()
        {
            GemStones.AddFakeSocketsContainer.Forget();
            GemStones.AddSocketAddingTab.tab = null;
            GemStones.AddSocketIcons.socketingButton = null;
            GemStones.AddSocketIcons.containerCloseContainer = null;
            Synergy.activeSynergyDisplay = null;
            Visual.visuals.Clear();
        }

        private void Update()
        {
            Visual.Tick();
            GemStones.AddFakeSocketsContainer.Tick();
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            GemStones.AddSocketAddingTab.Tick(gui);
            GemStones.AddSocketIcons.Tick(gui);
            Synergy.DisplaySynergyView.Tick(gui);
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class StockOnWake
        {
            private static void Postfix(ObjectDB __instance) => Stock(__instance);
        }

        /// <summary>Puts the items, the gemcutter and its recipes into the game's tables as the item table wakes, before any player loads.</summary>
        private static void Stock(ObjectDB db)
        {
            foreach (GameObject item in GemStoneSetup.Items.Where(i => !db.m_items.Contains(i))) db.m_items.Add(item);
            db.UpdateRegisters();
            CraftingStation cutter = Gemcutter();
            foreach ((string result, string from, int amount) in GemStoneSetup.Cuts)
            {
                if (db.m_recipes.Any(r => r != null && r.m_item != null && r.m_item.gameObject.name == result)) continue;
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + result;
                recipe.m_item = db.GetItemPrefab(result).GetComponent<ItemDrop>();
                recipe.m_craftingStation = cutter;
                recipe.m_resources = new[] { new Piece.Requirement { m_resItem = db.GetItemPrefab(from).GetComponent<ItemDrop>(), m_amount = amount } };
                db.m_recipes.Add(recipe);
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (GameObject item in GemStoneSetup.Items) scene.AddPrefab(item);
            scene.AddPrefab(cutter.gameObject);
        }

        private static CraftingStation _cutter;

        /// <summary>The gemcutter's table, "op_transmution_table".</summary>
        private static CraftingStation Gemcutter()
        {
            if (_cutter != null) return _cutter;
            var go = new GameObject("op_transmution_table");
            go.transform.SetParent(_prefabs.transform, false);
            _cutter = go.AddComponent<CraftingStation>();
            _cutter.m_name = "$op_transmution_table";
            return _cutter;
        }
    }
}
