// Stands in for Valheim's boot-time pieces: SceneLoader (loads the title scene while a loading indicator shows progress), ZCursor and the HUD's HotkeyBar.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

public class SceneLoader : MonoBehaviour
{
    public string m_sceneName = "start";
    public int m_loadFrames = 10;
    private LoadingIndicator m_indicator;
    private int m_frame;

    public void Awake()
    {
        GameObject ind = GuiKit.Go(transform, "LoadingIndicator");
        m_indicator = ind.AddComponent<LoadingIndicator>();
    }

    public void Update()
    {
        m_frame++;
        m_indicator.SetProgress(Mathf.Clamp01((float)m_frame / m_loadFrames));
        if (m_frame >= m_loadFrames) SceneManager.LoadScene(m_sceneName);
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static bool Visible
    {
        get => Cursor.visible;
        set => Cursor.visible = value;
    }

    public static void Show() => Cursor.visible = true;

    public static void Hide() => Cursor.visible = false;
}

/// <summary>The hotbar: the first row of the local player's inventory, bound to keys 1 to 8.</summary>
public class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    private readonly List<GameObject> m_elements = new List<GameObject>();

    public void Awake()
    {
        m_elementPrefab = GuiKit.Go(transform, "ElementPrefab");
        GuiKit.Image(m_elementPrefab.transform, "icon");
        GuiKit.Text(m_elementPrefab.transform, "amount");
        GuiKit.Text(m_elementPrefab.transform, "binding");
        GuiKit.Image(m_elementPrefab.transform, "equiped");
        m_elementPrefab.SetActive(false);
    }

    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            foreach (GameObject e in m_elements) Destroy(e);
            m_elements.Clear();
            return;
        }
        Inventory inv = player.GetInventory();
        int width = Mathf.Min(8, inv.GetWidth());
        while (m_elements.Count < width)
        {
            GameObject e = Instantiate(m_elementPrefab, transform);
            e.SetActive(true);
            ((RectTransform)e.transform).anchoredPosition = new Vector2(m_elements.Count * m_elementSpace, 0f);
            e.transform.Find("binding").GetComponent<TMP_Text>().text = (m_elements.Count + 1).ToString();
            m_elements.Add(e);
        }
        for (int x = 0; x < m_elements.Count; x++)
        {
            ItemDrop.ItemData item = inv.GetItemAt(x, 0);
            Transform e = m_elements[x].transform;
            Image icon = e.Find("icon").GetComponent<Image>();
            icon.enabled = item != null;
            icon.sprite = item != null ? item.GetIcon() : null;
            TMP_Text amount = e.Find("amount").GetComponent<TMP_Text>();
            amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
            e.Find("equiped").gameObject.SetActive(item != null && item.m_equipped);
            if (item != null && ZInput.GetButtonDown("Hotbar" + (x + 1)) && !InventoryGui.IsVisible() && !Menu.IsVisible())
                player.UseItem(inv, item, false);
        }
    }
}
