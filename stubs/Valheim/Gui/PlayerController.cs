// Stands in for Valheim's PlayerController: turns the game buttons into the local player's controls each frame, unless a window has the input.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    private Player m_character;

    public void Awake()
    {
        m_character = GetComponent<Player>();
    }

    public static bool TakeInput()
    {
        return !InventoryGui.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !Minimap.InTextInput()
            && !Console.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus()) && !StoreGui.IsVisible()
            && !Hud.IsPieceSelectionVisible() && (InventoryGui.instance == null || !InventoryGui.instance.WasHiddenThisFrame());
    }

    public void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        m_character.SetControls(move.normalized,
            ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"),
            ZInput.GetButtonDown("Jump"), ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"), ZInput.GetButtonDown("AutoRun"));
    }
}
