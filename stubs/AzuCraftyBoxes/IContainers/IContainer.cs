// Stands in for AzuCraftyBoxes' AzuCraftyBoxes.IContainers.IContainer and its wrapper of the game's chest: a place items are counted in and taken from.
namespace AzuCraftyBoxes.IContainers
{
    public interface IContainer
    {
        /// <summary>How many of an item (by its shared name) it holds.</summary>
        int ItemCount(string name);
        /// <summary>Takes up to that many of the item; returns how many were taken.</summary>
        int RemoveItem(string name, int amount);
        /// <summary>The prefab name of the chest.</summary>
        string GetPrefabName();
        Inventory GetInventory();
    }

    public class VanillaContainer : IContainer
    {
        private readonly Container _container;

        public VanillaContainer(Container container) => _container = container;

        public int ItemCount(string name) => _container != null && _container.GetInventory() != null ? _container.GetInventory().CountItems(name) : 0;

        public int RemoveItem(string name, int amount)
        {
            Inventory inventory = GetInventory();
            if (inventory == null || amount <= 0) return 0;
            int taken = System.Math.Min(amount, inventory.CountItems(name));
            if (taken > 0)
            {
                inventory.RemoveItem(name, taken);
                _container.Save();
            }
            return taken;
        }

        public string GetPrefabName() => Utils.GetPrefabName(_container.gameObject);

        public Inventory GetInventory() => _container != null ? _container.GetInventory() : null;
    }
}
