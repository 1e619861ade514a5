// Stands in for the AzuAutoStore mod's plugin: its GUID, which PriteVel looks for to leave storing into chests to it.
using BepInEx;

namespace AzuAutoStore
{
    [BepInPlugin("Azumatt.AzuAutoStore", "AzuAutoStore", "1.0.0")]
    public class AzuAutoStorePlugin : BaseUnityPlugin
    {
    }
}
