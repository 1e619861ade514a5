// Stands in for the PlantEasily mod's plugin: its GUID, which PriteVel looks for to leave picking up several plants at once to it.
using BepInEx;

namespace PlantEasily
{
    [BepInPlugin("advize.PlantEasily", "PlantEasily", "1.0.0")]
    public class PlantEasily : BaseUnityPlugin
    {
    }
}
