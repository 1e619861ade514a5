// Stands in for Valheim's Hoverable and Interactable: what the crosshair can name and use.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>Stands in for Valheim's TextReceiver: something whose text TextInput asks for (a sign, a portal tag, a name).</summary>
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}
