// Stands in for the ItemDataManager library as Jewelcrafting carries it inside its own assembly: typed data kept on an item, saved as text in its m_customData.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ItemDataManager
{
    /// <summary>One kind of data on one item. Its Value is the text kept in the item's m_customData.</summary>
    public abstract class ItemData
    {
        internal const string KeyPrefix = "ItemDataManager#";

        /// <summary>The item this data belongs to.</summary>
        public ItemInfo Info { get; internal set; }

        internal string Key => KeyPrefix + GetType().FullName;

        /// <summary>The saved text of this data ("" when there is none yet).</summary>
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
        private readonly List<ItemData> _data = new List<ItemData>();

        /// <summary>The item itself.</summary>
        public ItemDrop.ItemData ItemData { get; }

        internal ItemInfo(ItemDrop.ItemData item)
        {
            ItemData = item;
            // Data saved on the item (also on a copy made from a saved or cloned item) is read back.
            foreach (string key in item.m_customData.Keys.Where(k => k.StartsWith(ItemDataManager.ItemData.KeyPrefix)).ToList())
            {
                Type t = typeof(ItemInfo).Assembly.GetType(key.Substring(ItemDataManager.ItemData.KeyPrefix.Length), false);
                if (t == null || t.IsAbstract || !typeof(ItemData).IsAssignableFrom(t)) continue;
                var d = (ItemData)Activator.CreateInstance(t, true);
                d.Info = this;
                d.Load();
                _data.Add(d);
            }
        }

        /// <summary>The data of type T (or of a type derived from it) on the item, or null.</summary>
        public T Get<T>() where T : ItemData => _data.OfType<T>().FirstOrDefault();

        /// <summary>The data of type T on the item, made and saved when it has none.</summary>
        public T GetOrCreate<T>() where T : ItemData, new() => Get<T>() ?? Add<T>();

        /// <summary>Gives the item a fresh data of type T, replacing one it had.</summary>
        public T Add<T>() where T : ItemData, new()
        {
            Remove<T>();
            var d = new T { Info = this };
            _data.Add(d);
            d.Save();
            return d;
        }

        /// <summary>Takes the data of type T (and its saved text) off the item.</summary>
        public bool Remove<T>() where T : ItemData
        {
            List<T> gone = _data.OfType<T>().ToList();
            foreach (T d in gone)
            {
                _data.Remove(d);
                ItemData.m_customData.Remove(d.Key);
            }
            return gone.Count > 0;
        }

        /// <summary>Saves every data of the item into its m_customData.</summary>
        public void Save()
        {
            foreach (ItemData d in _data) d.Save();
        }
    }

    public static class ItemExtensions
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> Infos = new ConditionalWeakTable<ItemDrop.ItemData, ItemInfo>();

        /// <summary>The data kept on an item (made on first use, from what its m_customData holds).</summary>
        public static ItemInfo Data(this ItemDrop.ItemData item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            return Infos.GetValue(item, i => new ItemInfo(i));
        }
    }
}
