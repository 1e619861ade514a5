// Stands in for the CraftFromContainers mod's plugin: its GUID, which PriteVel looks for to let it pay for crafts and builds from chests.
using BepInEx;

namespace CraftFromContainers
{
    [BepInPlugin("aedenthorn.CraftFromContainers", "Craft From Containers", "1.0.0")]
    public class BepInExPlugin : BaseUnityPlugin
    {
    }
}
