// Stands in for the ItemDataManager library as Backpacks carries it inside its own assembly: typed data kept on an item under Backpacks' GUID, saved as text in its m_customData.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ItemDataManager
{
    /// <summary>One kind of data on one item, under a key; its Value is the text kept in the item's m_customData.</summary>
    public abstract class ItemData
    {
        public ItemInfo Info { get; internal set; }
        internal string Key { get; set; }

        public string Value
        {
            get => Info.ItemData.m_customData.TryGetValue(Key, out string v) ? v : "";
            set => Info.ItemData.m_customData[Key] = value ?? "";
        }

        /// <summary>Reads the data from Value; called once when the data is found on an item.</summary>
        public virtual void Load() { }

        /// <summary>Writes the data into Value.</summary>
        public virtual void Save() { }
    }

    /// <summary>Every kind of data on one item.</summary>
    public sealed class ItemInfo
    {
        private readonly Dictionary<string, ItemData> _data = new Dictionary<string, ItemData>();

        public ItemDrop.ItemData ItemData { get; }

        internal ItemInfo(ItemDrop.ItemData item) => ItemData = item;

        internal static string KeyOf(Type type, string key)
            => global::Backpacks.Backpacks.ModGUID + "#" + type.FullName + (string.IsNullOrEmpty(key) ? "" : "#" + key);

        /// <summary>The data of type T under the key, read from the item when it carries it; null when it does not.</summary>
        public T Get<T>(string key = "") where T : ItemData, new()
        {
            string full = KeyOf(typeof(T), key);
            if (_data.TryGetValue(full, out ItemData have)) return have as T;
            if (!ItemData.m_customData.ContainsKey(full)) return null;
            var d = new T { Info = this, Key = full };
            d.Load();
            _data[full] = d;
            return d;
        }

        /// <summary>The data of type T under the key, made and saved when the item has none.</summary>
        public T GetOrCreate<T>(string key = "") where T : ItemData, new()
        {
            T have = Get<T>(key);
            if (have != null) return have;
            string full = KeyOf(typeof(T), key);
            var d = new T { Info = this, Key = full };
            _data[full] = d;
            d.Load();
            d.Save();
            return d;
        }
    }

    public static class ItemExtensions
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> Infos = new ConditionalWeakTable<ItemDrop.ItemData, ItemInfo>();

        /// <summary>The item's data, kept for as long as the item lives.</summary>
        public static ItemInfo Data(this ItemDrop.ItemData item) => Infos.GetValue(item, i => new ItemInfo(i));
    }
}
