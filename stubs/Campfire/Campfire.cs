// Stands in for the standalone Campfire mod's plugin: its GUID, which PriteVel looks for to leave its bundled Campfire off.
using BepInEx;

namespace Campfire
{
    [BepInPlugin("elrivia.campfire", "Campfire", "1.0.0")]
    public class Campfire : BaseUnityPlugin
    {
    }
}
