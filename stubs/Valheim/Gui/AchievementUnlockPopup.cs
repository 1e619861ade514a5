// Stands in for Valheim's AchievementUnlockPopup: the card that shows an achievement just unlocked, then goes away.
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class AchievementUnlockPopup : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_title;
    public TMP_Text m_description;
    public float m_duration = 5f;
    private float m_timer;
    private bool m_started;

    /// <summary>Shows a popup for the achievement over the HUD (or on its own when there is no HUD).</summary>
    public static AchievementUnlockPopup Show(Achievement achievement)
    {
        Transform parent = Hud.instance != null ? Hud.instance.transform : null;
        var go = new GameObject("AchievementUnlockPopup", typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false);
        var popup = go.AddComponent<AchievementUnlockPopup>();
        popup.Setup(achievement);
        return popup;
    }

    public void Awake()
    {
        GuiKit.Image(transform, "bkg");
        m_icon = GuiKit.Image(transform, "Icon");
        m_title = GuiKit.Text(transform, "Title");
        m_description = GuiKit.Text(transform, "Description");
    }

    public void Setup(Achievement achievement)
    {
        m_icon.sprite = achievement.m_icon;
        m_title.text = Localization.instance.Localize(achievement.m_name);
        m_description.text = Localization.instance.Localize(achievement.m_description);
    }

    private void Start()
    {
        m_started = true;
        m_timer = 0f;
    }

    public void Update()
    {
        if (!m_started) return;
        m_timer += Time.deltaTime;
        if (m_timer >= m_duration) Destroy(gameObject);
    }
}
