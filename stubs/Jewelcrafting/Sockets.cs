// Stands in for Jewelcrafting's item containers: sockets with gems on gear, and bags that hold items, kept as item data.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jewelcrafting
{
    /// <summary>One socket: the prefab name of the gem in it, "" when empty.</summary>
    public class SocketItem
    {
        public string Name;
        public int Count = 1;

        public SocketItem(string name, int count = 1)
        {
            Name = name ?? "";
            Count = count;
        }
    }

    /// <summary>Item data that holds other items, shown as an inventory.</summary>
    public abstract class ItemContainer : ItemDataManager.ItemData
    {
        /// <summary>What the container holds, as an inventory of its own.</summary>
        public abstract Inventory ReadInventory();

        /// <summary>Takes the contents back from an inventory (as ReadInventory gave it) and saves them.</summary>
        public abstract void SaveInventory(Inventory inventory);
    }

    /// <summary>A container whose places are sockets, each holding one named item.</summary>
    public abstract class Socketable : ItemContainer
    {
        public List<SocketItem> socketedGems = new List<SocketItem>();

        /// <summary>One row, a cell per socket, each gem at the index of its socket.</summary>
        public override Inventory ReadInventory()
        {
            var inv = new Inventory("Sockets", null, Math.Max(1, socketedGems.Count), 1);
            for (int i = 0; i < socketedGems.Count; i++)
            {
                ItemDrop.ItemData gem = MakeItem(socketedGems[i].Name, socketedGems[i].Count);
                if (gem != null) inv.AddItem(gem, new Vector2i(i, 0));
            }
            return inv;
        }

        public override void SaveInventory(Inventory inventory)
        {
            foreach (SocketItem s in socketedGems) { s.Name = ""; s.Count = 1; }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                int i = item.m_gridPos.x + item.m_gridPos.y * inventory.GetWidth();
                while (i >= socketedGems.Count) socketedGems.Add(new SocketItem(""));
                socketedGems[i] = new SocketItem(PrefabName(item), item.m_stack);
            }
            Save();
        }

        /// <summary>"count|name,name:stack,..." (an empty socket has an empty name).</summary>
        public override void Save() =>
            Value = socketedGems.Count + "|" + string.Join(",", socketedGems.Select(s => s.Name + (s.Count != 1 ? ":" + s.Count : "")));

        public override void Load()
        {
            string v = Value;
            int bar = v.IndexOf('|');
            int count = bar > 0 && int.TryParse(v.Substring(0, bar), out int c) ? c : 0;
            string[] parts = bar >= 0 ? v.Substring(bar + 1).Split(',') : new string[0];
            socketedGems = new List<SocketItem>();
            for (int i = 0; i < count; i++)
            {
                string[] nc = i < parts.Length ? parts[i].Split(':') : new[] { "" };
                socketedGems.Add(new SocketItem(nc[0], nc.Length > 1 && int.TryParse(nc[1], out int n) ? n : 1));
            }
        }

        internal static ItemDrop.ItemData MakeItem(string prefabName, int count)
        {
            if (string.IsNullOrEmpty(prefabName) || ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Max(1, count);
            return item;
        }

        internal static string PrefabName(ItemDrop.ItemData item) =>
            item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : item.m_shared.m_name;
    }

    /// <summary>The gem sockets of a piece of gear.</summary>
    public class Sockets : Socketable
    {
        /// <summary>Gives the item <paramref name="count"/> sockets (keeping the gems already in the first ones).</summary>
        public void SetCount(int count)
        {
            while (socketedGems.Count < count) socketedGems.Add(new SocketItem(""));
            if (socketedGems.Count > count) socketedGems.RemoveRange(count, socketedGems.Count - count);
            Save();
        }
    }

    /// <summary>A bag: any items, kept as a saved inventory of its own size.</summary>
    public class ItemBag : Socketable
    {
        public int Width = 4, Height = 2;
        private string _saved = "";

        public override Inventory ReadInventory()
        {
            var inv = new Inventory("Bag", null, Width, Height);
            if (_saved.Length > 0) inv.Load(new ZPackage(_saved));
            return inv;
        }

        public override void SaveInventory(Inventory inventory)
        {
            var pkg = new ZPackage();
            inventory.Save(pkg);
            _saved = pkg.GetBase64();
            socketedGems = inventory.GetAllItems().Select(i => new SocketItem(PrefabName(i), i.m_stack)).ToList();
            Save();
        }

        /// <summary>"width,height|inventory as base64".</summary>
        public override void Save() => Value = Width + "," + Height + "|" + _saved;

        public override void Load()
        {
            string v = Value;
            int bar = v.IndexOf('|');
            string[] size = (bar >= 0 ? v.Substring(0, bar) : "").Split(',');
            if (size.Length == 2 && int.TryParse(size[0], out int w) && int.TryParse(size[1], out int h)) { Width = w; Height = h; }
            _saved = bar >= 0 ? v.Substring(bar + 1) : "";
            socketedGems = _saved.Length > 0
                ? ReadInventory().GetAllItems().Select(i => new SocketItem(PrefabName(i), i.m_stack)).ToList()
                : new List<SocketItem>();
        }
    }
}
