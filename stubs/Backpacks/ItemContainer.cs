// Stands in for Backpacks' Backpacks.ItemContainer: a pack's own inventory, kept on the pack item and saved into it whenever it changes.
using ItemDataManager;

namespace Backpacks
{
    public class ItemContainer : ItemDataManager.ItemData
    {
        public Inventory Inventory;

        /// <summary>The pack's container, made when it has none.</summary>
        public static ItemContainer For(ItemDrop.ItemData pack) => pack.Data().GetOrCreate<ItemContainer>();

        public override void Load()
        {
            if (Inventory == null)
            {
                Inventory = new Inventory(Info.ItemData.m_shared.m_name, null, Backpacks.backpackColumns?.Value ?? 5, Backpacks.backpackRows?.Value ?? 3);
                Inventory.m_onChanged += Save;
            }
            if (Value != "") Inventory.Load(new ZPackage(Value));
        }

        public override void Save()
        {
            var pkg = new ZPackage();
            Inventory.Save(pkg);
            Value = pkg.GetBase64();
        }
    }
}
