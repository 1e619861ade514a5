// Stands in for RustyBags' RustyBags.Bag and RustyBags.Quiver: an item that carries an inventory, saved into the item, and opens it in the inventory window.
using System.Reflection;

namespace RustyBags
{
    public class Bag : ItemDrop.ItemData
    {
        private const string SaveKey = RustyBagsPlugin.ModGUID + "#Inventory";
        protected virtual int Width => 4;
        protected virtual int Height => 2;

        public Inventory inventory;

        /// <summary>A bag made from a plain item: every part of the item is kept.</summary>
        public Bag(ItemDrop.ItemData item)
        {
            for (System.Type t = typeof(ItemDrop.ItemData); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(item));
        }

        /// <summary>Reads the inventory from the item, once.</summary>
        public void Load()
        {
            if (inventory != null) return;
            inventory = new Inventory(m_shared.m_name, null, Width, Height);
            if (m_customData.TryGetValue(SaveKey, out string saved) && saved != "") inventory.Load(new ZPackage(saved));
            inventory.m_onChanged += Save;
        }

        public void Save()
        {
            if (inventory == null) return;
            var pkg = new ZPackage();
            inventory.Save(pkg);
            m_customData[SaveKey] = pkg.GetBase64();
        }

        /// <summary>Shows the bag's inventory in the inventory window, closing another bag shown there.</summary>
        public void Open()
        {
            Load();
            if (BagGui.m_currentBag != null && BagGui.m_currentBag != this) BagGui.m_currentBag.Close();
            BagGui.m_currentBag = this;
            if (InventoryGui.instance != null) BagGui.Show(InventoryGui.instance);
        }

        public void Close()
        {
            Save();
            if (BagGui.m_currentBag != this) return;
            BagGui.m_currentBag = null;
            if (InventoryGui.instance != null && !InventoryGui.instance.IsContainerOpen()) InventoryGui.instance.m_container.gameObject.SetActive(false);
        }
    }

    public class Quiver : Bag
    {
        protected override int Width => 4;
        protected override int Height => 1;

        public Quiver(ItemDrop.ItemData item) : base(item) { }
    }
}
