// Stands in for the AdvancedBackpacks mod's plugin: its GUID, and the pack the local player wears opened through a chest it carries, its contents saved in the pack item.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AdvancedBackpacks
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class AdvancedBackpacks : BaseUnityPlugin
    {
        public const string ModGUID = "p0kahontazz.advancedbackpacks";
        public const string ModName = "AdvancedBackpacks";
        public const string ModVersion = "1.0.0";

        /// <summary>Pack prefab names start with this.</summary>
        public const string PackPrefix = "AdvancedBackpack";
        /// <summary>The chest the player carries while a pack is worn.</summary>
        public const string ProxyName = "AB_BackpackProxy";
        /// <summary>The carried chest's name: what it holds may not pass through portals or be shipped.</summary>
        public const string ProxyTitle = "Portal and ship";
        /// <summary>The pack's contents while it is worn, written on every change.</summary>
        public const string WornKey = "adv_bpx";
        /// <summary>The pack's contents once it is taken off.</summary>
        public const string StoredKey = "adv_bp";

        public static ConfigEntry<int> packColumns;
        public static ConfigEntry<int> packRows;

        private ItemDrop.ItemData _worn;
        private Container _proxy;

        private void Awake()
        {
            packColumns = Config.Bind("General", "Columns", 6, "Columns of a pack's inventory.");
            packRows = Config.Bind("General", "Rows", 3, "Rows of a pack's inventory.");
        }

        public static bool IsPack(ItemDrop.ItemData item)
            => item?.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith(PackPrefix, System.StringComparison.Ordinal);

        /// <summary>Puts on or takes off the carried chest as the local player's worn pack changes.</summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData worn = null;
            if (player != null)
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                    if (IsPack(item) && player.IsItemEquiped(item)) { worn = item; break; }
            if (worn == _worn && (worn == null || _proxy != null)) return;
            TakeOff();
            if (worn != null) PutOn(player, worn);
        }

        private void PutOn(Player player, ItemDrop.ItemData pack)
        {
            // Made inactive, so the chest is sized and named before it builds its inventory.
            var go = new GameObject(ProxyName);
            go.SetActive(false);
            go.transform.SetParent(player.transform, false);
            _proxy = go.AddComponent<Container>();
            _proxy.m_name = ProxyTitle;
            _proxy.m_width = packColumns.Value;
            _proxy.m_height = packRows.Value;
            go.SetActive(true);
            Inventory inventory = _proxy.GetInventory();
            foreach (string key in new[] { StoredKey, WornKey })
                if (pack.m_customData.TryGetValue(key, out string saved) && saved != "")
                {
                    var loaded = new Inventory("", null, packColumns.Value, packRows.Value);
                    loaded.Load(new ZPackage(saved));
                    foreach (ItemDrop.ItemData it in loaded.GetAllItems()) inventory.AddItem(it);
                }
            pack.m_customData.Remove(StoredKey);
            _worn = pack;
            Write(WornKey);
            inventory.m_onChanged += () => Write(WornKey);
        }

        private void TakeOff()
        {
            if (_worn != null && _proxy != null)
            {
                Write(StoredKey);
                _worn.m_customData.Remove(WornKey);
            }
            if (_proxy != null) Destroy(_proxy.gameObject);
            _proxy = null;
            _worn = null;
        }

        private void Write(string key)
        {
            var pkg = new ZPackage();
            _proxy.GetInventory().Save(pkg);
            _worn.m_customData[key] = pkg.GetBase64();
        }

        private void OnDestroy() => TakeOff();
    }
}
