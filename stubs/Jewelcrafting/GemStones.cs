// Stands in for Jewelcrafting's GemStones: the socket tab and socket button of the crafting window, the socketing list behind the tab and its warning of the chance a socket breaks the item, the fake container that shows an item's sockets or bag, and the socket rows of a tooltip.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ItemDataManager;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Jewelcrafting
{
    public static class GemStones
    {
        /// <summary>Shows the gems of an item in the socket panel under <paramref name="root"/> ("TrannyHoles/Transmute_Text_1..11"): a row per socket, the rest hidden.</summary>
        public static void FillItemTooltip(ItemDrop.ItemData item, Transform root, bool showInteract)
        {
            if (item == null || root == null) return;
            Transform holes = Utils.FindChild(root, "TrannyHoles");
            if (holes == null) return;
            Socketable sockets = item.Data().Get<Socketable>();
            int count = sockets?.socketedGems.Count ?? 0;
            for (int i = 1; i <= GemStoneSetup.MostSockets; i++)
            {
                Transform slot = holes.Find("Transmute_Text_" + i);
                if (slot == null) continue;
                bool used = i <= count;
                slot.gameObject.SetActive(used);
                if (!used) continue;
                ItemDrop.ItemData gem = Socketable.MakeItem(sockets.socketedGems[i - 1].Name, 1);
                TMP_Text text = slot.GetComponent<TMP_Text>();
                if (text != null) text.text = gem != null ? gem.m_shared.m_name : "Empty socket";
                Transform icon = slot.Find("Border/Transmute_1");
                if (icon == null) continue;
                icon.gameObject.SetActive(gem != null);
                Image image = icon.GetComponent<Image>();
                if (image != null) image.sprite = gem?.GetIcon();
            }
            Transform note = Utils.FindChild(root, "Transmute_Press_Interact");
            if (note != null)
            {
                note.gameObject.SetActive(showInteract && count > 0);
                TMP_Text t = note.GetComponent<TMP_Text>();
                if (t != null) t.text = showInteract && count > 0 ? "Open the socket tab to change the gems" : "";
            }
        }

        /// <summary>The container window that shows an item's sockets or bag as an inventory.</summary>
        public static class AddFakeSocketsContainer
        {
            /// <summary>The inventory shown (the item's sockets or bag), while one is open.</summary>
            public static Inventory openInventory;
            /// <summary>The item whose sockets or bag are shown, while one is open.</summary>
            public static ItemDataManager.ItemInfo openEquipment;

            private static Container _fake;
            private static ItemContainer _data;

            /// <summary>
            /// Opens the sockets (or bag) of <paramref name="item"/> in the inventory window as a container; what is put in or
            /// taken out is saved on the item. False when the item has none or the window cannot show it.
            /// </summary>
            public static bool Open(ItemDrop.ItemData item)
            {
                InventoryGui gui = InventoryGui.instance;
                ItemContainer data = item?.Data().Get<ItemContainer>();
                if (gui == null || data == null || Player.m_localPlayer == null) return false;
                Close();
                Inventory inv = data.ReadInventory();
                var go = new GameObject("JC_FakeSocketsContainer");
                // It stays with the player, so the window never finds it out of reach.
                go.transform.position = Player.m_localPlayer.transform.position;
                Container c = go.AddComponent<Container>();
                c.m_name = item.m_shared.m_name;
                c.m_width = inv.GetWidth();
                c.m_height = inv.GetHeight();
                AccessTools.Field(typeof(Container), "m_inventory").SetValue(c, inv);
                inv.m_onChanged += () => { if (openInventory == inv) data.SaveInventory(inv); };
                _fake = c;
                _data = data;
                openInventory = inv;
                openEquipment = item.Data();
                gui.Show(c);
                if (AddSocketIcons.containerCloseContainer != null) AddSocketIcons.containerCloseContainer.SetActive(true);
                return true;
            }

            /// <summary>Saves what the open container holds onto its item and closes it.</summary>
            public static void Close()
            {
                if (_fake == null && openInventory == null) return;
                if (_data != null && openInventory != null) _data.SaveInventory(openInventory);
                Container fake = _fake;
                _fake = null;
                _data = null;
                openInventory = null;
                openEquipment = null;
                if (AddSocketIcons.containerCloseContainer != null) AddSocketIcons.containerCloseContainer.SetActive(false);
                InventoryGui gui = InventoryGui.instance;
                if (gui != null && gui.IsContainerOpen() && CurrentContainer(gui) == fake) gui.Hide();
                if (fake != null) Object.Destroy(fake.gameObject);
            }

            /// <summary>Saves what is open onto its item and drops every reference, touching no window.</summary>
            internal static void Forget()
            {
                if (_data != null && openInventory != null) _data.SaveInventory(openInventory);
                _fake = null;
                _data = null;
                openInventory = null;
                openEquipment = null;
            }

            private static Container CurrentContainer(InventoryGui gui) =>
                AccessTools.Field(typeof(InventoryGui), "m_currentContainer").GetValue(gui) as Container;

            /// <summary>Once the window shows something else (or nothing), the item keeps what was put in.</summary>
            internal static void Tick()
            {
                if (_fake == null) return;
                if (Player.m_localPlayer != null) _fake.transform.position = Player.m_localPlayer.transform.position;
                InventoryGui gui = InventoryGui.instance;
                if (gui == null || !InventoryGui.IsVisible() || CurrentContainer(gui) != _fake) Close();
            }
        }

        /// <summary>The socket button of the crafting window and the close button of the fake container.</summary>
        public static class AddSocketIcons
        {
            /// <summary>Holds the button that closes the fake container (shown only while one is open).</summary>
            public static GameObject containerCloseContainer;
            /// <summary>Opens the sockets of the item selected on the socket tab.</summary>
            public static Button socketingButton;

            internal static void Tick(InventoryGui gui)
            {
                if (socketingButton == null && gui.m_craftButton != null)
                {
                    GameObject go = Object.Instantiate(gui.m_craftButton.gameObject, gui.m_craftButton.transform.parent, false);
                    go.name = "JC_SocketButton";
                    socketingButton = go.GetComponent<Button>();
                    socketingButton.onClick.RemoveAllListeners();
                    socketingButton.onClick.AddListener(() =>
                    {
                        object selected = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe").GetValue(InventoryGui.instance);
                        var item = AccessTools.Property(selected.GetType(), "ItemData")?.GetValue(selected) as ItemDrop.ItemData;
                        if (item != null) AddFakeSocketsContainer.Open(item);
                    });
                    SetLabel(go, "SOCKET");
                }
                if (socketingButton != null) socketingButton.gameObject.SetActive(AddSocketAddingTab.TabOpen());
                if (containerCloseContainer == null && gui.m_container != null)
                {
                    containerCloseContainer = new GameObject("JC_CloseContainer", typeof(RectTransform));
                    containerCloseContainer.transform.SetParent(gui.m_container, false);
                    var close = new GameObject("Close", typeof(RectTransform), typeof(Image), typeof(Button));
                    close.transform.SetParent(containerCloseContainer.transform, false);
                    close.GetComponent<Button>().onClick.AddListener(AddFakeSocketsContainer.Close);
                    var text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
                    text.transform.SetParent(close.transform, false);
                    text.GetComponent<TMP_Text>().text = "Close";
                    containerCloseContainer.SetActive(AddFakeSocketsContainer.openInventory != null);
                }
            }
        }

        /// <summary>The "Socket" tab beside Craft and Upgrade.</summary>
        public static class AddSocketAddingTab
        {
            public static Transform tab;
            /// <summary>Added to the crafting window's other buttons: pressing one of them leaves the socket tab.</summary>
            public static UnityAction clearInteractable;

            /// <summary>Whether the socket tab is the one showing.</summary>
            public static bool TabOpen()
            {
                if (tab == null || !tab.gameObject.activeInHierarchy) return false;
                Button b = tab.GetComponent<Button>();
                return b != null && !b.interactable;
            }

            internal static void Tick(InventoryGui gui)
            {
                if (tab != null || gui.m_tabUpgrade == null) return;
                GameObject go = Object.Instantiate(gui.m_tabUpgrade.gameObject, gui.m_tabUpgrade.transform.parent, false);
                go.name = "JC_SocketTab";
                tab = go.transform;
                Button button = go.GetComponent<Button>();
                button.onClick.RemoveAllListeners();
                button.interactable = true;
                SetLabel(go, "SOCKET");
                // One listener for the mod's life, whichever window the tab stands in.
                clearInteractable ??= () => { Button b = tab != null ? tab.GetComponent<Button>() : null; if (b != null) b.interactable = true; };
                button.onClick.AddListener(() =>
                {
                    button.interactable = false;
                    gui.m_tabCraft.interactable = true;
                    gui.m_tabUpgrade.interactable = true;
                    AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel").Invoke(gui, new object[] { false });
                });
                foreach (Button other in gui.m_crafting.GetComponentsInChildren<Button>(true).Where(b => b != button))
                    other.onClick.AddListener(clearInteractable);
            }
        }

        /// <summary>While the socket tab is open, the list holds the player's gear that can take a socket, each under its socketing recipe, instead of the station's recipes.</summary>
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        internal static class ListSocketables
        {
            private static readonly Dictionary<ItemDrop, Recipe> socketing = new Dictionary<ItemDrop, Recipe>();

            private static bool Prefix(InventoryGui __instance, List<GameObject> ___m_recipeList, List<RecipeDataPair> ___m_availableRecipes)
            {
                // Neither of the game's tabs chosen: the socket tab is.
                Player player = Player.m_localPlayer;
                if (__instance.InCraftTab() || __instance.InUpradeTab() || player == null) return true;
                foreach (GameObject row in ___m_recipeList) Object.Destroy(row);
                ___m_recipeList.Clear();
                ___m_availableRecipes.Clear();
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    ItemDrop drop = item.m_dropPrefab != null ? item.m_dropPrefab.GetComponent<ItemDrop>() : null;
                    if (drop == null || !item.IsEquipable()) continue;
                    if (!socketing.TryGetValue(drop, out Recipe recipe))
                    {
                        recipe = ScriptableObject.CreateInstance<Recipe>();
                        recipe.name = "JC_Socket_" + drop.name;
                        recipe.m_item = drop;
                        socketing[drop] = recipe;
                    }
                    AccessTools.Method(typeof(InventoryGui), "AddRecipeToList").Invoke(__instance, new object[] { player, recipe, item, true });
                }
                __instance.m_recipeListRoot.sizeDelta = new Vector2(__instance.m_recipeListRoot.sizeDelta.x, ___m_availableRecipes.Count * __instance.m_recipeListSpace);
                return false;
            }
        }

        /// <summary>On the socket tab, the selected item's description ends with the chance that adding a socket breaks it: 10% for each socket it has.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
        internal static class SocketBreakWarning
        {
            private static void Postfix(InventoryGui __instance, RecipeDataPair ___m_selectedRecipe)
            {
                if (!AddSocketAddingTab.TabOpen() || ___m_selectedRecipe.ItemData == null) return;
                int sockets = ___m_selectedRecipe.ItemData.Data().Get<Socketable>()?.socketedGems.Count ?? 0;
                __instance.m_recipeDecription.text += $"\n\nAdding a socket has a {Mathf.Min(100, 10 * sockets)}% chance to destroy the item.";
            }
        }

        private static void SetLabel(GameObject button, string label)
        {
            TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
            if (text != null) text.text = label;
        }
    }
}
