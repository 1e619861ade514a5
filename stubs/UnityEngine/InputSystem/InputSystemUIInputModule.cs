// Stands in for the Input System's UnityEngine.InputSystem.UI.InputSystemUIInputModule: the UI input module reading Mouse.current and Keyboard.current, which mirror UnityEngine.Input, so it works as the standalone module does.
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.StandaloneInputModule
    {
    }
}
