// Stands in for AzuCraftyBoxes' AzuCraftyBoxes.Util.Functions.MiscFunctions: whether taking from chests is held off right now.
namespace AzuCraftyBoxes.Util.Functions
{
    public static class MiscFunctions
    {
        /// <summary>True while the mod is switched off or its prevent key is held.</summary>
        public static bool ShouldPrevent()
        {
            if (AzuCraftyBoxesPlugin.modEnabled != null && AzuCraftyBoxesPlugin.modEnabled.Value == AzuCraftyBoxesPlugin.Toggle.Off) return true;
            return AzuCraftyBoxesPlugin.preventModKey != null && AzuCraftyBoxesPlugin.preventModKey.Value.IsPressed();
        }
    }
}
