// Stands in for Valheim's TextInput: the one-line text dialog that signs, portals and tames ask for.
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public TMP_InputField m_inputField;
    public TMP_Text m_topic;
    public TMP_Text m_enterText;

    private TextReceiver m_queuedSign;

    public void Awake()
    {
        instance = this;
        m_panel = GuiKit.Go(transform, "panel");
        Transform p = m_panel.transform;
        GuiKit.Image(p, "bkg");
        m_topic = GuiKit.Text(p, "Topic");
        GuiKit.Text(p, "help_Text", "$text_input_help");
        m_inputField = GuiKit.Add<TMP_InputField>(p, "TextField");
        m_inputField.gameObject.AddComponent<Image>();
        TMP_Text text = GuiKit.Text(m_inputField.transform, "Text Area/Text");
        GuiKit.Text(m_inputField.transform, "Text Area/Placeholder", "$text_input_placeholder");
        m_inputField.textComponent = text;
        m_enterText = GuiKit.Text(p, "EnterText");
        GuiKit.Button(p, "OK", "$menu_ok").onClick.AddListener(OnEnter);
        GuiKit.Button(p, "Cancel", "$menu_cancel").onClick.AddListener(OnCancel);
        m_panel.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;

    public void Update()
    {
        if (!m_panel.activeSelf) return;
        // ZInput's stub never reports gamepad buttons as pressed, so JoyButtonB never cancels
        // here, unlike the game, where the gamepad's B button closes the dialog.
        if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
        {
            OnCancel();
            return;
        }
        if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter)) OnEnter();
    }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        Show(topic, sign.GetText(), charLimit);
    }

    private void Show(string topic, string text, int charLimit)
    {
        m_panel.SetActive(true);
        m_inputField.text = text;
        m_inputField.characterLimit = charLimit;
        m_topic.text = Localization.instance.Localize(topic);
        m_inputField.ActivateInputField();
    }

    public void OnCancel() => Hide();

    public void OnEnter()
    {
        string text = m_inputField.text;
        TextReceiver sign = m_queuedSign;
        Hide();
        sign?.SetText(text);
    }

    public void Hide()
    {
        m_panel.SetActive(false);
        m_queuedSign = null;
    }
}
